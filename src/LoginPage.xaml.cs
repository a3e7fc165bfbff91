/*
 * Code-behind for the unlock page. Enter sends the typed password to UiModel.LoginAsync; on
 * failure the page re-enables, selects the text, plays a shake-style storyboard and refocuses. The
 * success animation is started by the app lock's UnlockStarted event, not by the login result. The
 * entrance and success storyboards raise LockAnimationComplete and UnlockAnimationComplete when
 * they finish. Loaded subscribes to the app lock and the parent window, and Unloaded removes both
 * subscriptions. Two nested helpers, created in the constructor, keep the Caps Lock and
 * input-language indicators current while the page is loaded.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace TalroNix.OnePassword
{
  internal partial class LoginPage
  {
    /// <summary>
    /// Kept from Loaded so Unloaded unsubscribes from the same window instance.
    /// </summary>
    private Window ParentWindow;
    private readonly LoginDataContext UiModel = new LoginDataContext();

    public bool ShowLockAnimation { get; set; }

    public event System.Action LockAnimationComplete;
    public event System.Action UnlockAnimationComplete;

    public LoginPage()
    {
      InitializeComponent();

      {
        var storyboard = (Storyboard)Resources["EntranceLockSlideAnimation"];
        storyboard.SpeedRatio = 1;
        // Attached once here, so each later Begin of this storyboard raises the event when it
        // completes.
        storyboard.Completed += (_, __) => LockAnimationComplete?.Invoke();
      }

      {
        var storyboard = (Storyboard)Resources["SuccessfulLoginAnimation"];
        storyboard.SpeedRatio = 1;
        storyboard.Completed += (_, __) => UnlockAnimationComplete?.Invoke();
      }

      // Not stored in fields; the page's Loaded and Unloaded handlers hold references to them.
      new CapsTracking(this);
      new InputLanguageTracking(this);
    }

    private async void PasswordBox_KeyDown(object sender, KeyEventArgs e)
    {
      switch (e.Key)
      {
        case Key.Return:
          e.Handled = true;
          // IsEnabled is false while a login attempt runs, so pressing Enter again during the
          // attempt does nothing.
          if (IsEnabled)
          {
            await UnlockAsync();
          }
          break;
        case Key.Escape:
          // Escape resets the model but is not marked handled.
          UiModel.Reset();
          break;
      }
    }

    private async System.Threading.Tasks.Task UnlockAsync()
    {
      try
      {
        IsEnabled = false;
        UiModel.Password = PasswordBox.Password;

        // On success the page stays disabled; nothing in this method re-enables it.
        if (!await UiModel.LoginAsync())
        {
          IsEnabled = true;
          PasswordBox.SelectAll();
          ((Storyboard)Resources["FailedLoginAnimation"]).Begin();
          FocusPassword();
        }
      }
      catch (System.Exception ex)
      {
        The.Console.Error(ex.ToString());
        // Logged, and input re-enabled so another attempt can be made.
        IsEnabled = true;
      }
    }

    private void Page_Loaded(object sender, RoutedEventArgs e)
    {
      The.AppLock.UnlockStarted += AppLock_UnlockStarted;

      ParentWindow = Window.GetWindow(this);
      if (ParentWindow != null)
      {
        ParentWindow.Activated += Window_Activated;
      }

      if (ShowLockAnimation)
      {
        ((Storyboard)Resources["LockIconEntranceColorAnimation"]).Begin();
        ((Storyboard)Resources["EntranceLockSlideAnimation"]).Begin();
      }
      else
      {
        // Without the animation, the completion event is raised at once so listeners do not wait
        // for a storyboard that never starts.
        LockAnimationComplete?.Invoke();
      }

      FocusPassword();
    }

    private void Page_Unloaded(object sender, RoutedEventArgs e)
    {
      if (ParentWindow != null)
      {
        ParentWindow.Activated -= Window_Activated;
        ParentWindow = null;
      }

      The.AppLock.UnlockStarted -= AppLock_UnlockStarted;
    }

    private void Window_Activated(object sender, System.EventArgs e)
    {
      FocusPassword();
    }

    private void AppLock_UnlockStarted()
    {
      var storyboard = (Storyboard) Resources["SuccessfulLoginAnimation"];
      storyboard.Begin();
    }

    private void UserControl_GotFocus(object sender, RoutedEventArgs e)
    {
      FocusPassword();
    }

    private void FocusPassword()
    {
      // Focuses only when the window is active. The call is queued at Background priority so it
      // runs after pending layout and input work.
      if (Window.GetWindow(this)?.IsActive == true)
      {
        Dispatcher.BeginInvoke(new System.Action(() => PasswordBox.Focus()), DispatcherPriority.Background);
      }
    }

    private sealed class CapsTracking
    {
      private readonly LoginPage LoginPage;
      private Window Window;

      public CapsTracking(LoginPage loginPage)
      {
        LoginPage = loginPage ?? throw new System.ArgumentNullException(nameof(loginPage));
        LoginPage.Loaded += (_, __) => Start();
        LoginPage.Unloaded += (_, __) => Stop();

        // Sets the indicator before the page is loaded, so it is correct from the first display.
        Update();
      }

      private void Start()
      {
        Window = Window.GetWindow(LoginPage);
        Window.Activated += Window_Activated;
        Window.PreviewKeyUp += Window_PreviewKeyUp;

        Update();
      }

      private void Stop()
      {
        Window.Activated -= Window_Activated;
        Window.PreviewKeyUp -= Window_PreviewKeyUp;
      }

      private void Update()
      {
        // KeyStates.None means Caps Lock is neither held nor toggled on. It is rechecked on
        // activation and on every key up because the state can change while another window has
        // focus.
        LoginPage.CapsLockIndicator.Visibility = Keyboard.GetKeyStates(Key.Capital)
                                                          == KeyStates.None
          ? Visibility.Hidden
          : Visibility.Visible;
      }

      private void Window_Activated(object sender, System.EventArgs e)
      {
        Update();
      }

      private void Window_PreviewKeyUp(object sender, KeyEventArgs e)
      {
        Update();
      }
    }

    private sealed class InputLanguageTracking
    {
      private readonly LoginPage LoginPage;

      public InputLanguageTracking(LoginPage loginPage)
      {
        LoginPage = loginPage ?? throw new System.ArgumentNullException(nameof(loginPage));
        LoginPage.Loaded += (_, __) => Start();
        LoginPage.Unloaded += (_, __) => Stop();

        Update();
      }

      /// <summary>
      /// True when at least two input languages are installed.
      /// </summary>
      private bool IsMultipleLanguagesAvailable => InputLanguageManager.Current.AvailableInputLanguages.OfType<object>().Skip(1).Any();

      private void Start()
      {
        if (IsMultipleLanguagesAvailable)
        {
          InputLanguageManager.Current.InputLanguageChanged += Current_InputLanguageChanged;

          Update();
        }
        else
        {
          // With a single language the indicator is collapsed and no change handler is added.
          LoginPage.LangIndicatorTextBox.Visibility = Visibility.Collapsed;
        }
      }

      private void Stop() => InputLanguageManager.Current.InputLanguageChanged -= Current_InputLanguageChanged;

      /// <summary>
      /// Shows the three-letter ISO name in upper case, for example "ENG" for English.
      /// </summary>
      private void Update() => LoginPage.LangIndicatorTextBox.Text = InputLanguageManager.Current.CurrentInputLanguage.ThreeLetterISOLanguageName.ToUpper();

      private void Current_InputLanguageChanged(object sender, InputLanguageEventArgs e)
      {
        Update();
      }
    }
  }
}
