/*
 * Keeps three encrypted byte-array settings in memory and writes each change to the database as
 * base64. Each setter compares the old and new values in base64 form, and only on a difference
 * does it store the value and call Set. Load fills the properties from config rows by reflection.
 * It sets IsLoadingValues while doing so, so Set skips the writes and values read from storage are
 * not posted back. The auto-save ignore list is kept outside the properties: it is stored as UTF-8
 * text protected for the current Windows user, then base64 encoded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;

namespace TalroNix.OnePassword
{
	sealed class UserSecrets
	{
		public byte[] EncryptedMasterKey
		{
			get => _EncryptedMasterKey;
			set
			{
				// Comparing base64 strings instead of array references means assigning an equal
				// copy neither writes nor raises events.
				if (Base64Extensions.ToBase64(value) != Base64Extensions.ToBase64(_EncryptedMasterKey))
				{
					_EncryptedMasterKey = value;
					Set(nameof(EncryptedMasterKey), Base64Extensions.ToBase64(value));
				}
			}
		}
		
		public byte[] EncryptedProxyCredentials
		{
			get => _EncryptedProxyCredentials;
			set
			{
				if (Base64Extensions.ToBase64(value) != Base64Extensions.ToBase64(_EncryptedProxyCredentials))
				{
					_EncryptedProxyCredentials = value;
					Set(nameof(EncryptedProxyCredentials), Base64Extensions.ToBase64(value));
					
					// Also raised during Load, because there only the database write is
					// suppressed.
					EncryptedProxyCredentialsChanged?.Invoke();
				}
			}
		}
		
		public byte[] EncryptedHockeyAppConfig
		{
			get => _EncryptedHockeyAppConfig;
			set
			{
				if (Base64Extensions.ToBase64(value) != Base64Extensions.ToBase64(_EncryptedHockeyAppConfig))
				{
					_EncryptedHockeyAppConfig = value;
					Set(nameof(EncryptedHockeyAppConfig), Base64Extensions.ToBase64(value));
				}
			}
		}
		
		/// <summary>
		/// True only while Load runs; Set checks it to skip database writes.
		/// </summary>
		private bool IsLoadingValues;
		
		public bool IsLoaded { get; private set; }
		
		private byte[] _EncryptedMasterKey, _EncryptedProxyCredentials, _EncryptedHockeyAppConfig;
		
		/// <summary>
		/// Gathered once; Load matches row names against these property names, so renaming a
		/// property changes which stored row it reads.
		/// </summary>
		private static readonly PropertyInfo[] KnownSettings = typeof (UserSecrets).GetTypeInfo().DeclaredProperties.Where(property => property.CanWrite).ToArray();
		
		public event Action EncryptedProxyCredentialsChanged;

		public event Action LoadCompleted;
		
		public void Load(IEnumerable<ConfigRow> configRows)
		{
			IsLoadingValues = true;
			
			try
			{
				// ToDictionary throws on duplicate row names; the finally block still marks the
				// settings loaded.
				var configRowsDict = configRows.ToDictionary(x => x.Name);
				
				foreach (var knownSetting in KnownSettings)
				{
					if (!configRowsDict.TryGetValue(knownSetting.Name, out var configRow))
					{
						continue;
					}
					
					if (knownSetting.PropertyType == typeof(byte[]))
					{
						knownSetting.SetValue(this, configRow.Value.ToBytesFromBase64());
					}
				}
			}
			finally
			{
				// Runs even when reading rows fails, so IsLoaded means a load was attempted, not
				// that it succeeded.
				IsLoadingValues = false;
				IsLoaded = true;
				
				LoadCompleted?.Invoke();
			}
		}
		
		public string GetAutoSaveIgnoreList()
		{
			// When decryption fails, GetProtected returns null, which becomes an empty string
			// here.
			return GetProtected("autoSaveIgnoreList") ?? "";
		}
		
		public void SetAutoSaveIgnoreList(string value)
		{
			SetProtected("autoSaveIgnoreList", value);
		}
		
		private string Get(string name)
		{
			using (var db = new Db("reading config"))
			{
				return db.GetConfig(name);
			}
		}
		
		private string GetProtected(string name)
		{
			var encrypted = Get(name).ToBytesFromBase64();
			
			try
			{
				// Current-user scope and no extra entropy, matching SetProtected.
				return encrypted != null ? ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser).ToStringFromUtf8() : null;
			}
			catch (CryptographicException)
			{
				// Data protected for another user, or corrupted data, yields null instead of
				// throwing.
				return null;
			}
		}
		
		private void Set(string name, string value)
		{
			if (!IsLoadingValues)
			{
				The.Database.PostConfig(name, value);
			}
		}
		
		private void SetProtected(string name, string value)
		{
			// A null value is passed on as null rather than encrypted.
			Set(name, value != null ? ProtectedData.Protect(value.ToBytesFromUtf8(), null, DataProtectionScope.CurrentUser).ToBase64() : null);
		}
	}
}
