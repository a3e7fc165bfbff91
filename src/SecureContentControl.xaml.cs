/*
 * Switches between the real content, built by a creator delegate, and a LoginPage overlay that
 * follows the app lock. The two parts are the template's RealContent and LockContent presenters.
 * Locking puts a LoginPage on top; its lock animation then drops the real content. When an unlock
 * starts, the real content is rebuilt under the page, and the unlock animation removes the page.
 * LockState stops a second lock from stacking another page.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace TalroNix.OnePassword {
    /// <summary>
    /// Interaction logic for SecureContentControl.xaml
    /// </summary>
    public partial class SecureContentControl {
        /// <summary>
        /// When set, this size is applied to each LoginPage that is created.
        /// </summary>
        public Size? DefaultUnlockSize { get; set; }

        enum LockStates {
            None,
            Locked,
            Unlocking,
            Unlocked,
            Locking,
        }

        /// <summary>
        /// Set to Locking when a page is added, Locked or Unlocked when an animation finishes, and
        /// Unlocking when an unlock starts.
        /// </summary>
        private LockStates LockState = LockStates.None;

        private bool IsInitializedInternal;

        /// <summary>
        /// Called by ShowRealContent without a null check, so it must be set before the control
        /// loads while unlocked.
        /// </summary>
        private Func<FrameworkElement> CreateSecureContentAsync;

        public SecureContentControl() {
            InitializeComponent();
        }

        public object? GetSecuredContent() => FindRealContent()?.Content;

        /// <summary>
        /// When the control is loaded and unlocked, the content is rebuilt at once; otherwise it
        /// waits for Loaded or an unlock.
        /// </summary>
        public void SetSecuredContentCreator(Func<FrameworkElement> createSecureContent) {
            CreateSecureContentAsync = createSecureContent;
            if(IsLoaded && !The.AppLock.IsLocked) {
                ShowRealContent();
            }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e) {
            if(DesignerProperties.GetIsInDesignMode(this)) {
                return;
            }
            // Only the first Loaded picks the initial content. The handlers are added on every
            // Loaded and removed on each Unloaded.
            if(!IsInitializedInternal) {
                IsInitializedInternal = true;
                if(The.AppLock.IsLocked) {
                    AppLock_Locked();
                } else {
                    ShowRealContent();
                }
            }
            The.AppLock.Locked += AppLock_Locked;
            The.AppLock.UnlockStarted += AppLock_UnlockStarted;
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e) {
            The.AppLock.UnlockStarted -= AppLock_UnlockStarted;
            The.AppLock.Locked -= AppLock_Locked;
        }

        private void AppLock_UnlockStarted()
        {
            ShowRealContent();
            LockState = LockStates.Unlocking;
        }

        private void AppLock_Locked() {
            // When no app lock exists, the real content is shown and no login page is used.
            if(!The.AppLock.Exists()) {
                ShowRealContent();
                LockState = LockStates.Unlocked;
                return;
            }
            if(LockState == LockStates.Locked || LockState == LockStates.Locking) {
                return;
            }
            var realContent = FindRealContent();
            var lockContent = FindLockContent();
            var loginPage = new LoginPage();
            if(DefaultUnlockSize != null) {
                loginPage.Width = DefaultUnlockSize.Value.Width;
                loginPage.Height = DefaultUnlockSize.Value.Height;
            }
            // The lock animation plays only over real content that is neither null nor a Canvas.
            loginPage.ShowLockAnimation = realContent.Content != null && !(realContent.Content is Canvas);
            loginPage.LockAnimationComplete += ()=> {
                // The check skips the work if a newer page has replaced this one.
                if(lockContent.Content == loginPage) {
                    realContent.Content = null;
                    LockState = LockStates.Locked;
                }
            };
            loginPage.UnlockAnimationComplete += ()=> {
                if(lockContent.Content == loginPage) {
                    lockContent.Content = null;
                    LockState = LockStates.Unlocked;
                }
            };
            lockContent.Content = loginPage;
            LockState = LockStates.Locking;
        }

        private void ShowRealContent() {
            var realContent = FindRealContent();
            var content = CreateSecureContentAsync();
            if(content != null) {
                realContent.Content = content;
            } else {
                realContent.Content = null;
                // When the creator returns null, the whole host window is closed.
                Window.GetWindow(this).Close();
            }

        }

        private ContentPresenter FindRealContent() => ((ContentPresenter)Template.FindName("RealContent", this));

        private ContentPresenter FindLockContent() => ((ContentPresenter)Template.FindName("LockContent", this));

    }
}
