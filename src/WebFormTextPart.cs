/*
 * Presents one web-form field as a text part whose value lives in the JObject given to the
 * constructor. Reads and writes of Text go straight to that object's "value" key, so the JSON
 * object itself is updated. Because ValueForClipboard mirrors Text, each change raises events for
 * both.
 */
using Newtonsoft.Json.Linq;
using System;
using System.ComponentModel;
using System.Text;

namespace TalroNix.OnePassword {
    internal sealed class WebFormTextPart : Part, IHaveValueForClipboard, IVisible {
        public bool CanEditLabel {
            get { return false; }
        }

        public string Title { get; }

        public string Text {
            get { return Json.GetString(FieldJson, "value", null); }
            set {
                if(Text != value) {
                    // A null assignment is stored as an empty string; the getter falls back to
                    // null only when the key is absent.
                    FieldJson["value"] = value ?? "";
                    OnPropertyChanged(_TextChangedEventArgs);
                    OnPropertyChanged(_ValueForClipboardChangedEventArgs);
                }
            }
        }
        private static readonly PropertyChangedEventArgs _TextChangedEventArgs = new PropertyChangedEventArgs(nameof(Text));
        private static readonly PropertyChangedEventArgs _ValueForClipboardChangedEventArgs = new PropertyChangedEventArgs(nameof(ValueForClipboard));

        public string ValueForClipboard {
            get { return Text; }
        }

        public bool IsVisible {
            get { return _IsVisible; }
            set {
                if(_IsVisible != value) {
                    _IsVisible = value;
                    OnPropertyChanged(_IsVisibleChangedEventArgs);
                }
            }
        }
        private static readonly PropertyChangedEventArgs _IsVisibleChangedEventArgs = new PropertyChangedEventArgs("IsVisible");
        /// <summary>
        /// Parts start visible.
        /// </summary>
        private bool _IsVisible = true;

        private readonly JObject FieldJson;

        public WebFormTextPart(string title, JObject fieldJson) {
            // Both accessible names are fixed to "username" whatever the title is.
            AccessibleLabelName = "username";
            AccessibleValueName = "username";
            Title = title;
            FieldJson = fieldJson ?? throw new ArgumentNullException(nameof(fieldJson));
        }
    }
}
