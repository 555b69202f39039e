using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.IO;
using PelteLix.Services;
using PelteLix.ViewModels;
using Microsoft.Win32;

namespace PelteLix;

/// <summary>
/// Main window. Code-behind intentionally kept tiny: it only delegates to the ViewModel and the
/// few places that genuinely need UI APIs (file dialog, password box, hide-to-tray).
/// Everything else lives in XAML/ViewModel.
/// </summary>
public partial class MainWindow : Window
{
    private readonly MainViewModel _vm;

    public MainWindow(MainViewModel vm)
    {
        _vm = vm;
        InitializeComponent();
        DataContext = vm;

        // Logo + window icon.
        using var stream = EmbeddedAssets.Open("peltelix.ico");
        // If the embedded icon is missing, the window icon and all three logos keep their XAML
        // defaults.
        if (stream is not null)
        {
            // OnLoad decodes the pixels immediately. This is required because the stream is
            // disposed when the constructor ends.
            var img = System.Windows.Media.Imaging.BitmapFrame.Create(stream, System.Windows.Media.Imaging.BitmapCreateOptions.None, System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
            Icon = img;
            LogoImage.Source = img;
            LoginLogo.Source = img;   // login screen letterhead
            LockLogo.Source = img;   // TOTP unlock / enrolment screen letterheads
        }

        // Wire up dialogs the VM can't do itself.
        vm.FilePicker = PickConfigFile;
        // Passing this window as owner keeps the message box in front of it.
        vm.ShowMessage = (title, msg) => MessageBox.Show(this, msg, title, MessageBoxButton.OK, MessageBoxImage.Information);

        Loaded += (_, _) =>
        {
            // Focus goes to the first field the user still has to fill.
            if (_vm.ShowLogin)
            {
                if (string.IsNullOrEmpty(_vm.Email)) EmailBox.Focus();
                else PwdBox.Focus();
            }
        };
    }

    // --- login ---
    private async void SignIn_Click(object sender, RoutedEventArgs e) => await DoSignIn();
    private async void Pwd_KeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Enter) await DoSignIn(); }
    private async Task DoSignIn()
    {
        // The password is read straight from the PasswordBox rather than bound. The box is cleared
        // only on success, so a failed attempt can be retried.
        var ok = await _vm.SignInAsync(_vm.Email, PwdBox.Password);
        if (ok) PwdBox.Clear();
    }
    private async void MfaSubmit_Click(object sender, RoutedEventArgs e) => await _vm.SubmitMfaAsync(_vm.MfaCode);
    private async void Mfa_KeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Enter) await _vm.SubmitMfaAsync(_vm.MfaCode); }

    private async void SignOut_Click(object sender, RoutedEventArgs e) => await _vm.SignOutAsync();

    // --- passkey unlock + TOTP enrolment ---
    private async void Unlock_Click(object sender, RoutedEventArgs e) => await DoVerify();
    private async void Unlock_KeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Enter) await DoVerify(); }
    private async Task DoVerify()
    {
        // A missing box yields an empty code instead of a null. The box is cleared only when
        // verification succeeds.
        var code = UnlockBox?.Text ?? "";
        if (await _vm.SubmitTotpCodeAsync(code)) UnlockBox.Clear();
    }
    private async void TotpSetup_Click(object sender, RoutedEventArgs e) => await DoEnroll();
    private async void TotpSetup_KeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Enter) await DoEnroll(); }
    private async Task DoEnroll()
    {
        var code = TotpSetupBox?.Text ?? "";
        if (await _vm.ConfirmTotpSetupAsync(code)) TotpSetupBox.Clear();
    }

    // --- local config management ---
    private string? PickConfigFile()
    {
        var dlg = new OpenFileDialog
        {
            Title = "Import PelteLix configuration",
            Filter = "WireGuard config (*.conf)|*.conf|All files (*.*)|*.*",
            CheckFileExists = true
        };
        // ShowDialog returns a nullable bool, and a cancelled or closed dialog gives null.
        return dlg.ShowDialog(this) == true ? dlg.FileName : null;
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Minimise to tray instead of quitting. The tray "Exit" item performs a real shutdown.
        e.Cancel = true;
        Hide();
    }
}
