/*
 * Wraps one browser connection in a JSON message protocol. Each public method builds the payload
 * for one named action and hands it to Send, which numbers the message, reports it to the static
 * RawMessageSent hook, encrypts the payload when Encryption is set, and writes an envelope of
 * action, number and payload to the connection. Incoming text reaches RouteMessage through the
 * connection's Received event. RouteMessage parses it, decrypts the payload, reports it to
 * RawMessageReceived, strips nulls and raises the instance event that matches the action. Each
 * message, in either direction, uses whatever Encryption is set at that moment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalroNix.OnePassword.Helpers;
using TalroNix.OnePassword.ObjectModel;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TalroNix.OnePassword.Browsers {
    public sealed class BrowserApi {
        private readonly ILogger Logger;

        /// <summary>
        /// Event ids group the log entries: 1 and 2 are for general receiving, 1001 to 1013 give
        /// one id to each known incoming action, 1998 and 1999 cover unrecognised actions and
        /// unparsable text, and 2000 marks every outgoing message.
        /// </summary>
        private static class EventIds {
            public const int Unknown = 0;
            // Receiving
            public const int Receiving = 1;
            public const int NoPayload = 2;
            public const int ReceivingHello = 1001;
            public const int ReceivingShowPopup = 1002;
            public const int ReceivingLoginBookmarkLoaded = 1003;
            public const int ReceivingActiveUrl = 1004;
            public const int ReceivingActiveUrlRequestIgnored = 1005;
            public const int ReceivingCollectDocumentResults = 1006;
            public const int ReceivingFillItemResults = 1007;
            public const int ReceivingAuthFail = 1008;
            public const int ReceivingAuthRegister = 1009;
            public const int ReceivingAuthBegin = 1010;
            public const int ReceivingAuthVerify = 1011;
            public const int ReceivingSaveLogin = 1012;
            public const int ReceivingPressEnterKey = 1013;
            public const int ReceivingUnknownAction = 1998;
            public const int ReceivedNonJsonMessage = 1999;
            // Sending
            public const int Sending = 2000;
        }

        public IBrowserConnection Connection { get; }
        /// <summary>
        /// The setter is public, so encryption can be switched on after traffic has started;
        /// messages handled before that carry plain JSON payloads.
        /// </summary>
        public IBrowserApiEncryption Encryption { get; set; }

        public event Action<JObject> OnHello;
        public event Action<JObject> OnShowPopup;
        public event Action<JObject> OnLoginBookmarkLoaded;
        public event Action<JObject> OnActiveUrl;
        public event Action<JObject> OnActiveUrlIgnored;
        public event Action<JObject> OnCollectDocumentResults;
        public event Action<JObject> OnFillItemResults;
        public event Action<JObject> OnAuthFail;
        public event Action<JObject> OnAuthRegister;
        public event Action<JObject> OnAuthBegin;
        public event Action<JObject> OnAuthVerify;
        public event Action<JObject> OnExecuteFillScriptCompleted;
        public event Action<JObject> OnPressEnterKey;
        public event Action<JObject> OnSaveLogin;

        /// <summary>
        /// These hooks are static, so a handler attached once sees traffic from every instance, and
        /// the connection argument tells the instances apart. Sent text shows the payload before
        /// encryption and received text shows it after decryption, both indented.
        /// </summary>
        public static Action<IBrowserConnection, string> RawMessageReceived;
        public static Action<IBrowserConnection, string> RawMessageSent;

        /// <summary>
        /// This counter belongs to the instance and goes up only on sends, before the message is
        /// built, so the first message sent is numbered 1. Received messages do not change it.
        /// </summary>
        private int MessageNumber;

        /// <summary>
        /// The constructor subscribes RouteMessage right away. A message that arrives before a
        /// handler is attached to the matching On event is still parsed and logged, but nothing
        /// receives its payload.
        /// </summary>
        public BrowserApi([NotNull] IBrowserConnection browserConnection) {
            this.Connection = browserConnection ?? throw new ArgumentNullException(nameof(browserConnection));
            // The logger category is "BrowserApi" followed by a space and the connection name.
            this.Logger = The.LoggerFactory.CreateLogger($"{"BrowserApi"} {this.Connection.Name}");
            this.Connection.Received += this.RouteMessage;
        }

        public void Welcome(IEnumerable<string> capabilities) {
            this.Send(
                "welcome",
                new JObject {
                    ["capabilities"] = new JArray(capabilities)
                }
            );
        }

        /// <summary>
        /// Context is sent as a JSON string inside the payload, not as a nested object, so itemId
        /// 42 becomes the string {"itemId":42}. A null url is sent as an empty string. nakedDomains
        /// is cleared of nulls and duplicates, so ["a.com", null, "a.com"] becomes ["a.com"]; the
        /// sequence itself must not be null because Where is called on it.
        /// </summary>
        public void OpenUrl(long itemId, string openInTabMode, [CanBeNull] string url, string itemUuid, IEnumerable<string> nakedDomains) {
            this.Send(
                "openURL",
                new JObject {
                    ["context"] = new JObject { ["itemId"] = itemId }.ToString(Formatting.None),
                    ["openInTabMode"] = openInTabMode,
                    ["url"] = url ?? "",
                    ["itemUUID"] = itemUuid,
                    ["nakedDomains"] = new JArray(nakedDomains.Where(x => x != null).Distinct()),
                    ["version"] = "01"
                }
            );
        }

        public void GetActiveUrl() {
            this.Send("getActiveURL", new JObject());
        }

        public void CollectDocuments(long itemId) {
            this.Send(
                "collectDocuments",
                new JObject {
                    ["context"] = new JObject { ["itemId"] = itemId }.ToString(Formatting.None)
                }
            );
        }

        /// <summary>
        /// Every call sends a newly created short token.
        /// </summary>
        public void CollectFormsForManualSave() {
            this.Send(
                "collectFormsForManualSave",
                new JObject {
                    ["token"] = Uuid.CreateShort()
                }
                
            );
        }

        /// <summary>
        /// This changes the caller's payload in place. Any existing "options" value is replaced. If
        /// the payload already holds an "autosubmit" object, its submit flag is set to autoSubmit
        /// and its press-enter flag to true. If that key is missing or is not an object, nothing is
        /// added at that level.
        /// </summary>
        public void ExecuteFillScript(JObject payload, bool autoSubmit, bool animate) {
            payload["options"] = new JObject {
                ["animate"] = animate,
                ["autosubmit"] = autoSubmit
            };

            if (payload["autosubmit"] is JObject autoSubmitObj) {
                autoSubmitObj["submit"] = autoSubmit;
                autoSubmitObj["helper-capable-of-press-enter-key"] = true;
            }

            this.Send("executeFillScript", payload);
        }

        public void AuthFail(string reason) {
            this.Send(
                "authFail",
                new JObject { ["reason"] = reason }
            );
        }

        public void AuthNew(string method, string alg, string code) {
            this.Send(
                "authNew",
                new JObject {
                    ["method"] = method,
                    ["alg"] = alg,
                    ["code"] = code
                }
            );
        }

        public void AuthRegistered() {
            this.Send(
                "authRegistered",
                new JObject { }
            );
        }

        public void AuthBegin(string method, string alg) {
            this.Send(
                "authBegin",
                new JObject {
                    ["method"] = method,
                    ["alg"] = alg
                }
            );
        }

        public void AuthContinueSma(string method, string cs, string m3) {
            this.Send(
                "authContinue",
                new JObject {
                    ["method"] = method,
                    ["cs"] = cs,
                    ["M3"] = m3
                }
            );
        }

        /// <summary>
        /// The counter is raised once, before both the raw hook and the real send, so both carry
        /// the same number. The hook runs before encryption, and the encrypted payload is used only
        /// in the envelope written to the connection. If the hook throws, the counter has already
        /// advanced and nothing is sent.
        /// </summary>
        private void Send(string action, JObject payload) {
            if (action is null) {
                throw new ArgumentNullException(nameof(action));
            }
            if (payload is null) {
                throw new ArgumentNullException(nameof(payload));
            }

            this.Logger.LogInformation(
                new EventId(EventIds.Sending),
                "<- {action}.",
                action
            );
            MessageNumber++;

            RawMessageSent?.Invoke(
                this.Connection,
                new JObject {
                    ["action"] = action,
                    ["number"] = MessageNumber,
                    ["payload"] = payload
                }.ToString(Formatting.Indented)
            );

            if (this.Encryption != null) {
                payload = this.Encryption.Encrypt(payload);
            }

            this.Connection.Send(
                new JObject {
                    ["action"] = action,
                    ["number"] = MessageNumber,
                    ["payload"] = payload
                }.ToString(Formatting.None)
            );
        }

        /// <summary>
        /// A null result from Json.TryParse counts as non-JSON text, and the message is dropped
        /// after a warning.
        /// </summary>
        private void RouteMessage(string message) {
            JObject msg = Json.TryParse(message);

            if (msg == null) {
                this.Logger.LogWarning(
                    new EventId(EventIds.ReceivedNonJsonMessage),
                    "Received non-JSON message."
                );
                return;
            }

            string action = Json.GetString(msg, "action");
            // A payload that is missing or is not a JSON object becomes null here, and only an
            // object payload is passed to Decrypt.
            JObject payload = msg["payload"] as JObject;

            if (payload != null && this.Encryption != null) {
                payload = this.Encryption.Decrypt(payload);
            }

            // The raw hook runs before the no-payload check, so it also sees messages that are
            // dropped next. The received number is not included.
            RawMessageReceived?.Invoke(
                this.Connection,
                new JObject {
                    ["action"] = action,
                    ["payload"] = payload
                }.ToString(Formatting.Indented)
            );

            if (payload is null) {
                this.Logger.LogWarning(
                    new EventId(EventIds.NoPayload),
                    "-> {action} with no payload",
                    action
                );
                return;
            }

            // Nulls are stripped before any handler runs, so handlers never see explicit null
            // values, only missing keys.
            RemoveNulls(payload);

            // Matching is exact and case-sensitive. Any action not listed, including a null
            // action, falls to the default branch and raises no event.
            switch (action) {
                case "hello":
                    this.Logger.LogInformation(
                        new EventId(EventIds.ReceivingHello),
                        "-> {action}",
                        action
                    );
                    this.OnHello?.Invoke(payload);
                    break;
                case "showPopup":
                    this.Logger.LogInformation(
                        new EventId(EventIds.ReceivingShowPopup),
                        "-> {action}",
                        action
                    );
                    this.OnShowPopup?.Invoke(payload);
                    break;
                case "loginBookmarkLoaded":
                    this.Logger.LogInformation(
                        new EventId(EventIds.ReceivingLoginBookmarkLoaded),
                        "-> {action}",
                        action
                    );
                    this.OnLoginBookmarkLoaded?.Invoke(payload);
                    break;
                case "activeURL":
                    this.Logger.LogInformation(
                        new EventId(EventIds.ReceivingActiveUrl),
                        "-> {action}",
                        action
                    );
                    this.OnActiveUrl?.Invoke(payload);
                    break;
                case "activeURLRequestIgnored":
                    this.Logger.LogInformation(
                        new EventId(EventIds.ReceivingActiveUrlRequestIgnored),
                        "-> {action}",
                        action
                    );
                    this.OnActiveUrlIgnored?.Invoke(payload);
                    break;
                case "collectDocumentResults":
                    this.Logger.LogInformation(
                        new EventId(EventIds.ReceivingCollectDocumentResults),
                        "-> {action}",
                        action
                    );
                    this.OnCollectDocumentResults?.Invoke(payload);
                    break;
                case "fillItemResults":
                    this.Logger.LogInformation(
                        new EventId(EventIds.ReceivingFillItemResults),
                        "-> {action}",
                        action
                    );
                    this.OnFillItemResults?.Invoke(payload);
                    break;
                case "authFail":
                    this.Logger.LogInformation(
                        new EventId(EventIds.ReceivingAuthFail),
                        "-> {action}",
                        action
                    );
                    this.OnAuthFail?.Invoke(payload);
                    break;
                case "authRegister":
                    this.Logger.LogInformation(
                        new EventId(EventIds.ReceivingAuthRegister),
                        "-> {action}",
                        action
                    );
                    this.OnAuthRegister?.Invoke(payload);
                    break;
                case "authBegin":
                    this.Logger.LogInformation(
                        new EventId(EventIds.ReceivingAuthBegin),
                        "-> {action}",
                        action
                    );
                    this.OnAuthBegin?.Invoke(payload);
                    break;
                case "authVerify":
                    this.Logger.LogInformation(
                        new EventId(EventIds.ReceivingAuthVerify),
                        "-> {action}",
                        action
                    );
                    this.OnAuthVerify?.Invoke(payload);
                    break;
                case "saveLogin":
                    this.Logger.LogInformation(
                        new EventId(EventIds.ReceivingSaveLogin),
                        "-> {action}",
                        action
                    );
                    this.OnSaveLogin?.Invoke(payload);
                    break;
                case "pressEnterKey":
                    this.Logger.LogInformation(
                        new EventId(EventIds.ReceivingPressEnterKey),
                        "-> {action}",
                        action
                    );
                    this.OnPressEnterKey?.Invoke(payload);
                    break;
                case "executeFillScriptCompleted":
                    this.Logger.LogInformation(
                        new EventId(EventIds.Receiving),
                        "-> {action}",
                        action
                    );
                    this.OnExecuteFillScriptCompleted?.Invoke(payload);
                    break;
                default:
                    this.Logger.LogWarning(
                        new EventId(EventIds.ReceivingUnknownAction),
                        $"-> unknown action [{action}].",
                        action
                    );
                    break;
            }
        }

        /// <summary>
        /// Works depth first over a ToList snapshot, so removing tokens does not disturb the loop
        /// over the live container. For example, {"a":null,"b":[1,null,{"c":null}]} becomes
        /// {"b":[1,{}]}: property a is removed, b is entered through its property container, the
        /// null array item is removed, and the inner object loses c but stays as an empty object.
        /// </summary>
        private static void RemoveNulls(JContainer container) {
            foreach (JToken item in container.ToList()) {
                if (item.Type == JTokenType.Null) {
                    // In an object the child tokens are properties, not values, so this branch
                    // removes null array items; a property holding null is removed whole by the
                    // next branch.
                    item.Remove();
                } else if (item is JProperty property && property.Value.Type == JTokenType.Null) {
                    property.Remove();
                } else if (item is JContainer innerContainer) {
                    RemoveNulls(innerContainer);
                }
            }
        }
    }
}
