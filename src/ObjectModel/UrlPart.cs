/*
 * Edits one website entry held as a JSON object, reading and writing its title under "l" and its
 * URL under "u" directly in that object, so edits show in whatever JSON contains it. The part also
 * sits in a shared observable list of parts. Deleting it detaches both the JSON node and the list
 * entry, and moving passes both to the base helpers. Property changes raise notifications, and URL
 * changes also announce the clipboard value.
 */
using TalroNix.OnePassword.Framework;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace TalroNix.OnePassword.ObjectModel
{
    public sealed class UrlPart : Part, IFocusOnLoad, IDeleteable, IMoveable, IHaveValueForClipboard
    {
        private readonly ObservableCollection<Part> Parts;
        private readonly JObject Json;

        public UrlPart(ObservableCollection<Part> parts, JObject json, string extraParams = null)
        {
            Parts = parts ?? throw new ArgumentNullException(nameof(parts));
            Json = json ?? throw new ArgumentNullException(nameof(json));
            ExtraParams = extraParams;
        }

        public string Title {
            get {
                // An empty or missing title reads as "website", so setting "website" on an
                // untitled entry leaves the JSON unchanged and raises nothing.
                var title = Newtonsoft.Json.Linq.Json.GetString(Json, "l");
                if (title.IsNullOrEmpty()) {
                    title = "website";
                }

                return title;
            }
            set {
                if (Title != value) {
                    // Null is stored as an empty string, which then reads back as "website".
                    Json["l"] = value ?? "";
                    OnPropertyChanged(_TitleChangedEventArgs);
                }
            }
        }
        private static readonly PropertyChangedEventArgs _TitleChangedEventArgs = new PropertyChangedEventArgs(nameof(Title));

        public string Url {
            get => Newtonsoft.Json.Linq.Json.GetString(Json, "u");
            set {
                if (Url != value) {
                    Json["u"] = value ?? "";
                    OnPropertyChanged(_UrlChangedEventArgs);
                    // ValueForClipboard returns Url, so its listeners must be told as well.
                    OnPropertyChanged(_ValueForClipboardChangedEventArgs);
                }
            }
        }
        private static readonly PropertyChangedEventArgs _UrlChangedEventArgs = new PropertyChangedEventArgs(nameof(Url));

        private FocusOnLoad _FocusOnLoad;
        public FocusOnLoad FocusOnLoad {
            get {
                return _FocusOnLoad;
            }
            set {
                if (_FocusOnLoad != value) {
                    _FocusOnLoad = value;
                    OnPropertyChanged(_FocusOnLoadChangedEventArgs);
                }
            }
        }
        private static readonly PropertyChangedEventArgs _FocusOnLoadChangedEventArgs = new PropertyChangedEventArgs(nameof(FocusOnLoad));

        public bool CanDelete => true;

        public void Delete()
        {
            // The JSON node and the list entry are both removed, so the data and the visible parts
            // stay in step.
            Json.Remove();
            Parts.Remove(this);
        }

        public void MoveUp(FocusOnLoad focusOnLoad) => MoveUp(Json, Parts, focusOnLoad);
        public void MoveDown(FocusOnLoad focusOnLoad) => MoveDown(Json, Parts, focusOnLoad);

        public string ValueForClipboard => Url;
        private static readonly PropertyChangedEventArgs _ValueForClipboardChangedEventArgs = new PropertyChangedEventArgs(nameof(ValueForClipboard));
        /// <summary>
        /// Optional value fixed at construction; null when not given.
        /// </summary>
        public string ExtraParams { get; }
    }
}
