/*
 * Keeps the observable list of banners the UI binds to, and turns each Post call into an add,
 * update or removal of a banner by id. Post returns an id at once and applies the change later on
 * the dispatcher thread at background priority, so the list is touched only on that thread. Banner
 * exposes style, content and progress with change notifications, including derived progress values
 * for binding, and on removal cancels its token and may run a cancel callback.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading;
using System.Windows.Threading;


namespace TalroNix.OnePassword
{
    internal sealed class BannerManager : DispatcherObject, IBannerManager
    {
        public IEnumerable<Banner> BannersToDisplay => Banners;

        internal readonly ObservableCollection<Banner> Banners = new ObservableCollection<Banner>();

        private int NextBannerId;

        int IBannerManager.Post(string content, BannerStyle bannerStyle, int bannerId,
            Func<System.Threading.Tasks.Task> actionAsync, int progress, int maxProgress,
            CancellationTokenSource cancellationTokenSource, Func<System.Threading.Tasks.Task> onCancelAsync)
        {
            // Id 0 asks for a new banner; ids are allocated atomically starting at 1, so calls
            // from any thread get distinct values.
            if (bannerId == 0)
            {
                bannerId = Interlocked.Increment(ref NextBannerId);
            }
            // The returned id is valid before the queued change runs, so a caller can post an
            // update or removal for it at once, as in Post("Syncing", …, 0) returning 5 and later
            // Post(null, …, 5) removing that banner.
            Dispatcher.InvokeAsync(() =>
            {
                Banner banner = null;
                for (var i = 0; i < Banners.Count; i++)
                {
                    if (Banners[i].Id == bannerId)
                    {
                        // Null content means removal; if no banner has that id, nothing happens.
                        if (content == null)
                        {
                            Banners.RemoveAt(i);
                            return;
                        }
                        banner = Banners[i];
                        break;
                    }
                }
                if (content == null) return;
                if (banner == null)
                {
                    // Callbacks and the token are taken only when the banner is created; later
                    // posts for the same id change just style, content and progress.
                    Banners.Add(banner = new Banner(actionAsync, cancellationTokenSource, bannerId, onCancelAsync));
                }
                banner.Style = bannerStyle;
                banner.Content = content;
                banner.Progress = progress;
                banner.MaxProgress = maxProgress;
            }, DispatcherPriority.Background);
            return bannerId;
        }
    }

    internal sealed class Banner : INotifyPropertyChanged
    {
        public int Id { get; }

        /// <summary>
        /// Event args are cached once per property to avoid allocating on every change.
        /// </summary>
        private static readonly PropertyChangedEventArgs _StyleChangedEventArgs = new PropertyChangedEventArgs("Style");
        private static readonly PropertyChangedEventArgs _ContentChangedEventArgs = new PropertyChangedEventArgs("Content");
        private static readonly PropertyChangedEventArgs _ProgressChangedEventArgs = new PropertyChangedEventArgs("Progress");
        private static readonly PropertyChangedEventArgs _MaxProgressChangedEventArgs = new PropertyChangedEventArgs("MaxProgress");
        private static readonly PropertyChangedEventArgs _ProgressAsDoubleEventArgs = new PropertyChangedEventArgs("ProgressAsDouble");
        private static readonly PropertyChangedEventArgs _ProgressStateEventArgs = new PropertyChangedEventArgs("ProgressState");

        private CancellationTokenSource CancellationTokenSource;
        
        public event PropertyChangedEventHandler PropertyChanged;
        
        private int _MaxProgress = 100;
        private int _Progress;
        private BannerStyle _Style = BannerStyle.Information;
        private object _Content;

        public object Content
        {
            get => _Content;
            set
            {
                // Content is compared by reference, so an equal but distinct string still raises a
                // change.
                if (_Content == value) return;
                _Content = value;
                OnPropertyChanged(_ContentChangedEventArgs);
            }
        }

        public BannerStyle Style
        {
            get => _Style;
            set
            {
                if (_Style == value) return;
                _Style = value;
                OnPropertyChanged(_StyleChangedEventArgs);
            }
        }

        public Func<System.Threading.Tasks.Task> ActionAsync { get; }
        public Func<System.Threading.Tasks.Task> OnCancelAsync { get; }

        public int Progress
        {
            get => _Progress;
            set
            {
                if (_Progress == value) return;
                _Progress = value;
                OnPropertyChanged(_ProgressChangedEventArgs);
                // Derived progress values depend on Progress, so their bindings are notified too.
                OnPropertyChanged(_ProgressAsDoubleEventArgs);
                OnPropertyChanged(_ProgressStateEventArgs);
            }
        }

        public int MaxProgress
        {
            // Error style pins the maximum at 100 whatever was set.
            get => Style == BannerStyle.Error ? 100 : _MaxProgress;
            set
            {
                if (_MaxProgress == value) return;
                _MaxProgress = value;
                OnPropertyChanged(_MaxProgressChangedEventArgs);
                OnPropertyChanged(_ProgressAsDoubleEventArgs);
                OnPropertyChanged(_ProgressStateEventArgs);
            }
        }

        /// <summary>
        /// A fraction, e.g. 30 of 120 gives 0.25; a zero maximum gives 0 instead of dividing by
        /// zero, and Error style gives 100.
        /// </summary>
        public double ProgressAsDouble => Style == BannerStyle.Error ? 100 : (MaxProgress != 0 ? ((double) Progress)/MaxProgress : 0);
        /// <summary>
        /// A zero maximum gives the "None" state.
        /// </summary>
        public string ProgressState => Style == BannerStyle.Error ? "Error" : MaxProgress != 0 ? "Normal" : "None";

        public Banner(Func<System.Threading.Tasks.Task> actionAsync = null, CancellationTokenSource cancellationTokenSource = null, int id = 0, Func<System.Threading.Tasks.Task> onCancel = null)
        {
            Id = id;
            ActionAsync = actionAsync;
            OnCancelAsync = onCancel;
            CancellationTokenSource = cancellationTokenSource;
        }

        private void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            PropertyChanged?.Invoke(this, e);
        }

        /// <summary>
        /// The token is cancelled on every removal; the cancel callback runs only when isCancelled
        /// is true, and its task is not awaited.
        /// </summary>
        public void OnRemoving(bool isCancelled)
        {
            CancellationTokenSource?.Cancel();
            if (isCancelled)
            {
                OnCancelAsync?.Invoke();
            }
        }
    }

    public sealed class CodeTitle
    {
        public string Code { get; }
        public string Title { get; }

        public CodeTitle(string code, string title)
        {
            Code = code;
            Title = title;
        }
    }
}
