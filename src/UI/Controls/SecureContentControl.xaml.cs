/*
 * Swaps this control's content between app-supplied secure content and a login page, following the
 * app lock. On load it either builds the real content or shows the lock. Until unloaded it then
 * reacts to the lock's Locked and UnlockStarted events. LockState tracks each transition so that
 * repeated lock events are ignored while the login page is shown or animating. Real content goes
 * into the RealContent presenter wrapped in a Frame, and the login page goes into LockContent;
 * both presenters come from the control template, so these calls need the template applied.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

using TalroNix.OnePassword.UI.Controls;

namespace TalroNix.OnePassword.UI.Controls
{
  public partial class SecureContentControl : UserControl {
    enum LockStates { None, Locked, Unlocking, Unlocked, Locking }
    public Size? DefaultUnlockSize { get; set; }

    // Fields
    Boolean IsInitializedInternal;
    /// <summary>
    /// Moves to Locking when the login page is placed and to Locked when its lock animation ends.
    /// Around unlocking it moves to Unlocking and then Unlocked.
    /// </summary>
    LockStates LockState = LockStates.None;
    Func<FrameworkElement> CreateSecureContentAsync;

    public SecureContentControl() {
      InitializeComponent();
    }

    public Object GetSecuredContent() {
      var content = FindRealContent();
      var frame = content?.Content as Frame;
      return frame?.Content;
    }

    public void SetSecuredContentCreator(Func<FrameworkElement> createSecureContent) {
      CreateSecureContentAsync = createSecureContent;

      // Before the control loads, the creator is only stored, and UserControl_Loaded builds the
      // content later.
      if (IsLoaded && !The.AppLock.IsLocked) {
        ShowRealContent();
      }
    }

    void UserControl_Loaded(Object sender, RoutedEventArgs e) {
      if (DesignerProperties.GetIsInDesignMode(this)) {
        return;
      }

      // Only the first load builds content. The event subscriptions below are redone on every load
      // because Unloaded removes them.
      if (!IsInitializedInternal) {
        IsInitializedInternal = true;

        if (The.AppLock.IsLocked) {
          AppLock_Locked();
        }
        else {
          ShowRealContent();
        }
      }

      The.AppLock.Locked += AppLock_Locked;
      The.AppLock.UnlockStarted += AppLock_UnlockStarted;
    }

    void UserControl_Unloaded(Object sender, RoutedEventArgs e) {
      The.AppLock.UnlockStarted -= AppLock_UnlockStarted;
      The.AppLock.Locked -= AppLock_Locked;
    }

    void AppLock_UnlockStarted() {
      ShowRealContent();
      LockState = LockStates.Unlocking;
    }

    void AppLock_Locked() {
      // With no lock in place, the secure content is shown directly and the state is marked
      // Unlocked.
      if (!The.AppLock.Exists()) {
        ShowRealContent();
        LockState = LockStates.Unlocked;
        return;
      }

      if (LockState == LockStates.Locked || LockState == LockStates.Locking) {
        return;
      }

      var realContent = FindRealContent();

      var lockContent = FindLockContent();

      var loginPage = new LoginPage();

      if (DefaultUnlockSize.HasValue) {
        loginPage.Width  = DefaultUnlockSize.Value.Width;
        loginPage.Height = DefaultUnlockSize.Value.Height;
      }

      // The animation is skipped when nothing is shown or when the frame holds a Canvas.
      loginPage.ShowLockAnimation         = realContent.Content != null && !((realContent.Content as Frame)?.Content is Canvas);
      loginPage.LockAnimationComplete    += () => {
        // Checking that this page is still current stops an older login page's animation from
        // clearing content placed by a newer one.
        if (lockContent.Content == loginPage) {
          realContent.Content = null;
          LockState = LockStates.Locked;
        }
      };

      loginPage.UnlockAnimationComplete += () => {
        if (lockContent.Content == loginPage) {
          lockContent.Content = null;
          LockState = LockStates.Unlocked;
        }
      };

      lockContent.Content   = loginPage;
      LockState             = LockStates.Locking;
    }

    void ShowRealContent() {
      // Ensure we get the right state when loading the page.
      if (!The.AppLock.IsLocked) {
        The.ItemManager.Refresh();
      }

      var realContent = FindRealContent();
      // The creator must already be set. A null result closes the window that holds this control.
      var content = CreateSecureContentAsync();

      if (content is null) {
        realContent.Content = null;
        Window.GetWindow(this).Close();
      }
      else realContent.Content = new Frame { Content = content };
    }

    ContentPresenter FindRealContent() {
      return (ContentPresenter) Template.FindName("RealContent", this);
    }

    ContentPresenter FindLockContent() {
      return (ContentPresenter) Template.FindName("LockContent", this);
    }
  }
}
