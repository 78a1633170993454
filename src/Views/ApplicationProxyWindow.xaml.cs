/*
 * Lets the user enter a local SOCKS upstream port, runs a proxy session until it ends or is
 * cancelled, and shows the address, username and password while it runs. _session is non-null
 * exactly while a session is active. Closing during a session cancels it, and the actual close
 * waits until the session's cleanup calls Close again.
 */
using System.ComponentModel;
using System.IO;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Input;
using PriroLin.Desktop.Services;
using PriroLin.Desktop.Services.Text;

namespace PriroLin.Desktop.Views;

internal partial class ApplicationProxyWindow
{
    private CancellationTokenSource? _session;
    private bool _closing;

    public ApplicationProxyWindow()
    {
        InitializeComponent();
        // In high contrast the system colors stay in place instead of the theme brushes.
        if (!SystemParameters.HighContrast)
        {
            SetResourceReference(BackgroundProperty, "McSurfaceBrush");
            SetResourceReference(ForegroundProperty, "McTextBrush");
        }

        Language = System.Windows.Markup.XmlLanguage.GetLanguage(Localizer.Culture.Name);
        FlowDirection = Localizer.IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        Title = Localizer.Get("windows_app_proxy_title");
        Instructions.Text = Localizer.Get("windows_app_proxy_instructions");
        UpstreamLabel.Content = Localizer.Get("windows_app_proxy_upstream");
        StartButton.Content = Localizer.Get("windows_app_proxy_start");
        CloseButton.Content = Localizer.Get("windows_app_proxy_close");
        AddressLabel.Content = Localizer.Get("windows_app_proxy_address");
        UsernameLabel.Content = Localizer.Get("windows_app_proxy_username");
        PasswordLabel.Content = Localizer.Get("windows_app_proxy_password");
        Loaded += (_, _) => UpstreamPort.Focus();
    }

    private async void StartProxy(object sender, RoutedEventArgs e)
    {
        // Ignores repeated clicks while a session is running.
        if (_session is not null) return;
        if (!ApplicationProxyProfile.TryParsePort(UpstreamPort.Text, out var upstreamPort))
        {
            SetStatus(Localizer.Get("windows_app_proxy_invalid_port"));
            UpstreamPort.Focus();
            return;
        }

        using var session = new CancellationTokenSource();
        try
        {
            _session = session;
            UpstreamPort.IsReadOnly = true;
            StartButton.IsEnabled = false;
            SetStatus(Localizer.Get("windows_app_proxy_starting"));
            // Only cancellation from this window's own token is silent. The listed failures,
            // including cancellation from another source, show the stopped status, and other
            // exception types are not caught.
            await ApplicationProxySession.RunAsync(upstreamPort, ShowProxy, session.Token);
        }
        catch (OperationCanceledException) when (session.IsCancellationRequested)
        {
        }
        catch (Exception exception) when (exception is IOException or
            UnauthorizedAccessException or CryptographicException or
            Win32Exception or OperationCanceledException or
            InvalidOperationException or TimeoutException)
        {
            SetStatus(Localizer.Get("windows_app_proxy_stopped"));
        }
        finally
        {
            Password.Clear();
            ConnectionDetails.Visibility = Visibility.Collapsed;
            CloseButton.Content = Localizer.Get("windows_app_proxy_close");
            // Clearing _session before the using block disposes the token source means OnClosing
            // can never cancel a disposed source, and it lets the Close below pass through
            // OnClosing.
            _session = null;
            if (_closing) Close();
            else
            {
                UpstreamPort.IsReadOnly = false;
                StartButton.IsEnabled = true;
                UpstreamPort.Focus();
            }
        }
    }

    private void ShowProxy(int port, string password)
    {
        // Invariant formatting keeps the port in ASCII digits whatever the culture.
        Address.Text = FormattableString.Invariant($"{ApplicationProxyProfile.Loopback}:{port}");
        Username.Text = ApplicationProxyProfile.Username;
        Password.Text = password;
        ConnectionDetails.Visibility = Visibility.Visible;
        CloseButton.Content = Localizer.Get("windows_app_proxy_stop_close");
        SetStatus(Localizer.Get("windows_app_proxy_started"));
        Address.Focus();
    }

    private void SetStatus(string message)
    {
        Status.Text = message;
        // Raising LiveRegionChanged lets screen readers announce the new status text.
        UIElementAutomationPeer.CreatePeerForElement(Status)?.RaiseAutomationEvent(
            AutomationEvents.LiveRegionChanged);
    }

    private void CloseProxy(object sender, ExecutedRoutedEventArgs e) => Close();

    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        if (_session is null) return;
        // Cancelling the close keeps the window open until StartProxy's finally block sees
        // _closing and calls Close once the session has stopped.
        e.Cancel = true;
        _closing = true;
        _session.Cancel();
    }
}
