/*
 * Hands the email and password to AuthManager.Authenticate, which writes progress into the status
 * line and calls back with a reason on failure; the button stays disabled from submit until such a
 * failure.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using QuabeVio.MissionControl.Logic;
using Newtonsoft.Json;

namespace QuabeVio.MissionControl.Pages;

public partial class SignInPage : UserControl
{
    /// <summary>
    /// Static, so shared by every instance: a sign-in page shown after sign-out skips the saved
    /// login.
    /// </summary>
    private static bool _triedSavedLogin;

    public SignInPage()
    {
        InitializeComponent();
    }

    // The first sign-in screen of a run signs in by itself with the pair AuthManager saved after the last good login.
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (_triedSavedLogin) return;
        _triedSavedLogin = true;
        // A missing file or malformed JSON leaves the form empty for manual entry.
        try
        {
            var saved = JsonConvert.DeserializeObject<string[]>(File.ReadAllText(AuthManager.SavedCredentialsPath));
            // Anything but exactly two strings, JSON null included, is ignored.
            if (saved is not { Length: 2 }) return;
            email.Text = saved[0];
            password.Password = saved[1];
            SignIn();
        }
        catch (IOException) { }
        catch (JsonException) { }
    }

    private void OnSignIn(object sender, RoutedEventArgs e) => SignIn();

    private void SignIn()
    {
        signIn.IsEnabled = false;
        AuthManager.Authenticate(email.Text, password.Password, text => status.Text = text, reason =>
        {
            AuthManager.SignOut();
            status.Text = reason == "no_permissions" ? "This account has no Mission Control permissions." : reason;
            signIn.IsEnabled = true;
        });
    }
}
