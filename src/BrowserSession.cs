/*
 * Handles one browser-extension connection: it answers the extension's protocol messages by
 * authenticating it, opening the mini window, filling items and offering to save logins.
 * Authentication starts in OnHello. For an unpaired extension it continues with AuthNew and then
 * OnAuthRegister; for a paired one it continues with AuthBegin, OnAuthBegin and OnAuthVerify. The
 * last three share ExtId and M3, and the sequence ends by setting Encryption and sending the
 * welcome. SaveState and RestoreState carry ExtId, CanUseBrain, M3, AuthCode and the encryption
 * keys, while UpdateBrowserRow records the browser process and its pairing secret in the database.
 * Fill and save requests decrypt items on a background task or check them inline, ask a Brain for
 * a plan, and hand windows and the clipboard to the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalroNix.OnePassword;

namespace TalroNix.OnePassword
{
	/// <summary>
	/// One instance serves one connection and can be seeded with a state object using the same keys
	/// that SaveState writes.
	/// </summary>
	sealed class BrowserSession : BrowserApi
	{
		/// <summary>
		/// ParseSaveLoginContext produces these values from the save-login context string. Unknown
		/// makes OnSaveLogin stop. Only ManualSave bypasses the AutoSave setting, the ignore list,
		/// the empty-password check and the duplicate-item check.
		/// </summary>
		enum SaveLoginContext
		{
			Unknown,
			AutoSave,
			ChangePassword,
			ManualSave
		}

		/// <summary>
		/// These reason strings are sent through SendAuthFailAndClose, so the extension receives
		/// one just before the connection closes.
		/// </summary>
		static class AuthFailReasons
		{
			public const string UserRefused = "user-refused";
			public const string BadMac = "bad-mac";
			public const string BadParameter = "bad-parameter";
			public const string NoMethod = "no-method";
			public const string NoAlg = "no-alg";
			public const string Internal = "internal";
			public const string Unknown = "unknown";
		}

		/// <summary>
		/// Of these names, only NextGenFillItem is read here, in OnHello; SendWelcome writes the
		/// same strings as literals.
		/// </summary>
		static class Capabilities
		{
			public const string NextGenFillItem = "NextGenFillItem";
			public const string PressEnterKey = "press-enter-key";
			public const string Synapse = "Synapse";
			public const string Secure = "S";
		}

		/// <summary>
		/// Set from the reason in an incoming auth-fail message, and within this class it is only
		/// logged.
		/// </summary>
		string AuthFailReason;
		/// <summary>
		/// True when the extension's hello lists NextGenFillItem. SendWelcome then offers the same
		/// capability back, and the flag is kept in saved state.
		/// </summary>
		bool CanUseBrain;
		/// <summary>
		/// Six-digit code from GenerateNewSmaCode. It is shown in the pairing window for non-native
		/// connections and is saved and restored with the rest of the state.
		/// </summary>
		string AuthCode;
		/// <summary>
		/// Server proof computed in OnAuthBegin and needed by OnAuthVerify both to check M4 and to
		/// derive the keys. It is set only by OnAuthBegin or RestoreState.
		/// </summary>
		byte[] M3 = null;

		/// <summary>
		/// Identifier that keys the browser row and the pairing secret lookup. OnAuthBegin rejects
		/// a message whose extId differs from it.
		/// </summary>
		public string ExtId { get; private set; }

		/// <summary>
		/// When true, ShowPopup asks the mini window to fill automatically, unless the toolbar
		/// button or the context menu opened the popup.
		/// </summary>
		public bool AutoFill { get; set; }

		public BrowserSession(IBrowserConnection browserConnection, JObject state = null)
		: base(browserConnection)
		{
			// A null state skips restoring, so ExtId, M3, AuthCode and Encryption are not set by
			// this class until the handshake runs.
			if (state != null)
				RestoreState(state);
		}

		public void SendGetActiveUrl()
		{
			GetActiveUrl();
		}

		protected override async void OnHello(JObject payload)
		{
			if (payload == null)
				throw new ArgumentNullException("payload");

			var version = Json.GetString(payload, "version");
			// Null entries are dropped, and the capability checks below are exact, case-sensitive
			// string matches.
			var capabilities = Json.GetArray<JValue>(payload, "capabilities").Select(x => x.ToString()).Where(x => x != null).ToList();
			this.CanUseBrain = capabilities.Contains(Capabilities.NextGenFillItem);
			ExtId = Json.GetString(payload, "extId");
			The.Console.Info(string.Format("{0}: Extension version {1}; capabilities {2}; extId {3}.", Connection.Name, version, string.Join(", ", capabilities), ExtId));

			if (!capabilities.Contains("auth-sma-hmac256"))
			{
				// Without the HMAC method, the extension's own extId is replaced by the SHA-1 of
				// the executable file name joined to its publisher. The rejected browser is
				// recorded under that id with no pairing secret.
				ExtId = Cryptography.ToSha1String(Connection.ProcessInformation.FileName + Connection.ProcessInformation.Publisher);
				UpdateBrowserRow(ExtId, null);

				The.TaskbarNotificationIcon.NotifyRejectedConnection(Connection.ProcessInformation.ProcessId, true);
				SendAuthFailAndClose(AuthFailReasons.NoMethod);
				return;
			}

			// This check comes after the method check, so an extension lacking both is still
			// recorded and reported as rejected rather than failing with bad-parameter.
			if (string.IsNullOrWhiteSpace(ExtId))
			{
				SendAuthFailAndClose(AuthFailReasons.BadParameter);
				return;
			}

			if (!capabilities.Contains("aead-cbchmac-256"))
			{
				SendAuthFailAndClose(AuthFailReasons.NoAlg);
				return;
			}

			// Records or refreshes the browser row before the secret lookup; passing null security
			// leaves any stored pairing secret unchanged.
			UpdateBrowserRow(ExtId, null);

			// A null secret means no pairing exists, so a new code is generated and AuthNew starts
			// pairing. Native messaging connections get null instead of the code in that message.
			var secret = await GetSmaSecretAsync(ExtId);
			if (secret == null)
			{
				AuthCode = GenerateNewSmaCode();
				AuthNew("auth-sma-hmac256", "aead-cbchmac-256", Connection is NativeMessagingBrowserConnection ? null : AuthCode);
			}
			else
				AuthBegin("auth-sma-hmac256", "aead-cbchmac-256");

			// Saved after the branch so that a freshly generated AuthCode is part of the state;
			// for native messaging the state is also sent to the extension.
			SaveState();
		}

		protected override void OnShowPopup(JObject payload)
		{
			if (payload == null)
				throw new ArgumentNullException("payload");

			// A payload with an absolute url opens the popup at once. Otherwise the extension is
			// asked for the active url, and its answer arrives in OnActiveUrl, which calls
			// ShowPopup.
			if (Uri.TryCreate(Json.GetString(payload, "url"), UriKind.Absolute, out var uri))
				ShowPopup(payload);
			else
				SendGetActiveUrl();
		}

		protected override void OnLoginBookmarkLoaded(JObject payload)
		{
			if (payload == null)
				throw new ArgumentNullException("payload");

			var url = Json.GetString(payload, "url");
			var itemUuid = Json.GetString(payload, "uuid");
			var vaultUuid = Json.GetString(payload, "vaultUUID");

			// Stays null when no vault has the given uuid, and the item search below then accepts
			// an item from any vault.
			long? vaultId;
			using (var db = new Db("searching vault id for Go & Fill"))
				vaultId = db.Vaults.Where(vault => vault.Uuid == vaultUuid).Select(vault => (long?)vault.Id).FirstOrDefault();

            // While the app is locked, only the url is handed to the mini window with auto-fill
            // off, and no item is looked up.
            if (The.AppLock.IsLocked) {
                App.Current.Workspace.Mini.SetBrowser(this, url, false);
                return;
            }
			
			// Takes the first non-trashed item with the matching uuid, limited to the resolved
			// vault when one was found.
			var item = App.Current.Workspace.Screen.GetAllItems().Where(i => !i.IsTrashed && i.ItemUuid == itemUuid && (!vaultId.HasValue || i.Vault.VaultId == vaultId.Value)).FirstOrDefault();
			if (item == null)
			{
				The.Console.Error(string.Format("{0}: Item {1} not found, Go&Fill is skipped.", Connection.Name, itemUuid));
				return;
			}
			
			// Usage is registered before the extension is asked to open the item's first url; null
			// is passed when the item has no urls.
			item.RegisterUsage();
			OpenUrl(item.ItemId, "BookmarkLoadedResponse", item.Urls.FirstOrDefault()?.Url, itemUuid, item.Urls.Select(x => x.NakedDomain));
		}

		protected override void OnActiveUrl(JObject payload)
		{
			if (payload == null)
				throw new ArgumentNullException("payload");

			ShowPopup(payload);
		}

		protected override void OnActiveUrlIgnored(JObject payload)
		{
			if (payload == null)
				throw new ArgumentNullException("payload");

			// do nothing
		}

		/// <summary>
		/// Turns a collected page into a fill script for the item named in the payload's context.
		/// The context string carries the itemId. The page url must match the item unless the
		/// item's category is 002 or 004. Decryption, legacy field mapping, planning and sending
		/// run on a background task that is not awaited, so a failure there only ends that task.
		/// </summary>
		protected override void OnCollectDocumentResults(JObject payload)
		{
			if (payload == null)
				throw new ArgumentNullException("payload");

			var contextString = Json.GetString(payload, "context");
			var context = Json.TryParse(contextString);
			if (context == null)
				return;

			var itemId = Json.GetLong(context, "itemId") ?? 0;
			var item = App.Current.Workspace.Screen.TryGetItem(itemId);
			if (item == null)
				return;

			var urlString = Json.GetString(payload, "url");
			Uri url;
			if (!Uri.TryCreate(urlString, UriKind.Absolute, out url))
			{
				The.Console.Error(string.Format("{0}: Ignoring collectDocumentResults because there is no uri.", Connection.Name));
				return;
			}

			// Items of category 002 and 004 skip the url check; every other item needs a match
			// rank of zero or more from FindMatch.
			if (item.Category.CategoryUuid != "002" && item.Category.CategoryUuid != "004")
			{
				var nakedDomains = url.GetNakedDomains();
				var itemMatch = WorkspaceData.FindMatch(item, url, nakedDomains);
				if (itemMatch.Rank < 0.0F)
				{
					The.Console.Error(string.Format("{0}: Ignoring collectDocumentResults because uri does not match to item {1}.", Connection.Name, item.ItemId));
					return;
				}
			}

			var t = Task.Run(async () =>
			{
				// A failed decryption ends the task without logging anything.
				var decryptedItem = await item.Vault.DecryptItemAsync(itemId);
				if (!decryptedItem.IsSuccessfull)
					return;

				var options = new JObject();
				var details = decryptedItem.DetailsJson;
				BrainActivity activity;
				// The category picks the Brain activity. Categories 004 and 002 also get flattened
				// copies of section fields as top-level keys in details. Any category not listed
				// ends the task without filling.
				switch (item.Category.CategoryUuid)
				{
					case "001":
						activity = BrainActivity.FillLogin;
						break;

					case "004":
						// Old Mobilesafe compatibility
						activity = BrainActivity.FillIdentity;
						MakeLegacyField(details, "name", "firstname");              // Identity_FirstName
						MakeLegacyField(details, "name", "initial");                // Identity_Initial
						MakeLegacyField(details, "name", "lastname");               // Identity_LastName
						MakeLegacyField(details, "name", "sex");                    // Identity_Sex
						MakeLegacyDate(details, "name", "birthdate");               // Identity_BirthDate
						MakeLegacyField(details, "name", "occupation");             // Identity_Occupation
						MakeLegacyField(details, "name", "company");                // Identity_Company
						MakeLegacyField(details, "name", "jobtitle");               // Identity_Department
						MakeLegacyAddress(details, "address", "address", null);     // Identity_Country, Identity_ZIP, Identity_Region, Identity_State, Identity_City, Identity_Address1, Identity_Address2
						MakeLegacyField(details, "address", "defphone");            // Identity_DefaultPhone
						MakeLegacyField(details, "address", "homephone");           // Identity_HomePhone
						MakeLegacyField(details, "address", "cellphone");           // Identity_CellPhone
						MakeLegacyField(details, "address", "busphone");            // Identity_BusinessPhone
						MakeLegacyField(details, "internet", "username");           // Identity_UserName
						MakeLegacyField(details, "internet", "reminderq");          // Identity_ReminderQ
						MakeLegacyField(details, "internet", "remindera");          // Identity_ReminderA
						MakeLegacyField(details, "internet", "email");              // Identity_Email
						MakeLegacyField(details, "internet", "website");            // Identity_Website
						MakeLegacyField(details, "internet", "icq");                // Identity_ICQ
						MakeLegacyField(details, "internet", "skype");              // Identity_Skype
						MakeLegacyField(details, "internet", "yahoo");              // Identity_Yahoo
						MakeLegacyField(details, "internet", "msn");                // Identity_MSN
						MakeLegacyField(details, "internet", "forumsig");           // Identity_Forum
						break;

					case "002":
						// Old Mobilesafe compatibility
						activity = BrainActivity.FillCreditCard;
						MakeLegacyField(details, "", "cardholder");                 // cardholder
						MakeLegacyField(details, "", "type");                       // type
						MakeLegacyField(details, "", "ccnum");                      // ccnum
						MakeLegacyField(details, "", "cvv");                        // cvv
						MakeLegacyMonthYear(details, "expiry");                     // expiry
						MakeLegacyMonthYear(details, "validFrom");                  // validFrom
						break;

					case "005":
						activity = BrainActivity.FillPassword;
						options["markFilling"] = false;
						break;
					
					default:
						return;
				}

				// An empty fields array is removed before planning; a missing or non-empty one is
				// left as it is.
				var fieldsArray = details["fields"] as JArray;
				if (fieldsArray != null && fieldsArray.Count == 0)
					details.Remove("fields");

				var brain = new Brain(activity);
				// The Brain gets the collected page as its first input and, as its second, this
				// object holding the overview and the decrypted details, both as compact JSON.
				var brainInput = new JObject
				{
					["overview"] = decryptedItem.OverviewJson,
					["secureContents"] = details
				}.ToString(Formatting.None);
				var plan = brain.GetPlanJson(payload.ToString(), brainInput);
				// A null plan is logged, and nothing is sent to the extension.
				if (plan == null)
				{
					The.Console.Error(string.Format("{0}: Brain has no plan.", Connection.Name));
					return;
				}

				// Only category 001 items can auto-submit. The item's own Always or Never setting
				// wins; any other value defers to the global AutoSubmit setting.
				bool autoSubmit = false;
				if (item.Category?.CategoryUuid == "001")
				{
					var overviewRam = new OverviewRam(decryptedItem.OverviewJson);
					switch (overviewRam.Autosubmit)
					{
						case AutoSubmits.Always:
							autoSubmit = true;
							break;
						case AutoSubmits.Never:
							autoSubmit = false;
							break;
						default:
							autoSubmit = The.Settings.AutoSubmit;
							break;
					}
				}

				// The plan replaces the captured payload, and the original context object is
				// attached to it as compact JSON under fillContextIdentifier.
				payload = Json.TryParse(plan);
				payload["fillContextIdentifier"] = context.ToString(Formatting.None);
				ExecuteFillScript(payload, autoSubmit, The.Settings.Animate);
			});
		}

		/// <summary>
		/// After a fill, copies the item's current TOTP code to the clipboard when
		/// CopyTotpAfterFill is on. It returns early if no opid was filled, if the context names no
		/// known item, if decryption fails, or if no field name starts with TOTP_.
		/// </summary>
		protected override void OnFillItemResults(JObject payload)
		{
			if (payload == null)
				throw new ArgumentNullException("payload");

			if (The.Settings.CopyTotpAfterFill)
			{
				var filledOpids = Json.GetArray<JValue>(payload, "filledOpids");
				if (!filledOpids.Any())
					return; // if nothing got filled, don't attempt to copy OTP
				
				var context = Json.TryParse(Json.GetString(payload, "context"));
				if (context == null)
					return;

				var itemId = Json.GetLong(context, "itemId") ?? 0;
				var item = App.Current.Workspace.Screen.TryGetItem(itemId);
				if (item == null)
					return;

				var t = Task.Run(async () =>
				{
					var decryptedItem = await item.Vault.DecryptItemAsync(itemId);
					if (!decryptedItem.IsSuccessfull)
						return;

					// Walks every section's fields in order and uses the first field whose name n
					// starts with TOTP_, creating the generator from its value v.
					var totp = Json.GetArray<JObject>(decryptedItem.DetailsJson, "sections").SelectMany(section => Json.GetArray<JObject>(section, "fields"), (section, @field) => new { section, @field }).Where(a => Json.GetString(a.@field, "n")?.StartsWith("TOTP_") ?? false).Select(a => Totp.Create(Json.GetString(a.@field, "v"))).FirstOrDefault();
					if (totp == null)
						return;

					var clipboard = totp.GetValue(DateTimeOffset.Now, out var elapsed);

					// it is my understanding that the "spec of TOTP" lets client pick wheather they want to use the the current totp value or the
					// coming valid value if the code is about to expire soon. we decided to keep it simple and use the current totp value even
					// 1 second before the code expires.
					var restoreClipboardAfterSeconds = totp.IntervalSeconds - elapsed.Seconds + 10;
					// The clipboard is restored ten seconds after the current code expires. With a
					// 30-second interval and 12 seconds elapsed, 30 - 12 + 10 gives 28 seconds.
					The.AppHost.RunOnUIThread(() => { The.AppHost.CopyToClipboard(clipboard, restoreClipboardAfterSeconds); });
				});
			}
		}
		
		/// <summary>
		/// Simulates an Enter key press; the payload is not read.
		/// </summary>
		protected override void OnPressEnterKey(JObject payload)
		{
			WindowExtensions.PressKey(13);
		}

		/// <summary>
		/// The extension reported a failure. The reason is kept in AuthFailReason, and the
		/// connection is closed without a reply.
		/// </summary>
		protected override void OnAuthFail(JObject payload)
		{
			if (payload == null)
				throw new ArgumentNullException("payload");

			AuthFailReason = Json.GetString(payload, "reason");
			The.Console.Error(string.Format("{0}: Authentication failure with reason: {1}", Connection.Name, AuthFailReason));
			Connection.Close();
		}

		/// <summary>
		/// Stores the base64url-encoded secret the extension sends and then confirms with
		/// AuthRegistered. Native messaging registers immediately. Other transports first show a
		/// pairing window on the UI thread, displaying AuthCode: accepting continues registration,
		/// and refusing sends user-refused and closes.
		/// </summary>
		protected override void OnAuthRegister(JObject payload)
		{
			if (payload == null)
				throw new ArgumentNullException("payload");

			var extId = Json.GetString(payload, "extId");
			var method = Json.GetString(payload, "method");
			var secret = Json.GetString(payload, "secret").ToBytesFromBase64UrlEncoded();
			void ContinueRegister()
			{
				// The secret is written to the browser row through ToEncryptedBytes before
				// AuthRegistered is sent.
				var security = new ExtensionSecurity { Secret = secret };
				UpdateBrowserRow(extId, security);
				AuthRegistered();
			}

			void AcceptRegister()
			{
				The.Console.Info(string.Format("{0}: User accepted pairing", Connection.Name));
				ContinueRegister();
			}

			// in native messaging protocol, auth-register is sent silently
			if (Connection is NativeMessagingBrowserConnection)
			{
				ContinueRegister();
				return;
			}

			// in other transports (ex: websocket), auth-register needs to be confirmed by the user
			The.AppHost.RunOnUIThread(() =>
			{
				// show a dialog to ask users for confirmation and continue
	
				var dialog = new BrowserPairingWindow(AuthCode, this, (Action) AcceptRegister, RefusePairing);
				dialog.Show();
			});
		}

		// Done by the app in response auth-hello with shared-256 HMAC
		protected override async void OnAuthBegin(JObject payload)
		{
			if (payload == null)
				throw new ArgumentNullException("payload");

			var method = Json.GetString(payload, "method");
			// expect it to be == "aead-cbchmac-256"
			var extId = Json.GetString(payload, "extId");
			// ExtId comes from the hello or from restored state; a different extId here fails with
			// bad-parameter and closes the connection.
			if (ExtId != extId)
			{
				// problem: an expected constant parameter is wrong.
				// like a rat with 2 heads which doesn't know
				// which head to choose to perform some important action
				// so it does none of them.
				The.Console.Warning(string.Format("{0}: expected constant parameter has changed.", Connection.Name));
				SendAuthFailAndClose(AuthFailReasons.BadParameter);
				return;
			}

			// The row is refreshed without touching the stored secret, which is then read as the
			// HMAC key.
			UpdateBrowserRow(ExtId, null);

			var secret = await GetSmaSecretAsync(ExtId);
			var cc = Json.GetString(payload, "cc").ToBytesFromBase64UrlEncoded();
			var cs = Cryptography.GenerateRandom(32);
			this.M3 = Cryptography.HmacSha256(secret, Cryptography.Sha256(cs, cc));
			AuthContinueSma("auth-sma-hmac256", cs.ToBase64UrlEncoded(), this.M3.ToBase64UrlEncoded());
		}

		/// <summary>
		/// Checks the extension's proof M4 against HMAC-SHA256 of M3 keyed with the secret, so M3
		/// must already be set by OnAuthBegin or restored state. On a match, two keys are derived
		/// with the same secret: one from M3, M4 and "encryption", the other from M4, M3 and
		/// "hmac". Then the welcome is sent, browsers are refreshed and the state, now including
		/// the keys, is saved. On a mismatch it fails with bad-mac.
		/// </summary>
		protected override async void OnAuthVerify(JObject payload)
		{
			if (payload == null)
				throw new ArgumentNullException("payload");

			var m4 = Json.GetString(payload, "M4");
			var secret = await GetSmaSecretAsync(ExtId);
			var localM4 = Cryptography.HmacSha256(secret, M3);
			if (m4.ToBytesFromBase64UrlEncoded().Compare(localM4))
			{
				Encryption = new SmaBrowserApiEncryption(
					encryptionKey: Cryptography.HmacSha256(secret, M3.Append(localM4, "encryption".ToBytesFromUtf8())),
					validationKey: Cryptography.HmacSha256(secret, localM4.Append(M3, "hmac".ToBytesFromUtf8())),
					connectionName: Connection.Name
				);

				SendWelcome();
				The.BrowserManager.RequestRefresh();
				SaveState();
			}
			else
				SendAuthFailAndClose(AuthFailReasons.BadMac);
		}

		protected override void OnExecuteFillScriptCompleted(JObject payload)
		{
			// do nothing
		}

		/// <summary>
		/// Reads the keys that SaveState writes. Encryption is rebuilt only when both the decoded
		/// encryption key and the decoded validation key are non-null.
		/// </summary>
		void RestoreState(JObject state)
		{
			ExtId = Json.GetString(state, "ExtId");
			this.CanUseBrain = Json.GetBool(state, "CanUseBrain") == true;
			this.M3 = Base64Extensions.ToBytesFromBase64(Json.GetString(state, "M3"));
			this.AuthCode = Json.GetString(state, "AuthCode");

			// Optional but required for a new auth-begin
			var encryptionKey = Base64Extensions.ToBytesFromBase64(Json.GetString(state, "encryptionKey"));
			if (encryptionKey != null)
			{
				var validationKey = Base64Extensions.ToBytesFromBase64(Json.GetString(state, "validationKey"));
				if (validationKey != null)
					Encryption = new SmaBrowserApiEncryption(encryptionKey, validationKey, Connection.Name);
			}
		}

		/// <summary>
		/// Builds the session state, with M3 in plain base64 rather than the base64url used on the
		/// wire. The state leaves this class only for native messaging connections, where it is
		/// sent as compact JSON after a tilde.
		/// </summary>
		void SaveState()
		{
			var state = new JObject
			{
				["ExtId"] = ExtId,
				["CanUseBrain"] = CanUseBrain,
				["M3"] = M3.ToBase64(),
				["AuthCode"] = AuthCode
			};

			// Optional but required for a new auth-begin
			Encryption?.SaveState(state);

			if (Connection is NativeMessagingBrowserConnection)
			{
				// native-messaging: tell the extension that we understand the new protocol
				Connection.Send("~" + state.ToString(Formatting.None));
			}
		}

		/// <summary>
		/// The reason is sent before closing, so it goes out while the connection is still open.
		/// </summary>
		void SendAuthFailAndClose(string authFailReason)
		{
			AuthFail(authFailReason);
			Connection.Close();
		}

		/// <summary>
		/// The capabilities sent back are NextGenFillItem only when the hello offered it,
		/// press-enter-key always, and the encryption's method and algorithm once Encryption is
		/// set.
		/// </summary>
		void SendWelcome()
		{
			var capabilities = new List<string>();
			if (CanUseBrain) capabilities.Add("NextGenFillItem");
			capabilities.Add("press-enter-key");
			if (Encryption != null)
			{
				capabilities.Add(Encryption.AuthenticationMethod);
				capabilities.Add(Encryption.EncryptionAlgorithm);
			}

			Welcome(capabilities);
		}

		/// <summary>
		/// Returns null when the stored pairing bytes give no ExtensionSecurity, and OnHello treats
		/// that as an unpaired extension.
		/// </summary>
		async System.Threading.Tasks.Task<byte[]> GetSmaSecretAsync(string extId)
		{
			var pairingSecret = await The.Database.GetBrowserPairingSecretAsync(extId);
			return ExtensionSecurity.CreateFromEncryptedBytes(pairingSecret)?.Secret;
		}
		/// <summary>
		/// Finds or creates the row for extId and refreshes its process file name, publisher, name
		/// and icon. Pairing changes only when security is given or alwaysUpdateSecurity is true,
		/// and in the latter case a null security clears it. The browser list is refreshed after
		/// the save.
		/// </summary>
		void UpdateBrowserRow(string extId, ExtensionSecurity security, bool alwaysUpdateSecurity = false)
		{
			using (var db = new Db($"updating browser row for ext {extId}"))
			{
				var browserRow = db.Browsers.FirstOrDefault(x => x.ExtUuid == extId);
				if (browserRow == null)
				{
					browserRow = new BrowserRow
					{
						ExtUuid = extId
					};
					db.Browsers.Add(browserRow);
				}
				browserRow.FileName = Connection.ProcessInformation.FileName;
				browserRow.Publisher = Connection.ProcessInformation.Publisher;
				browserRow.Name = Connection.ProcessInformation.ProcessName;
				browserRow.Icon = Connection.ProcessInformation.IconBytes;

				if (alwaysUpdateSecurity || security != null)
					browserRow.Pairing = security?.ToEncryptedBytes();

				db.SaveChanges(changeWorkspaceIntegrity: false);
			}
			
			The.BrowserManager.RequestRefresh();
		}

		
		/// <summary>
		/// Six random bytes, each taken modulo 10, give six digits; for example, bytes 200 and 7
		/// give 0 and 7. Leading zeros survive because the digits are joined as text.
		/// </summary>
		string GenerateNewSmaCode()
		{
			var authCode = Cryptography.GenerateRandom(6);
			return string.Join("", authCode.Select(b => (int) (b % 10)));
		}

		/// <summary>
		/// Copies the value v of the first field named key, found anywhere under the section named
		/// section, to a top-level key in details. An empty section name matches only sections
		/// whose name is the empty string.
		/// </summary>
		void MakeLegacyField(JObject details, string section, string key)
		{
			Json.AddNonNullString(details, key, Json.GetString(details.SelectTokens($"sections[?(@.name=='{section}')]..fields[?(@.n=='{key}')]").OfType<JObject>().FirstOrDefault(), "v"));
		}

		/// <summary>
		/// Splits a six-character value from the unnamed section into key_yy, from the first four
		/// characters, and key_mm, from the last two; 123456 gives 1234 and 56. A missing field or
		/// any other length adds nothing.
		/// </summary>
		void MakeLegacyMonthYear(JObject details, string key)
		{
			var yymm = Json.GetString(details.SelectTokens($"sections[?(@.name=='')]..fields[?(@.n=='{key}')]").OfType<JObject>().FirstOrDefault(), "v");
			if (yymm == null || yymm.Length != 6)
				return;

			Json.AddNonNullString(details, key + "_yy", yymm.Substring(0, 4));
			Json.AddNonNullString(details, key + "_mm", yymm.Substring(4, 2));
		}

		/// <summary>
		/// Reads the field as Unix seconds and writes the year, month and day as numbers under
		/// key_yy, key_mm and key_dd. A missing value or a null conversion result adds nothing.
		/// </summary>
		void MakeLegacyDate(JObject details, string section, string key)
		{
			var seconds = Json.GetLong(details.SelectTokens($"sections[?(@.name=='{section}')]..fields[?(@.n=='{key}')]").OfType<JObject>().FirstOrDefault(), "v");
			if (seconds == null)
				return;

			var dateTime = UnixSeconds.ToDateTimeOffset(seconds.Value);
			if (dateTime == null)
				return;

			details[key + "_yy"] = dateTime.Value.Year;
			details[key + "_mm"] = dateTime.Value.Month;
			details[key + "_dd"] = dateTime.Value.Day;
		}

		/// <summary>
		/// Here the field's v is itself an object with country, zip, region, state, city and
		/// street. With a null prefix, as in the only call here, the keys are plain names such as
		/// country and address1.
		/// </summary>
		void MakeLegacyAddress(JObject details, string section, string key, string prefix)
		{
			var address = details.SelectTokens($"sections[?(@.name=='{section}')]..fields[?(@.n=='{key}')].v").OfType<JObject>().FirstOrDefault();
			if (address == null)
				return;

			if (prefix != null)
				prefix = key + "_" + prefix;

			Json.AddNonEmptyString(details, prefix + "country", Json.GetString(address, "country"));
			Json.AddNonEmptyString(details, prefix + "zip", Json.GetString(address, "zip"));
			Json.AddNonEmptyString(details, prefix + "region", Json.GetString(address, "region"));
			Json.AddNonEmptyString(details, prefix + "state", Json.GetString(address, "state"));
			Json.AddNonEmptyString(details, prefix + "city", Json.GetString(address, "city"));
			var street = Json.GetString(address, "street");
			if (street == null)
				return;

			// The street is split at the first newline into address1 and address2; "A\nB" gives A
			// and B. With no newline, or a newline only as the last character, the whole street
			// goes to address1.
			var i = street.IndexOf('\n');
			if (i < 0 || i >= street.Length - 1)
				Json.AddNonEmptyString(details, prefix + "address1", street);
			else
			{
				Json.AddNonEmptyString(details, prefix + "address1", street.Remove(i));
				Json.AddNonEmptyString(details, prefix + "address2", street.Substring(i + 1));
			}
		}

		/// <summary>
		/// Opens the mini window for the payload's url, and an unparsable url is logged and
		/// dropped. Auto-fill is requested only when AutoFill is on and the options' source is
		/// neither toolbar-button nor context-menu.
		/// </summary>
		void ShowPopup(JObject payload)
		{
			var urlString = Json.GetString(payload, "url");
			Uri url;
			if (!Uri.TryCreate(urlString, UriKind.Absolute, out url))
			{
				The.Console.Error(string.Format("{0}: Failed to parse url.", Connection.Name));
				return;
			}

			var options = payload["options"] as JObject;
			var source = Json.GetString(options, "source");
			var triggered = source == "toolbar-button" || source == "context-menu";
			App.Current.Workspace.Mini.SetBrowser(this, urlString, !triggered && AutoFill);
		}

		/// <summary>
		/// Uses exact, case-sensitive matches; any other string, including null, gives Unknown.
		/// </summary>
		SaveLoginContext ParseSaveLoginContext(string s)
		{
			if (s == "auto-save") return SaveLoginContext.AutoSave;
			if (s == "manual-save") return SaveLoginContext.ManualSave;
			if (s == "change-password") return SaveLoginContext.ChangePassword;
			return SaveLoginContext.Unknown;
		}

		/// <summary>
		/// Passed to the pairing window as its refuse action.
		/// </summary>
		private void RefusePairing()
		{
			The.Console.Warning(string.Format("{0}: User refused pairing", Connection.Name));
			SendAuthFailAndClose(AuthFailReasons.UserRefused);
		}

		/// <summary>
		/// Decides whether to offer saving a submitted login and, if so, opens SaveLoginWindow on
		/// the UI thread. A non-manual save must pass four gates in order: the AutoSave setting,
		/// the ignore list, a found password, and no existing item on the same naked domain with
		/// the same username and password.
		/// </summary>
		protected override void OnSaveLogin(JObject payload)
		{
			if (payload == null)
				throw new ArgumentNullException("payload");

			var context = Json.GetString(payload, "context");
			var logincontext = ParseSaveLoginContext(context);
			if (logincontext == SaveLoginContext.Unknown)
			{
				The.Console.Error(string.Format("{0}: context {1} is not supported", Connection.Name, logincontext));
				return;
			}
			else if (logincontext != SaveLoginContext.ManualSave && !The.Settings.AutoSave)
			{
				The.Console.Info(string.Format("{0}: autosave is disabled", Connection.Name));
				return;
			}

			var brain = new Brain(BrainActivity.SaveLogin);
			var collectedDocument = payload["collectedDocument"] as JObject;
			var login = payload["login"] as JObject;
			// The Brain gets the collected document and the login, both as compact JSON, and its
			// overview must be an object or nothing is offered.
			var brainJson = Json.TryParse(brain.GetPlanJson(collectedDocument.ToString(Formatting.None), login.ToString(Formatting.None)));
			var brainOverview = brainJson?["overview"] as JObject;
			if (brainOverview == null)
			{
				The.Console.Error(string.Format("{0}: no overview from brain", Connection.Name));
				return;
			}

			var brainLocation = Json.GetString(brainOverview, "location");
			var nakedDomain = UrlTools.GetNakedDomainFromUrl(brainLocation);
			// Ignore list entries are separated by newlines and trimmed. An entry matches when it
			// equals the naked domain, when its own naked domain equals it (both ignoring case),
			// or when IsUrlOfDomain accepts the location for it.
			var autoSaveIgnoreList = The.UserSecrets.GetAutoSaveIgnoreList().Split('\n');
			if (logincontext != SaveLoginContext.ManualSave && autoSaveIgnoreList != null && autoSaveIgnoreList.Any(x => 
			{
				x = x?.Trim();
				
				// x is a naked domain (domain without subdomains), ex: facebook.com
				if (string.Equals(x, nakedDomain, StringComparison.OrdinalIgnoreCase))
					return true;

				// x is a naked domain but the user entered a full url due to a brain bug
				if (string.Equals(UrlTools.GetNakedDomainFromUrl(x), nakedDomain, StringComparison.OrdinalIgnoreCase))
					return true;

				// x is not a url nor naked domain, do a smart check
				return UrlTools.IsUrlOfDomain(brainLocation, x);
			}))
			{
				The.Console.Info(string.Format("{0}: autosave is disabled for this domain", Connection.Name));
				return;
			}

			// details keeps the Brain's sections. When the Brain gave a details object, details
			// also takes its fields plus htmlID, htmlName, htmlMethod and htmlAction, each read
			// from htmlForm first and from the details object second.
			var details = new JObject { ["sections"] = brainJson["sections"] };
			if (brainJson["details"] is JObject detailsWithExtraProperties)
			{
				var fields = detailsWithExtraProperties["fields"];
				if (fields != null)
					details["fields"] = fields;

				var htmlForm = detailsWithExtraProperties["htmlForm"] as JObject;
				details["htmlID"] = Json.GetString(htmlForm, "htmlID") ?? Json.GetString(detailsWithExtraProperties, "htmlID");
				details["htmlName"] = Json.GetString(htmlForm, "htmlName") ?? Json.GetString(detailsWithExtraProperties, "htmlName");
				details["htmlMethod"] = Json.GetString(htmlForm, "htmlMethod") ?? Json.GetString(detailsWithExtraProperties, "htmlMethod");
				details["htmlAction"] = Json.GetString(htmlForm, "htmlAction") ?? Json.GetString(detailsWithExtraProperties, "htmlAction");
			}
			var detailsRam = new DetailRam(details);
			
			// A password value that appears in two or more P fields wins, the most frequent first;
			// P fields a, a and b pick a. Failing that, the first field flagged IsPassword is
			// used, and then the first field of type P.
			var mostOccuringPassword = detailsRam?.LoginFields.Where(field => field.Type == "P" && !string.IsNullOrEmpty(field.Value)).GroupBy(field => field.Value).Select(g => new
			{
				g = g,
				count = g.Count(),
			}).Where(a => a.count > 1).OrderByDescending(a => a.count).Select(a => a.g).FirstOrDefault();
			var newPassword = mostOccuringPassword?.First() ?? detailsRam?.LoginFields.FirstOrDefault(x => x.IsPassword) ?? detailsRam?.LoginFields.FirstOrDefault(x => x.Type == "P");
            string password = newPassword == null ? null : newPassword.Value;

            // A manual save goes ahead even when no password was found.
            if (string.IsNullOrEmpty(password) && logincontext != SaveLoginContext.ManualSave)
			{
				// it seems like brain fails to find password most of the time. hard to tell if it finds it or not
				// because the brain's password wordlist is very limited and rarely contains the passwords I generate or type.
				The.Console.Info(string.Format("{0}: autosave ignored item with no password", Connection.Name));
				return;
			}
		    
			// Each non-trashed item whose urls share the naked domain is decrypted, and a match on
			// both designated username and password stops the save. Items that fail to decrypt are
			// skipped.
			if (logincontext != SaveLoginContext.ManualSave)
            {
                // don't save if there's an entry already existing for the same username/password
                var allitems = App.Current.Workspace.Screen.GetAllItems();
                var itemsInbrain = allitems.Where(item => !item.IsTrashed && item.Urls.Any(x => x.NakedDomain == nakedDomain));
                var workspaceItems = itemsInbrain.Select(item => item.GetWorkspace());
                foreach (var workspaceItem in workspaceItems)
                {
                    var itemRam = workspaceItem.Decrypt();
                    if (itemRam.IsSuccessfull)
                    {
                        var savedLogin = ItemModel.FindDesignatedUserName(itemRam.DetailsJson);
                        var savedPassword = ItemModel.FindDesignatedPassword(itemRam.DetailsJson);
                        string newLogin = ItemModel.FindDesignatedUserName(details);
                        if (savedLogin == newLogin && savedPassword == password)
                        {
                            The.Console.Info($"{Connection.Name}: autosave ignores existing item {workspaceItem.ItemId}");
                            return;
                        }
                    }
                }
            }

			// The window receives the Brain output, its overview, the location, the naked domain
			// and the assembled details.
			The.AppHost.RunOnUIThread(() =>
			{
				var promptWindow = new SaveLoginWindow(this, brainJson, brainOverview, brainLocation, nakedDomain, details);
				promptWindow.ShowAndFocus();
			});
		}
	}
}
