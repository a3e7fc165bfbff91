/*
 * Copies the display fields of an item's data into a flat view model; with null data only the id
 * is set and the rest stay null.
 */
using TalroNix.OnePassword.ObjectModel;
using TalroNix.OnePassword.ObjectModel.Watchtower;
using TalroNix.OnePassword.Rams;
using System.Linq;

namespace TalroNix.OnePassword.UI.ViewModels
{
    internal sealed class ItemViewModel
    {
        public ItemViewModel(long id, ItemData itemData)
        {
            Id = id;

            if (itemData != null)
            {
                Title = itemData.Title;
                Subtitle = itemData.AdditionalInfo;
                CategoryUuid = itemData.Category?.Uuid;
                WatchtowerMessage = itemData.WatchtowerMessage;
                // Takes the first URL, in URL order, with a non-empty naked domain, or null when
                // none has one.
                NakedDomain = itemData.Urls.Where(x => x.NakedDomain?.Length > 0).Select(x => x.NakedDomain).FirstOrDefault();
            }
        }

        public long Id { get; }

        public string Title { get; }

        public string Subtitle { get; }

        public string CategoryUuid { get; }

        public Message WatchtowerMessage { get; }

        public string NakedDomain { get; }
    }
}
