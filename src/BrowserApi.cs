/*
 * Carries JSON messages between the app and a browser connection. Each outgoing call builds a
 * payload and passes it to Send, which numbers it, reports it to the static RawMessageSent hook,
 * encrypts it once Encryption is set and writes one compact JSON envelope. Incoming text arrives
 * through the Received handler wired in the constructor. It is parsed, decrypted, reported to
 * RawMessageReceived, stripped of nulls and dispatched by its action name to an abstract On
 * handler that a subclass supplies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TalroNix.OnePassword
{
	abstract class BrowserApi
	{
		public IBrowserConnection Connection
		{
			get;
		}

		/// <summary>
		/// Null means payloads travel as plain JSON. Once this is set, Send encrypts and
		/// RouteMessage decrypts every payload, so both ends must switch at the same time.
		/// </summary>
		public IBrowserApiEncryption Encryption
		{
			get;
			set;
		}

		public void CollectFormsForManualSave() =>
			Send("collectFormsForManualSave",
				new JObject
				{
					["token"] = Uuid.CreateShort()
				}
			);

		/// <summary>
		/// The context goes out as a JSON string, not an object: item 42 yields the text
		/// {"itemId":42}. Null domains are dropped and duplicates collapsed, so [a, null, a, b]
		/// becomes [a, b]. A null url is sent as an empty string.
		/// </summary>
		public void OpenUrl(long itemId, string openInTabMode, string url, string itemUuid, IEnumerable<string> nakedDomains) =>
			Send("openURL",
				new JObject
				{
					["context"] = new JObject { ["itemId"] = itemId }.ToString(Formatting.None),
					["openInTabMode"] = openInTabMode,
					["url"] = (url ?? ""),
					["itemUUID"] = itemUuid,
					["nakedDomains"] = new JArray(nakedDomains.Where(x => x != null).Distinct()),
					["version"] = "01"
				}
			);

		/// <summary>
		/// These are static, so one handler sees the traffic of every instance. Both get an
		/// indented envelope whose payload is the one from before encryption or after decryption.
		/// </summary>
		public static Action<IBrowserConnection, string> RawMessageReceived;
		public static Action<IBrowserConnection, string> RawMessageSent;

		protected BrowserApi(IBrowserConnection browserConnection)
		{
			Connection = browserConnection ?? throw new ArgumentNullException(nameof(browserConnection));
			// From here on every message on the connection reaches RouteMessage. A null connection
			// is rejected first, before any subscription is made.
			Connection.Received += RouteMessage;
		}

		protected void Welcome(IEnumerable<string> capabilities) =>
			Send("welcome",
				new JObject
				{
					["capabilities"] = new JArray(capabilities)
				}
			);

		protected void GetActiveUrl() =>
			Send("getActiveURL", new JObject());

		public void CollectDocuments(long itemId, string purpose) =>
			Send("collectDocuments",
				new JObject
				{
					["context"] =
						new JObject
						{
							["itemId"] = itemId
						}
						.ToString(Formatting.None),
					["purpose"] = purpose
				}
			);

		/// <summary>
		/// Changes the caller's payload in place: any existing options value is replaced. The
		/// submit flag and press-enter capability are set only when an autosubmit object is already
		/// present.
		/// </summary>
		protected void ExecuteFillScript(JObject payload, bool autoSubmit, bool animate)
		{
			payload["options"] =
				new JObject
				{
					["animate"] = animate,
					["autosubmit"] = autoSubmit
				};

			if (payload["autosubmit"] is JObject autoSubmitObject)
			{
				autoSubmitObject["submit"] = autoSubmit;
				autoSubmitObject["helper-capable-of-press-enter-key"] = true;
			}

			Send("executeFillScript", payload);
		}

		protected void AuthFail(string reason) =>
			Send("authFail",
				new JObject
				{
					["reason"] = reason
				}
			);

		protected void AuthNew(string method, string alg, string code)
		{
			JObject payload =
				new JObject
				{
					["method"] = method,
					["alg"] = alg
				};

			// A null code is left out of the payload rather than sent as a null value.
			if (code != null)
			{
				payload["code"] = code;
			}

			Send("authNew", payload);
		}

		protected void AuthRegistered() =>
			Send("authRegistered", new JObject());

		protected void AuthBegin(string method, string alg) =>
			Send("authBegin",
				new JObject
				{
					["method"] = method,
					["alg"] = alg
				}
			);

		protected void AuthContinueSma(string method, string cs, string m3) =>
			Send("authContinue",
				new JObject
				{
					["method"] = method,
					["cs"] = cs,
					["M3"] = m3
				}
			);

		protected abstract void OnHello(JObject payload);
		protected abstract void OnShowPopup(JObject payload);
		protected abstract void OnLoginBookmarkLoaded(JObject payload);
		protected abstract void OnActiveUrl(JObject payload);
		protected abstract void OnActiveUrlIgnored(JObject payload);
		protected abstract void OnCollectDocumentResults(JObject payload);
		protected abstract void OnFillItemResults(JObject payload);
		protected abstract void OnAuthFail(JObject payload);
		protected abstract void OnAuthRegister(JObject payload);
		protected abstract void OnAuthBegin(JObject payload);
		protected abstract void OnAuthVerify(JObject payload);
		protected abstract void OnExecuteFillScriptCompleted(JObject payload);
		protected abstract void OnPressEnterKey(JObject payload);
		protected abstract void OnSaveLogin(JObject payload);

		/// <summary>
		/// Shared by every Send on this instance and never reset, so the first message is numbered
		/// 1.
		/// </summary>
		private int MessageNumber = 0;

		private void Send(string action, JObject payload)
		{
			if (action == null) throw new ArgumentNullException(nameof(action));
			if (payload == null) throw new ArgumentNullException(nameof(payload));

			The.Console.Info($"{Connection.Name}: <- {action}.");

			// Incremented once, before either envelope is built, so the raw hook and the wire
			// carry the same number.
			++MessageNumber;

			RawMessageSent?.Invoke(Connection, new JObject
			{
				["action"] = action,
				["number"] = MessageNumber,
				["payload"] = payload
			}.ToString());

			// The hook above has already seen the plain payload; only the envelope written to the
			// connection carries the encrypted one.
			if (Encryption != null)
			{
				payload = Encryption.Encrypt(payload);
			}

			Connection.Send(new JObject
			{
				["action"] = action,
				["number"] = MessageNumber,
				["payload"] = payload
			}.ToString(Formatting.None));
		}

		private void RouteMessage(string message)
		{
			// When parsing yields null, the message is logged and dropped without reaching any
			// handler.
			JObject messageObject = Json.TryParse(message);
			if (messageObject == null)
			{
				The.Console.Warning($"{Connection.Name}: Received non-JSON message.");
				return;
			}

			string action = Json.GetString(messageObject, "action", null);

			// A payload that isn't a JSON object counts as missing, as does one whose decryption
			// returns null.
			JObject payload = messageObject["payload"] as JObject;
			if (payload != null && Encryption != null)
			{
				payload = Encryption.Decrypt(payload);
			}

			RawMessageReceived?.Invoke(Connection, new JObject
			{
				["action"] = action,
				["payload"] = payload
			}.ToString());

			if (payload == null)
			{
				The.Console.Warning($"{Connection.Name}: -> {action} with no payload");
				return;
			}

			// Nulls are removed before dispatch, so handlers see absent keys instead of null
			// values.
			RemoveNulls(payload);

			// Matching is case-sensitive. An action that matches no case, including null, is
			// logged as unknown and dropped.
			switch (action)
			{
				case "hello":
					The.Console.Info($"{Connection.Name}: -> {action}");
					OnHello(payload);
					break;

				case "showPopup":
					The.Console.Info($"{Connection.Name}: -> {action}");
					OnShowPopup(payload);
					break;

				case "loginBookmarkLoaded":
					The.Console.Info($"{Connection.Name}: -> {action}");
					OnLoginBookmarkLoaded(payload);
					break;

				case "activeURL":
					The.Console.Info($"{Connection.Name}: -> {action}");
					OnActiveUrl(payload);
					break;

				case "activeURLRequestIgnored":
					The.Console.Info($"{Connection.Name}: -> {action}");
					OnActiveUrlIgnored(payload);
					break;

				case "collectDocumentResults":
					The.Console.Info($"{Connection.Name}: -> {action}");
					OnCollectDocumentResults(payload);
					break;

				case "fillItemResults":
					The.Console.Info($"{Connection.Name}: -> {action}");
					OnFillItemResults(payload);
					break;

				case "authFail":
					The.Console.Info($"{Connection.Name}: -> {action}");
					OnAuthFail(payload);
					break;

				case "authRegister":
					The.Console.Info($"{Connection.Name}: -> {action}");
					OnAuthRegister(payload);
					break;

				case "authBegin":
					The.Console.Info($"{Connection.Name}: -> {action}");
					OnAuthBegin(payload);
					break;

				case "authVerify":
					The.Console.Info($"{Connection.Name}: -> {action}");
					OnAuthVerify(payload);
					break;

				case "saveLogin":
					The.Console.Info($"{Connection.Name}: -> {action}");
					OnSaveLogin(payload);
					break;

				case "pressEnterKey":
					The.Console.Info($"{Connection.Name}: -> {action}");
					OnPressEnterKey(payload);
					break;

				case "executeFillScriptCompleted":
					The.Console.Info($"{Connection.Name}: -> {action}");
					OnExecuteFillScriptCompleted(payload);
					break;

				default:
					The.Console.Warning($"{Connection.Name}: -> unknown action [{action}].");
					break;
			}
		}

		/// <summary>
		/// Walks a snapshot of the children so removals don't disturb the loop, and recurses into
		/// arrays, objects and properties. For example, {"a":null,"b":[1,null,{"c":null}]} becomes
		/// {"b":[1,{}]}.
		/// </summary>
		private static void RemoveNulls(JContainer container)
		{
			foreach (JToken child in container.ToList())
			{
				// Inside an object the children are properties: a property holding null is removed
				// whole, as a null value cannot be taken out of its property.
				if (child.Type == JTokenType.Null || (child as JProperty)?.Value.Type == JTokenType.Null)
				{
					child.Remove();
				}
				else if (child is JContainer grandchild)
				{
					RemoveNulls(grandchild);
				}
			}
		}
	}
}
