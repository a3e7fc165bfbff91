using System;
using System.Collections.Generic;
using System.Linq;
using TalroNix.OnePassword.Rams;
using JetBrains.Annotations;


namespace TalroNix.OnePassword.ObjectModel
{
    /// <summary>
    ///     Unit of Stored Data, the counterpart of a Ram
    /// </summary>
    [PublicAPI]
    internal sealed class ItemData
    {
        /// <summary>
        /// Vault and Category are fixed at construction and cannot be replaced later; both are
        /// required.
        /// </summary>
        public ItemData([NotNull] Vault vault, [NotNull] CategoryRam category)
        {
            // Throwing here keeps Vault non-null for the object's whole life, so readers need no
            // null check.
            Vault = vault ?? throw new ArgumentNullException(nameof(vault));
            Category = category ?? throw new ArgumentNullException(nameof(category));
        }


        public Vault Vault { get; }

        public long FavoriteIndex { get; set; }

        public bool IsTrashed { get; set; }

        public bool IsChanged { get; set; }

        public bool IsRefused { get; set; }


        /// <summary>
        /// Uuid of the raw item, it is an ID but rather unstable as it changes for some items from time to time, especially across different devices
        /// </summary>
        public string Uuid { get; set; }

        /// <summary>
        ///     these are guidelines for what should go in each field. The actual interpretation of these fields is up to each app.
        /// </summary>
        public CategoryRam Category { get; }

        public string Title { get; set; }

        /// <summary>
        ///     the appropriately surfaced bit of secondary information from the item. For logins and passwords this is the
        ///     username, for credit cards its the card number.
        /// </summary>
        public string AdditionalInfo { get; set; }

        /// <summary>
        /// Unlike Urls this starts out null, so readers must handle a missing array as well as an
        /// empty one.
        /// </summary>
        public string[] Tags { get; set; }

        public ImItemGroup Group { get; set; }

        /// <summary>
        /// Read-only and created empty, so it is never null; change the list's contents instead of
        /// replacing it.
        /// </summary>
        public List<UrlRam> Urls { get; } = new List<UrlRam>();

        /// <summary>
        /// Both timestamps are plain longs with no unit conversion here; they default to zero until
        /// set.
        /// </summary>
        public long UpdatedAt { get; set; }

        public long CreatedAt { get; set; }

        /// <summary>
        ///     combined string of all text within a  Item; IE Item.Title + SubItem.Description...
        /// </summary>
        public string AllText { get; set; }

        /// <summary>
        ///     The message from the Watchtower, for the I of the UI.
        /// </summary>
        public Watchtower.Message WatchtowerMessage { get; set; }
    }
}
