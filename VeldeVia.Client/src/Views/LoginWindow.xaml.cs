using System.Windows;
using Microsoft.Extensions.Logging;
using VeldeVia.Client.Services;

namespace VeldeVia.Client.Views;

/// <summary>
/// Signs in to the server's account through <see cref="AuthService"/>; closes with DialogResult true once
/// signed in, and shows the server's refusal otherwise.
/// </summary>
public partial class LoginWindow : Window
{
    private readonly AuthService _auth;
    private readonly ILogger<LoginWindow> _logger;

    public LoginWindow(AuthService auth, ILogger<LoginWindow> logger)
    {
        InitializeComponent();
        _auth = auth;
        _logger = logger;
    }

    private async void BtnSignIn_Click(object sender, RoutedEventArgs e)
    {
        btnSignIn.IsEnabled = false;
        txtError.Visibility = Visibility.Collapsed;
        var (ok, error) = await _auth.LoginAsync(txtEmail.Text.Trim(), txtPassword.Password);
        btnSignIn.IsEnabled = true;
        if (ok)
        {
            DialogResult = true;
            return;
        }
        _logger.LogInformation("Sign-in refused: {Error}", error);
        txtError.Text = error;
        txtError.Visibility = Visibility.Visible;
    }
}
