/*
 * Runs the sign-in dialog: email and password sign-in or sign-up, password reset, and a
 * cancellable browser-based Google sign-in, all awaited through AuthSessionService, with
 * DialogResult set to true on success. While any request runs, SetBusy locks the controls and
 * shows a spinner, and SetStatus reports the outcome. Opacity and the black theme are read from
 * AppSettingsStore on load and written back after every change. Both changes post a short status
 * that the shared _statusTimer clears later. The window handle is needed before the taskbar button
 * can be removed, so that step, capture exclusion and the global hotkeys are set up in
 * OnSourceInitialized.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using ScreenAssist.Services;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Controls;
using System.Windows.Interop;

namespace ScreenAssist;

public partial class LoginWindow : Window
{
    /// <summary>
    /// Win32 extended-style index and flags; clearing the app-window flag and setting the
    /// tool-window flag keeps a top-level window off the taskbar and out of Alt+Tab.
    /// </summary>
    private const int GwlExStyle = -20;
    private const int WsExAppWindow = 0x00040000;
    private const int WsExToolWindow = 0x00000080;

    /// <summary>
    /// False means sign in and true means create account; ModeButton_Click flips it and
    /// PrimaryButton_Click reads it to pick the service call.
    /// </summary>
    private bool _isCreateAccount;
    private bool _isHardBlack;
    /// <summary>
    /// True while PasswordVisibleBox is shown in place of PasswordBox; the two boxes are kept in
    /// sync through this flag.
    /// </summary>
    private bool _isPasswordVisible;
    /// <summary>
    /// True from the start of a Google attempt until it ends or is cancelled; other actions check
    /// it first so they never run alongside a Google attempt.
    /// </summary>
    private bool _isWaitingForGoogle;
    /// <summary>
    /// Token source for the current Google attempt; CancelGoogleSignIn cancels it and sets it to
    /// null.
    /// </summary>
    private CancellationTokenSource? _googleCts;
    private readonly WindowDragHelper _dragHelper;
    private GlobalHotkeyManager? _hotkeys;
    /// <summary>
    /// Shared by ToggleBlackBackground and AdjustOpacity: each stops the previous timer before
    /// starting its own, so an older timer cannot clear a newer status.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? _statusTimer;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

    /// <summary>
    /// Rewrites the window's extended style so it has no taskbar button; does nothing until a
    /// native handle exists.
    /// </summary>
    private void RemoveTaskbarButton()
    {
        var hwnd = new WindowInteropHelper(this).Handle;
        if (hwnd == IntPtr.Zero) return;
        int exStyle = GetWindowLong(hwnd, GwlExStyle);
        // Only the two flags change; every other extended-style bit is read back and kept.
        exStyle &= ~WsExAppWindow;
        exStyle |= WsExToolWindow;
        SetWindowLong(hwnd, GwlExStyle, exStyle);
    }

    public LoginWindow()
    {
        InitializeComponent();
        _dragHelper = new WindowDragHelper(this);
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // Called here because OnSourceInitialized is the first point at which the native handle
        // exists; calling it from the constructor would find a zero handle and return.
        RemoveTaskbarButton();

        var s = AppSettingsStore.Load();
        if (s.HideFromCapture)
            CapturePrivacy.SetExcluded(this, true);

        // Register global hotkeys
        try
        {
            // The hotkeys repeat the in-window shortcuts. If registration throws, it is only
            // traced, and the in-window key handling in Window_PreviewKeyDown still works.
            _hotkeys = new GlobalHotkeyManager(this);
            _hotkeys.Register(Key.Q, GlobalHotkeyModifiers.Alt, () => Close());
            _hotkeys.Register(Key.B, GlobalHotkeyModifiers.Control, () => ToggleBlackBackground());
            _hotkeys.Register(Key.Up, GlobalHotkeyModifiers.Alt, () => AdjustOpacity(0.08));
            _hotkeys.Register(Key.Down, GlobalHotkeyModifiers.Alt, () => AdjustOpacity(-0.08));
            _hotkeys.Register(Key.OemPlus, GlobalHotkeyModifiers.Alt, () => AdjustOpacity(0.08));
            _hotkeys.Register(Key.OemMinus, GlobalHotkeyModifiers.Alt, () => AdjustOpacity(-0.08));
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[LoginWindow] Failed to register hotkeys: {ex.Message}");
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        // Null-conditional because registration may have failed before the manager was assigned.
        _hotkeys?.Dispose();
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // Restore persisted transparency.
        var s = AppSettingsStore.Load();
        // Same range AdjustOpacity clamps to; a stored value outside 0.15–1.0 is ignored, leaving
        // full opacity and the XAML badge text of 100%.
        if (s.WindowOpacity >= 0.15 && s.WindowOpacity <= 1.0)
        {
            Opacity = s.WindowOpacity;
            OpacityBadge.Text = $"{(int)(Opacity * 100)}%";
        }

        if (s.HardBlackTheme)
        {
            _isHardBlack = true;
            // A fresh, unfrozen brush, so ToggleBlackBackground can later animate it rather than
            // replace it.
            WindowFrame.Background = new SolidColorBrush(Color.FromRgb(0x00, 0x00, 0x00));
        }
        // Applies the stored flag in both directions; OnSourceInitialized only ever turns
        // exclusion on.
        CapturePrivacy.SetExcluded(this, s.HideFromCapture);

        // Entrance animation.
        WindowFrame.Opacity = 0;
        // The frame fades from 0 to 1 and slides up from 10 px below to its place over 260 ms,
        // easing out.
        var easing = new CubicEase { EasingMode = EasingMode.EaseOut };
        var fade = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(260)) { EasingFunction = easing };
        var slide = new DoubleAnimation(10, 0, TimeSpan.FromMilliseconds(260)) { EasingFunction = easing };
        WindowFrame.BeginAnimation(OpacityProperty, fade);
        EntranceTransform.BeginAnimation(TranslateTransform.YProperty, slide);
    }

    /// <summary>
    /// The password border counts as focused when either password box has focus, so hovering never
    /// replaces the blue focus brush.
    /// </summary>
    private bool IsInputBorderFocused(Border border)
    {
        if (border == EmailBorder)
            return EmailBox.IsFocused;
        if (border == PasswordBorder)
            return PasswordBox.IsFocused || PasswordVisibleBox.IsFocused;
        return false;
    }

    /// <summary>
    /// Hover only brightens the border when it is not focused; MouseLeave returns it to the default
    /// brush under the same condition.
    /// </summary>
    private void InputBorder_MouseEnter(object sender, MouseEventArgs e)
    {
        if (sender is Border border && !IsInputBorderFocused(border))
            border.BorderBrush = new SolidColorBrush(Color.FromArgb(0x45, 0xFF, 0xFF, 0xFF)); // hover
    }

    private void InputBorder_MouseLeave(object sender, MouseEventArgs e)
    {
        if (sender is Border border && !IsInputBorderFocused(border))
            border.BorderBrush = new SolidColorBrush(Color.FromArgb(0x30, 0xFF, 0xFF, 0xFF)); // default
    }

    private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        => _dragHelper.OnMouseDown(e);

    private void InputBox_GotFocus(object sender, RoutedEventArgs e)
    {
        var brush = new SolidColorBrush(Color.FromRgb(0x00, 0x7A, 0xFF));
        if (sender == EmailBox)
            EmailBorder.BorderBrush = brush;
        else if (sender == PasswordBox || sender == PasswordVisibleBox)
            PasswordBorder.BorderBrush = brush;
    }

    /// <summary>
    /// Always resets to the default brush, even if the pointer is still over the border.
    /// </summary>
    private void InputBox_LostFocus(object sender, RoutedEventArgs e)
    {
        var brush = new SolidColorBrush(Color.FromArgb(0x30, 0xFF, 0xFF, 0xFF));
        if (sender == EmailBox)
            EmailBorder.BorderBrush = brush;
        else if (sender == PasswordBox || sender == PasswordVisibleBox)
            PasswordBorder.BorderBrush = brush;
    }

    /// <summary>
    /// Swaps between the masked PasswordBox and the plain PasswordVisibleBox in the same grid cell,
    /// copying the text across each way so neither box loses edits.
    /// </summary>
    private void TogglePasswordButton_Click(object sender, RoutedEventArgs e)
    {
        _isPasswordVisible = !_isPasswordVisible;
        if (_isPasswordVisible)
        {
            PasswordVisibleBox.Text = PasswordBox.Password;
            PasswordBox.Visibility = Visibility.Collapsed;
            PasswordVisibleBox.Visibility = Visibility.Visible;
            // Puts the caret at the end of the copied text before focusing, so typing continues
            // where it left off.
            PasswordVisibleBox.CaretIndex = PasswordVisibleBox.Text.Length;
            PasswordVisibleBox.Focus();
        }
        else
        {
            PasswordBox.Password = PasswordVisibleBox.Text;
            PasswordVisibleBox.Visibility = Visibility.Collapsed;
            PasswordBox.Visibility = Visibility.Visible;
            PasswordBox.Focus();
        }

        // The label lives inside the button's template, so it is looked up with FindName; if the
        // template has not been applied the lookup yields nothing and only the tooltip changes.
        if (TogglePasswordButton.Template.FindName("togTxt", TogglePasswordButton) is TextBlock togTxt)
        {
            togTxt.Text = _isPasswordVisible ? "Hide" : "Show";
        }
        TogglePasswordButton.ToolTip = _isPasswordVisible ? "Hide password" : "Show password";
    }

    /// <summary>
    /// Keeps PasswordBox.Password current while the plain box is shown, because PrimaryButton_Click
    /// reads only PasswordBox.
    /// </summary>
    private void PasswordVisibleBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_isPasswordVisible)
        {
            PasswordBox.Password = PasswordVisibleBox.Text;
        }
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // With Alt held, WPF reports Key.System and puts the real key in SystemKey; for Alt+Up,
        // e.Key is System and effectiveKey becomes Up.
        var effectiveKey = e.Key == Key.System ? e.SystemKey : e.Key;
        bool alt = (Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt;
        bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;

        // Escape cancels in-progress Google Sign-In.
        if (effectiveKey == Key.Escape && _isWaitingForGoogle)
        {
            // Escape is checked first and only while a Google attempt is pending; otherwise it
            // falls through unhandled.
            CancelGoogleSignIn("Google sign-in was cancelled.");
            e.Handled = true;
            return;
        }

        // Alt+Q, Ctrl+Q and Alt+F4 all close only this window; the ✕ button instead shuts down the
        // whole application.
        if (((alt || ctrl) && effectiveKey == Key.Q) || (alt && effectiveKey == Key.F4))
        {
            Close();
            e.Handled = true;
            return;
        }

        if (ctrl)
        {
            // Ctrl + B or Ctrl + T toggles Black Theme
            if (effectiveKey == Key.B || effectiveKey == Key.T)
            {
                ToggleBlackBackground();
                e.Handled = true;
                return;
            }
        }

        bool isCtrlOrAlt = ctrl || alt;

        // Ctrl or Alt together with Up, plus, numpad plus or ] raises opacity by 0.08, and the
        // matching down keys lower it. Because this is a Preview handler, the text boxes never
        // receive these keys.
        if (isCtrlOrAlt)
        {
            // Increase opacity
            bool increase = effectiveKey == Key.Up ||
                            effectiveKey == Key.OemPlus ||
                            effectiveKey == Key.Add ||
                            effectiveKey == Key.OemCloseBrackets;
            if (increase)
            {
                AdjustOpacity(0.08);
                e.Handled = true;
                return;
            }

            // Decrease opacity
            bool decrease = effectiveKey == Key.Down ||
                            effectiveKey == Key.OemMinus ||
                            effectiveKey == Key.Subtract ||
                            effectiveKey == Key.OemOpenBrackets;
            if (decrease)
            {
                AdjustOpacity(-0.08);
                e.Handled = true;
                return;
            }
        }
    }

    private void Window_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            // Each wheel event moves opacity 0.05 whatever the size of Delta; only its sign is
            // used.
            AdjustOpacity(e.Delta > 0 ? 0.05 : -0.05);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Flips between the translucent tint the XAML starts with and opaque black, then shows a
    /// status and saves both theme and opacity.
    /// </summary>
    private void ToggleBlackBackground()
    {
        _isHardBlack = !_isHardBlack;

        var transparentTint = Color.FromArgb(0x70, 0x10, 0x10, 0x14);
        var prettyBlack = Color.FromRgb(0x00, 0x00, 0x00);
        var targetColor = _isHardBlack ? prettyBlack : transparentTint;

        // A frozen brush cannot be animated, so in that case the background is replaced without a
        // transition.
        if (WindowFrame.Background is SolidColorBrush brush && !brush.IsFrozen)
        {
            var anim = new ColorAnimation(targetColor, TimeSpan.FromMilliseconds(180))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut }
            };
            brush.BeginAnimation(SolidColorBrush.ColorProperty, anim);
        }
        else
        {
            WindowFrame.Background = new SolidColorBrush(targetColor);
        }

        if (_isHardBlack)
        {
            // Black forces full opacity. Going back to translucent leaves opacity at 1.0 until the
            // user changes it.
            Opacity = 1.0;
            OpacityBadge.Text = "100%";
            SetStatus("Hard black theme (Ctrl+B)", false);
        }
        else
        {
            SetStatus("Transparent acrylic theme (Ctrl+B)", false);
        }

        _statusTimer?.Stop();
        _statusTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(2.5)
        };
        _statusTimer.Tick += (_, _) =>
        {
            _statusTimer.Stop();
            // Clears only a theme message, so a status set by another action during the 2.5 s is
            // kept.
            if (StatusText.Text.Contains("theme") || StatusText.Text.Contains("acrylic"))
                StatusText.Text = "";
        };
        _statusTimer.Start();

        // The stored settings are copied whole with a with expression, so every other setting,
        // including any added later, survives; only opacity and theme change, here and in
        // AdjustOpacity.
        AppSettingsStore.Save(AppSettingsStore.Load() with { WindowOpacity = Opacity, HardBlackTheme = _isHardBlack });
    }

    /// <summary>
    /// Rounds before clamping so repeated steps stay on two decimals: 0.95 + 0.08 rounds to 1.03
    /// and clamps to 1.0, and 0.18 − 0.08 gives 0.10, which clamps to 0.15.
    /// </summary>
    public void AdjustOpacity(double delta)
    {
        var next = Math.Clamp(Math.Round(Opacity + delta, 2), 0.15, 1.0);
        Opacity = next;
        // The badge truncates to a whole percent; 0.5 shows 50%.
        OpacityBadge.Text = $"{(int)(next * 100)}%";
        SetStatus($"Window opacity: {(int)(next * 100)}% (Alt+↑/↓ to change)", false);

        _statusTimer?.Stop();
        _statusTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(2.5)
        };
        _statusTimer.Tick += (_, _) =>
        {
            _statusTimer.Stop();
            // Clears only an opacity message, so an error or theme status shown since then
            // survives the tick.
            if (StatusText.Text.StartsWith("Window opacity:"))
                StatusText.Text = "";
        };
        _statusTimer.Start();

        AppSettingsStore.Save(AppSettingsStore.Load() with { WindowOpacity = next, HardBlackTheme = _isHardBlack });
    }

    /// <summary>
    /// Shuts down the whole application rather than returning a result from the dialog.
    /// </summary>
    private void CloseApp_Click(object sender, RoutedEventArgs e)
    {
        Application.Current.Shutdown();
    }

    private void ModeButton_Click(object sender, RoutedEventArgs e)
    {
        if (_isWaitingForGoogle)
        {
            CancelGoogleSignIn();
        }

        _isCreateAccount = !_isCreateAccount;
        PrimaryButton.Content = _isCreateAccount ? "Create account" : "Sign in";
        ModeButton.Content = _isCreateAccount
            ? "Already have an account? Sign in"
            : "Don't have an account? Sign up";
        Subtitle.Text = _isCreateAccount
            ? "Create your Torvezo AI account"
            : "Sign in to your workspace";
        // Password reset is offered only in sign-in mode.
        ForgotPasswordButton.Visibility = _isCreateAccount ? Visibility.Collapsed : Visibility.Visible;
        // The empty message clears any previous status; an empty string only picks the success
        // colour.
        SetStatus("");
    }

    private async void GoogleButton_Click(object sender, RoutedEventArgs e)
    {
        // A new click first cancels any attempt still pending, so only one token source is live.
        if (_isWaitingForGoogle)
        {
            CancelGoogleSignIn();
        }

        _isWaitingForGoogle = true;
        CancelGoogleButton.Visibility = Visibility.Visible;
        // The Google flag keeps the inputs and the Google button enabled while other buttons are
        // locked.
        SetBusy(true, "Opening browser for Google sign-in…", true);

        var cts = new CancellationTokenSource();
        _googleCts = cts;

        try
        {
            await AuthSessionService.SignInWithGoogleAsync(cts.Token);
            // Setting DialogResult closes the dialog and returns true to the ShowDialog caller.
            DialogResult = true;
        }
        catch (Exception) when (_googleCts != cts)
        {
            // A newer action cancelled this attempt and owns the status and controls now.
        }
        catch (OperationCanceledException)
        {
            SetStatus("Google sign-in was cancelled.");
        }
        catch (Exception ex)
        {
            // Errors whose message mentions cancellation are shown as a neutral status rather than
            // as an error.
            if (ex.Message.Contains("cancelled", StringComparison.OrdinalIgnoreCase))
            {
                SetStatus("Google sign-in was cancelled.");
            }
            else
            {
                SetStatus(ex.Message, isError: true);
            }
        }
        finally
        {
            // Runs on every outcome of the current attempt, resetting the same state
            // CancelGoogleSignIn resets; a superseded attempt leaves it to the newer action.
            if (_googleCts == cts)
            {
                _googleCts = null;
                _isWaitingForGoogle = false;
                CancelGoogleButton.Visibility = Visibility.Collapsed;
                SetBusy(false);
            }
        }
    }

    /// <summary>
    /// Public and callable at any time. Without a pending attempt it only resets the UI; a message,
    /// if given, is shown after the reset.
    /// </summary>
    public void CancelGoogleSignIn(string? message = null)
    {
        if (_googleCts != null && !_googleCts.IsCancellationRequested)
        {
            // Any exception from Cancel is ignored so the UI reset below always runs.
            try 
            {
                _googleCts.Cancel();
            }
            catch {}
        }
        _googleCts = null;
        _isWaitingForGoogle = false;
        CancelGoogleButton.Visibility = Visibility.Collapsed;
        SetBusy(false);
        if (!string.IsNullOrEmpty(message))
        {
            SetStatus(message);
        }
    }

    private void CancelGoogleButton_Click(object sender, RoutedEventArgs e)
    {
        CancelGoogleSignIn("Google sign-in was cancelled.");
    }

    private async void ForgotPasswordButton_Click(object sender, RoutedEventArgs e)
    {
        if (_isWaitingForGoogle)
        {
            CancelGoogleSignIn();
        }

        // The trimmed address is validated and sent; an empty or whitespace-only address stops
        // here and moves focus to the email box.
        var email = EmailBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(email))
        {
            SetStatus("Please enter your email above, then click 'Forgot password?'.", isError: true);
            EmailBox.Focus();
            return;
        }

        SetBusy(true, "Sending password reset email...");

        try
        {
            await AuthSessionService.SendPasswordResetEmailAsync(email);
            // Success is shown in the success colour; the finally block's SetBusy(false) passes no
            // message, so this text stays.
            SetStatus($"Reset link sent to {email}. Please check your inbox.");
        }
        catch (Exception ex)
        {
            SetStatus(ex.Message, isError: true);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async void PrimaryButton_Click(object sender, RoutedEventArgs e)
    {
        if (_isWaitingForGoogle)
        {
            CancelGoogleSignIn();
        }

        var email = EmailBox.Text.Trim();
        // The password is not trimmed, unlike the email; it is rejected only if empty or all
        // whitespace.
        var password = PasswordBox.Password;

        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(password))
        {
            SetStatus("Please enter both your email and password.", isError: true);
            return;
        }

        SetBusy(true, _isCreateAccount ? "Creating account..." : "Signing in...");

        try
        {
            if (_isCreateAccount)
            {
                await AuthSessionService.CreateAccountAsync(email, password);
            }
            else
            {
                await AuthSessionService.SignInAsync(email, password);
            }

            // Either call succeeding closes the dialog with a true result; a failure leaves the
            // window open with its message.
            DialogResult = true;
        }
        catch (Exception ex) when (ex is TaskCanceledException or OperationCanceledException)
        {
            // Cancellation here comes from the service call rather than from the user, so it is
            // reported as an unreachable server.
            SetStatus("Could not reach the server — it may still be starting up. Please try again.", isError: true);
        }
        catch (Exception ex)
        {
            SetStatus(ex.Message, isError: true);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Red for errors, green otherwise; a new brush is made on every call.
    /// </summary>
    private void SetStatus(string message, bool isError = false)
    {
        StatusText.Text = message;
        StatusText.Foreground = isError 
            ? new SolidColorBrush(Color.FromRgb(0xFF, 0x6B, 0x6B)) 
            : new SolidColorBrush(Color.FromRgb(0x34, 0xC7, 0x59));
    }

    /// <summary>
    /// Locks or unlocks the controls, shows or hides the spinner, and optionally sets a status.
    /// Passing no message leaves the current status, so a result set in a catch block survives the
    /// later SetBusy(false).
    /// </summary>
    private void SetBusy(bool isBusy, string? message = null, bool isGoogle = false)
    {
        PrimaryButton.IsEnabled = !isBusy;
        ModeButton.IsEnabled = !isBusy;
        // The Google button stays enabled during a Google attempt so it can be clicked again to
        // restart.
        GoogleButton.IsEnabled = !isBusy || isGoogle;
        ForgotPasswordButton.IsEnabled = !isBusy;
        
        if (isGoogle)
        {
            EmailBox.IsEnabled = true;
            PasswordBox.IsEnabled = true;
            EmailBorder.Opacity = 1.0;
            PasswordBorder.Opacity = 1.0;
            CancelGoogleButton.IsEnabled = true;
        }
        else
        {
            EmailBox.IsEnabled = !isBusy;
            PasswordBox.IsEnabled = !isBusy;
            PasswordVisibleBox.IsEnabled = !isBusy;
            EmailBorder.Opacity = isBusy ? 0.6 : 1.0;
            PasswordBorder.Opacity = isBusy ? 0.6 : 1.0;
        }

        if (isBusy)
        {
            BusySpinner.Visibility = Visibility.Visible;
            // One turn every 0.9 s, repeated until SetBusy(false) removes the animation.
            var rotate = new DoubleAnimation(0, 360, TimeSpan.FromSeconds(0.9))
            {
                RepeatBehavior = RepeatBehavior.Forever
            };
            SpinnerRotate.BeginAnimation(RotateTransform.AngleProperty, rotate);
        }
        else
        {
            // Passing null removes the animation from the angle property, which stops the
            // spinning.
            SpinnerRotate.BeginAnimation(RotateTransform.AngleProperty, null);
            BusySpinner.Visibility = Visibility.Collapsed;
        }

        if (message != null)
            SetStatus(message);
    }
}
