using System;
using System.ComponentModel;
using Newtonsoft.Json.Linq;

namespace TalroNix.OnePassword
{
    /// <summary>
    /// Interaction logic for ConflictTestWindow.xaml
    /// </summary>
    internal partial class ConflictTestWindow
    {
        public ConflictTestWindow()
        {
            InitializeComponent();
            DataContext = new ConflictTestContext();
        }

        /// <summary>
        /// View model: the two editable texts are merged into Final on every change of either one.
        /// </summary>
        private sealed class ConflictTestContext : INotifyPropertyChanged
        {
            private string _Stay;
            private string _Lose;
            private string _Final;

            public string Stay
            {
                get => _Stay;
                set
                {
                    // Skipping equal values avoids a change notification and a merge for no edit.
                    if (_Stay == value) return;
                    _Stay = value;
                    OnPropertyChanged(_StayChangedEventArgs);
                    Refresh();
                }
            }

            public string Lose
            {
                get => _Lose;
                set
                {
                    if (_Lose == value) return;
                    _Lose = value;
                    OnPropertyChanged(_LoseChangedEventArgs);
                    Refresh();
                }
            }

            public string Final
            {
                get => _Final;
                // Private setter: Final only ever comes from Refresh.
                private set
                {
                    if (_Final == value) return;
                    _Final = value;
                    OnPropertyChanged(_FinalChangedEventArgs);
                }
            }

            public event PropertyChangedEventHandler PropertyChanged;

            private void OnPropertyChanged(PropertyChangedEventArgs e) => PropertyChanged?.Invoke(this, e);

            /// <summary>
            /// Cached args so each notification reuses one instance.
            /// </summary>
            private static readonly PropertyChangedEventArgs _StayChangedEventArgs =
                new PropertyChangedEventArgs("Stay");

            private static readonly PropertyChangedEventArgs _LoseChangedEventArgs =
                new PropertyChangedEventArgs("Lose");

            private static readonly PropertyChangedEventArgs _FinalChangedEventArgs =
                new PropertyChangedEventArgs("Final");

            private void Refresh()
            {
                // Invalid or empty text leaves the side null, and the Ram objects below get a null
                // JObject for it.
                var staying = Json.TryParse(Stay);
                var losing = Json.TryParse(Lose);

                var overviewStaying = new OverviewRam(staying?["overview"] as JObject);
                var overviewLosing = new OverviewRam(losing?["overview"] as JObject);
                var detailsStaying = new DetailRam(staying?["details"] as JObject);
                var detailsLosing = new DetailRam(losing?["details"] as JObject);

                // Details are merged with the current time in Unix seconds, so Final can differ
                // between otherwise identical refreshes.
                detailsStaying.Merge(detailsLosing, DateTimeOffset.Now.ToUnixTimeSeconds());
                // Stay is merged in place with Lose, so the staying objects hold the result saved
                // below.
                overviewStaying.Merge(overviewLosing);

                Final = new JObject
                {
                    ["overview"] = overviewStaying.Save(),
                    ["details"] = detailsStaying.Save()
                }.ToString();
            }
        }
    }
}
