/*
 * Password captured from a web form, read and written through the "value" entry of a detail JSON
 * object. Its label is fixed and generation is always offered. Reveal permission is set at
 * construction, and without it the clipboard gets nothing. IsRevealed and IsVisible are plain
 * notifying flags kept only on this object.
 */
using System;
using System.ComponentModel;
using Newtonsoft.Json.Linq;

namespace TalroNix.OnePassword
{
	internal sealed class WebFormPasswordPart : Part, IPassword, IHaveValueForClipboard, IVisible
	{
		public bool CanEditLabel => false;

		public string Title { get; }

		private readonly JObject DetailJson;

		public bool CanReveal { get; }

		public bool CanGenerate => true;

		public bool IsRevealed
		{
			get { return _IsRevealed; }
			set
			{
				if (_IsRevealed != value)
				{
					_IsRevealed = value;
					OnPropertyChanged(_IsRevealedChangedEventArgs);
				}
			}
		}
		private bool _IsRevealed;
		private static readonly PropertyChangedEventArgs _IsRevealedChangedEventArgs = new PropertyChangedEventArgs("IsRevealed");

		public string Password
		{
			get { return Json.GetString(DetailJson, "value", null) ?? ""; }
			set
			{
				// Password never returns null, so assigning null always stores an empty string.
				// Each real change also re-announces the clipboard value.
				if (Password != value)
				{
					if (value != null)
					{
						DetailJson["value"] = value;
					}
					else
					{
						DetailJson["value"] = "";
					}
					OnPropertyChanged(_PasswordChangedEventArgs);
					OnPropertyChanged(_ValueForClipboardChangedEventArgs);
				}
			}
		}
		private static readonly PropertyChangedEventArgs _PasswordChangedEventArgs = new PropertyChangedEventArgs("Password");
		private static readonly PropertyChangedEventArgs _ValueForClipboardChangedEventArgs = new PropertyChangedEventArgs("ValueForClipboard");

		public string ValueForClipboard => CanReveal ? Password : null;

		public bool IsVisible
		{
			get { return _IsVisible; }
			set
			{
				if (_IsVisible != value)
				{
					_IsVisible = value;
					OnPropertyChanged(_IsVisibleChangedEventArgs);
				}
			}
		}
		/// <summary>
		/// Starts true, so the part is visible until something sets it false.
		/// </summary>
		private bool _IsVisible = true;
		private static readonly PropertyChangedEventArgs _IsVisibleChangedEventArgs = new PropertyChangedEventArgs("IsVisible");

		public WebFormPasswordPart(string title, JObject detailJson, bool canReveal)
		{
			AccessibleLabelName = "password";
			AccessibleValueName = "password";
			Title = title;
			DetailJson = detailJson ?? throw new ArgumentNullException("detailJson");
			CanReveal = canReveal;
		}
	}
}
