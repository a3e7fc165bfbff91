/*
 * View-model state for a notification banner that raises PropertyChanged whenever its content,
 * style or progress changes, so bound views refresh. Progress values arriving through Report or
 * ReportMaxProgress are posted to the SynchronizationContext captured when the banner is created,
 * so the setters and their events run there. OnRemoving cancels the optional token source, then
 * raises Closed with the cancellation flag.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;

namespace TalroNix.OnePassword.ObjectModel {

	public sealed class Banner: INotifyPropertyChanged, IOperationProgress, IProgress<int> {

		public Banner(Func<Task> actionAsync = null, CancellationTokenSource cancellationTokenSource = null) {
			ActionAsync = actionAsync;
			CancellationTokenSource = cancellationTokenSource;
		}

		private readonly CancellationTokenSource CancellationTokenSource;

		public void OnRemoving(bool isCancelled) {
			// Cancelling first means Closed handlers already see the token as cancelled.
			if (CancellationTokenSource != null) CancellationTokenSource.Cancel();
			Closed?.Invoke(this, isCancelled);
		}

		public event EventHandler<bool> Closed;
		private int _Progress;
		private object _Content;

		public object Content {
			get { return _Content; }
			set {
				// Compares references, so a different instance with equal contents still raises
				// the event.
				if (_Content != value) {
					_Content = value;
					OnPropertyChanged(_ContentChangedEventArgs);
				}
			}
		}

		private BannerStyle _Style = BannerStyle.Information;

		public BannerStyle Style {
			get { return _Style; }
			set {
				if (_Style != value) {
					_Style = value;
					OnPropertyChanged(_StyleChangedEventArgs);
				}
			}
		}
		public Func<Task> ActionAsync { get; }
		public int Progress {
			get { return _Progress; }
			set {
				if (_Progress != value) {
					_Progress = value;
					OnPropertyChanged(_ProgressChangedEventArgs);
					// ProgressAsDouble is derived from Progress, so its listeners are notified as
					// well.
					OnPropertyChanged(_ProgressAsDoubleEventArgs);
					OnPropertyChanged(_ProgressStateEventArgs);
				}
			}
		}

		private int _MaxProgress = 100;

		public int MaxProgress {
			get { return _MaxProgress; }
			set {
				if (_MaxProgress != value) {
					_MaxProgress = value;
					OnPropertyChanged(_MaxProgressChangedEventArgs);
					OnPropertyChanged(_ProgressAsDoubleEventArgs);
					OnPropertyChanged(_ProgressStateEventArgs);
				}
			}
		}

		/// <summary>
		/// Progress 25 with MaxProgress 100 gives 0.25; MaxProgress 0 returns 0 rather than
		/// dividing by zero.
		/// </summary>
		public double ProgressAsDouble => (MaxProgress != 0) ? (((Double)Progress) / ((Double)MaxProgress)) : 0;

		public string ProgressState => (MaxProgress != 0) ? "Normal" : "None";

		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// With no current context at construction, a default one is used, whose Post runs
		/// callbacks on the thread pool.
		/// </summary>
		private readonly SynchronizationContext SynchronizationContext = SynchronizationContext.Current ?? new SynchronizationContext();

		public void Report(Int32 value) {
			// Post is asynchronous, so Progress may still hold the old value when Report returns.
			SynchronizationContext.Post(v => Progress = (int)v, value);
		}

		public void ReportMaxProgress(Int32 maxValue) {
			SynchronizationContext.Post(v => MaxProgress = (int)v, maxValue);
		}

		private void OnPropertyChanged(PropertyChangedEventArgs e) {
			PropertyChanged?.Invoke(this, e);
		}

		/// <summary>
		/// Shared static instances avoid allocating new event args on every change.
		/// </summary>
		static private readonly PropertyChangedEventArgs _StyleChangedEventArgs = new PropertyChangedEventArgs(nameof(Style));
		static private readonly PropertyChangedEventArgs _ContentChangedEventArgs = new PropertyChangedEventArgs(nameof(Content));
		static private readonly PropertyChangedEventArgs _ProgressChangedEventArgs = new PropertyChangedEventArgs(nameof(Progress));
		static private readonly PropertyChangedEventArgs _MaxProgressChangedEventArgs = new PropertyChangedEventArgs(nameof(MaxProgress));
		static private readonly PropertyChangedEventArgs _ProgressAsDoubleEventArgs = new PropertyChangedEventArgs(nameof(ProgressAsDouble));
		static private readonly PropertyChangedEventArgs _ProgressStateEventArgs = new PropertyChangedEventArgs(nameof(ProgressState));
	}
}
