using System.Net.Http;
using System.Windows;
using System.Windows.Input;
using WhaleVPN.Models;
using WhaleVPN.Services;

namespace WhaleVPN.Views;

public partial class LoginWindow : Window
{
    private readonly ApiService _api = new();
    private readonly SettingsService _settingsSvc = new();
    private readonly AppSettings _settings;

    public LoginWindow()
    {
        InitializeComponent();
        _settings = _settingsSvc.Load();
        TxtAccount.Text = _settings.LastUsername ?? "";
        TxtPassword.Password = _settings.LastPassword ?? "";
        ChkRememberUser.IsChecked = _settings.RememberUsername;
        ChkRememberPass.IsChecked = _settings.RememberPassword;
        CmbLineType.SelectedIndex = _settings.LoginType == 3 ? 1 : 0;
    }

    private async void BtnLogin_Click(object sender, RoutedEventArgs e)
    {
        string account = TxtAccount.Text.Trim();
        string password = TxtPassword.Password;
        int type = CmbLineType.SelectedIndex == 1 ? 3 : 1;
        if (account.Length == 0 || password.Length == 0)
        {
            TxtError.Text = "请输入账号和密码";
            return;
        }

        TxtError.Text = "";
        BtnLogin.IsEnabled = false;
        BtnLogin.Content = "登录中...";
        LoginResponse? response;
        try
        {
            response = await _api.LoginAsync(account, password, type);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            response = new LoginResponse { Message = "网络错误，无法连接服务器" };
        }
        finally
        {
            BtnLogin.IsEnabled = true;
            BtnLogin.Content = "登 录";
        }

        if (response == null || (response.Status != 200 && response.Code != 200))
        {
            TxtError.Text = response?.Msg ?? response?.Message ?? response?.Info ?? "登录失败";
            return;
        }

        _settings.LastUsername = account;
        _settings.LastPassword = password;
        _settings.RememberUsername = ChkRememberUser.IsChecked == true;
        _settings.RememberPassword = ChkRememberPass.IsChecked == true;
        _settings.LoginType = type;
        _settingsSvc.Save(_settings);

        var mainWindow = new MainWindow(response.Data ?? new UserInfo(), account, password, type, _api, _settingsSvc);
        var portal = new PortalWindow(AppConfig.PcClientBaseUrl, mainWindow);
        portal.Show();
        Close();
    }

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.LeftButton == MouseButtonState.Pressed) DragMove();
    }

    private void MinimizeButton_Click(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
