/*
 * Drives a sign-in page with two paths: a one-time code sent by email, or an email and password.
 * On the code path, OnSend asks AppState.Auth to send a code, stores the normalized address in
 * sentTo and swaps the email step for the code step. OnResend and OnVerify then reuse sentTo, so
 * they depend on an earlier successful send. A one-second timer counts down to gate the resend
 * button. Both paths call MainWindow.Current.Route after success, and failures become message keys
 * shown through ShowError.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media.Imaging;

namespace TeltaLix.Talleres.Views;

public sealed partial class SignInPage : Page
{
    static string T(string key, params (string name, object value)[] args) => AppState.T(key, args);
    const int ResendSeconds = 60;

    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Seconds left before a resend is allowed; the timer tick decrements it and each successful
    /// send resets it to ResendSeconds.
    /// </summary>
    private int remaining;
    /// <summary>
    /// True while the password step is shown instead of the email step; only OnSwitchMode flips it.
    /// </summary>
    private bool withPassword;
    /// <summary>
    /// Resend and verify use this address rather than the current text box, so editing Email after
    /// a send has no effect until the next send.
    /// </summary>
    private string sentTo = "";

    public SignInPage()
    {
        InitializeComponent();
        Logo.Source = new BitmapImage(new(Path.Combine(AppContext.BaseDirectory, "Assets", "AppIcon.png")));
        SwitchMode.Content = T("workshop.password.withPassword");
        BuildLegal();
        // The timer stops itself once the count reaches zero, which is 60 ticks after a send.
        timer.Tick += (_, _) => { remaining--; UpdateResend(); if (remaining <= 0) timer.Stop(); };
        if (AppState.Demo) Email.Text = "reception@sample-shop.example";
        SendButton.IsEnabled = IsEmail(Email.Text);
    }

    /// <summary>
    /// Languages not listed here fall back to the English pair.
    /// </summary>
    private static readonly Dictionary<string, (string terms, string privacy)> LegalLinks = new()
    {
        ["es"] = ("https://teltalix.example/talleres/terminos", "https://teltalix.example/talleres/privacidad"),
        ["en"] = ("https://teltalix.example/en/workshops/terms", "https://teltalix.example/en/workshops/privacy"),
        ["pt"] = ("https://teltalix.example/pt/oficinas/termos", "https://teltalix.example/pt/oficinas/privacidade"),
        ["de"] = ("https://teltalix.example/de/werkstaetten/nutzungsbedingungen", "https://teltalix.example/de/werkstaetten/datenschutz"),
    };

    private void BuildLegal()
    {
        var (terms, privacy) = LegalLinks.TryGetValue(AppState.S.Language, out var t)
            ? t : LegalLinks["en"];
        // The capturing group keeps each placeholder as its own part, so "Read {{terms}} and
        // {{privacy}}." splits into "Read ", "{{terms}}", " and ", "{{privacy}}", "."; newlines
        // are flattened to spaces first.
        foreach (var part in Regex.Split(T("native.auth.disclaimer").Replace("\n", " "), "(\\{\\{terms\\}\\}|\\{\\{privacy\\}\\})"))
        {
            if (part == "{{terms}}" || part == "{{privacy}}")
            {
                var link = new Hyperlink { NavigateUri = new Uri(part == "{{terms}}" ? terms : privacy) };
                link.Inlines.Add(new Run { Text = T(part == "{{terms}}" ? "auth.termsOfUse" : "auth.privacyPolicy") });
                Legal.Inlines.Add(link);
            }
            else if (part.Length > 0) Legal.Inlines.Add(new Run { Text = part });
        }
    }

    private static bool IsEmail(string s) => Regex.IsMatch(s.Trim(), @"^[^@\s]+@[^@\s]+\.[^@\s]+$");

    /// <summary>
    /// Null hides the error bar; any key opens it with the translated message.
    /// </summary>
    private void ShowError(string? key)
    {
        Error.Message = key is null ? "" : T(key);
        Error.IsOpen = key is not null;
    }

    private void OnEmailChanged(object sender, TextChangedEventArgs e) => SendButton.IsEnabled = IsEmail(Email.Text);
    /// <summary>
    /// Requiring the button to be enabled also blocks a second send during a request, since OnSend
    /// disables it.
    /// </summary>
    private void OnEmailKey(object sender, KeyRoutedEventArgs e) { if (e.Key == Windows.System.VirtualKey.Enter && SendButton.IsEnabled) OnSend(sender, e); }

    private async void OnSend(object sender, RoutedEventArgs e)
    {
        if (!IsEmail(Email.Text)) return;
        SendButton.IsEnabled = false;
        SendButton.Content = T("auth.input.sendingCode");
        ShowError(null);
        try
        {
            await AppState.Auth.SendCode(Email.Text);
            sentTo = Email.Text.Trim().ToLowerInvariant();
            SentTo.Text = sentTo;
            Code.Text = "";
            EmailStep.Visibility = Visibility.Collapsed;
            CodeStep.Visibility = Visibility.Visible;
            // Switching modes is hidden during the code step; OnBack shows it again.
            SwitchMode.Visibility = Visibility.Collapsed;
            remaining = ResendSeconds;
            UpdateResend();
            timer.Start();
            Code.Focus(FocusState.Programmatic);
        }
        catch (Exception ex) { Log.Write("send code: " + ex.Message); ShowError(TeltaLix.Talleres.Core.ErrorKeys.OfAuth(ex, sending: true)); }
        finally
        {
            // Runs on success and failure, so the label is restored and enabling follows the
            // current text.
            SendButton.Content = T("auth.input.sendCode");
            SendButton.IsEnabled = IsEmail(Email.Text);
        }
    }

    private void UpdateResend()
    {
        ResendButton.IsEnabled = remaining <= 0;
        // Shows the countdown while remaining is positive, otherwise the plain resend text.
        ResendButton.Content = remaining > 0 ? T("native.auth.resendIn", ("seconds", remaining)) : T("native.auth.resendCode");
    }

    private async void OnResend(object sender, RoutedEventArgs e)
    {
        ShowError(null);
        // The countdown restarts only if the send succeeds; the typed code is kept.
        try { await AppState.Auth.SendCode(sentTo); remaining = ResendSeconds; UpdateResend(); timer.Start(); }
        catch (Exception ex) { ShowError(TeltaLix.Talleres.Core.ErrorKeys.OfAuth(ex, sending: true)); }
    }

    private void OnCodeChanged(object sender, TextChangedEventArgs e)
    {
        // Strips every non-digit, so a pasted "12 34-56" becomes "123456". Writing Code.Text
        // raises this handler again, but then nothing changes. The caret is moved to the end after
        // the rewrite.
        var v = Regex.Replace(Code.Text, @"\D", "");
        if (v != Code.Text) { Code.Text = v; Code.SelectionStart = v.Length; }
        VerifyButton.IsEnabled = v.Length == 6;
    }
    private void OnCodeKey(object sender, KeyRoutedEventArgs e) { if (e.Key == Windows.System.VirtualKey.Enter && VerifyButton.IsEnabled) OnVerify(sender, e); }

    private async void OnVerify(object sender, RoutedEventArgs e)
    {
        // Re-enabled on failure; after success it stays disabled while Route runs.
        VerifyButton.IsEnabled = false;
        VerifyButton.Content = T("auth.verify.verifying");
        ShowError(null);
        try
        {
            await AppState.Auth.VerifyCode(sentTo, Code.Text);
            timer.Stop();
            await MainWindow.Current.Route();
        }
        catch (Exception ex)
        {
            Log.Write("verify: " + ex.Message);
            ShowError(TeltaLix.Talleres.Core.ErrorKeys.OfAuth(ex, sending: false));
            VerifyButton.IsEnabled = true;
        }
        finally { VerifyButton.Content = T("auth.verify.verify"); }
    }

    private void OnBack(object sender, RoutedEventArgs e)
    {
        // remaining keeps its value here; the next successful send resets it.
        timer.Stop();
        ShowError(null);
        CodeStep.Visibility = Visibility.Collapsed;
        EmailStep.Visibility = Visibility.Visible;
        SwitchMode.Visibility = Visibility.Visible;
    }

    private void OnSwitchMode(object sender, RoutedEventArgs e)
    {
        withPassword = !withPassword;
        ShowError(null);
        EmailStep.Visibility = withPassword ? Visibility.Collapsed : Visibility.Visible;
        PasswordStep.Visibility = withPassword ? Visibility.Visible : Visibility.Collapsed;
        SwitchMode.Content = T(withPassword ? "workshop.password.withCode" : "workshop.password.withPassword");
        // Copies the address only into an empty field, so an address already typed there is not
        // overwritten.
        if (withPassword && PasswordEmail.Text.Length == 0) PasswordEmail.Text = Email.Text;
    }

    private void OnPasswordKey(object sender, KeyRoutedEventArgs e) { if (e.Key == Windows.System.VirtualKey.Enter && PasswordButton.IsEnabled) OnPasswordSignIn(sender, e); }

    private async void OnPasswordSignIn(object sender, RoutedEventArgs e)
    {
        // Blank input is ignored without showing an error.
        if (PasswordEmail.Text.Trim().Length == 0 || Password.Password.Length == 0) return;
        PasswordButton.IsEnabled = false;
        ShowError(null);
        // The finally block re-enables the button after success as well as failure.
        try { await AppState.Auth.SignInWithPassword(PasswordEmail.Text, Password.Password); await MainWindow.Current.Route(); }
        catch (Exception ex)
        {
            Log.Write("password: " + ex.Message);
            ShowError(TeltaLix.Talleres.Core.ErrorKeys.OfPassword(ex));
        }
        finally { PasswordButton.IsEnabled = true; }
    }
}
