/*
 * Main window of a VPN client, shown after login: it lists connection nodes grouped by province,
 * connects and disconnects through VpnService, and saves user options through SettingsService.
 * Node lists come from ApiService and land in _provinces as ProvinceGroup/AreaItem objects;
 * RefreshDisplayList copies the filtered subset into _displayAreas as numbered AreaListItem rows,
 * so selection flags live on the shared AreaItem objects and survive refiltering. Connection state
 * is held in _isConnected, which VPN status events, the connect and disconnect paths, and the
 * close handlers all set and read. Closing is two-pass: while connected, the first pass cancels,
 * awaits the disconnect, then calls Close again.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Linq;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using WhaleVPN.Models;
using WhaleVPN.Services;

namespace WhaleVPN.Views
{
    public partial class MainWindow : Window
    {
        #region 私有字段

        private readonly UserInfo _userInfo;
        private readonly string _username;
        private readonly string _password;
        /// <summary>
        /// Login type and credentials from the original login. Logout writes them back to settings,
        /// while the _current* fields below can be replaced by SetPortalAccount.
        /// </summary>
        private readonly int _loginType;
        /// <summary>
        /// Account actually used for the VPN, node queries and labels. Starts equal to the login
        /// values.
        /// </summary>
        private string _currentVpnUsername;
        private string _currentVpnPassword;
        private string _currentExpireTime;
        private int _currentLoginType;
        private readonly ApiService _api;
        private readonly VpnService _vpn = new();
        private readonly SettingsService _settingsSvc;

        // 系统托盘图标
        private readonly System.Windows.Forms.NotifyIcon _notifyIcon = new();

        private AppSettings _settings;
        private readonly ObservableCollection<string> _killProcesses = new();
        private readonly List<ProvinceGroup> _provinces = new();
        private readonly ObservableCollection<AreaListItem> _displayAreas = new();
        private string _bannerClickUrl;
        private bool _isConnected;
        private bool _isClosingAfterDisconnect;
        /// <summary>
        /// Reconnect attempt count. Stays 3 only until LoadSettings replaces it with the saved
        /// value.
        /// </summary>
        private int _reconnectCount = 3;
        /// <summary>
        /// This placeholder entry means "no province filter" in RefreshDisplayList and is also the
        /// first combo item.
        /// </summary>
        private string _filterProvince = "省份选择";
        private string _filterSearch = "";
        /// <summary>
        /// Incremented by each LoadAreasAsync call, so a response can tell whether a newer load
        /// started while it was awaiting.
        /// </summary>
        private int _areaLoadVersion;

        public PortalWindow PortalWindow { get; set; }
        public bool IsClosingFromPortal { get; private set; }  // 由门户窗口强制退出时置位

        #endregion

        #region 构造函数

        public MainWindow(UserInfo userInfo, string username, string password, int loginType,
            ApiService api, SettingsService settingsSvc)
        {
            // Named controls exist only after InitializeComponent, so it must run before the
            // handlers below touch them.
            InitializeComponent();
            _userInfo        = userInfo;
            _username        = username;
            _password        = password;
            _loginType       = loginType;
            _currentVpnUsername = username;
            _currentVpnPassword = password;
            _currentExpireTime  = userInfo.DisplayExpireTime;
            _currentLoginType   = loginType;
            _api             = api;
            _settingsSvc     = settingsSvc;
            _settings        = _settingsSvc.Load();

            _vpn.StatusChanged += OnVpnStatusChanged;
            _vpn.LogMessage    += OnVpnLog;

            ProcessList.ItemsSource = _killProcesses;
            // Keeps the "no process" label in step with the list on every add or remove, including
            // the adds made by LoadSettings.
            _killProcesses.CollectionChanged += (_, _) =>
                TxtNoProcess.Visibility = _killProcesses.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            AreaListView.ItemsSource = _displayAreas;

            Loaded  += MainWindow_Loaded;
            Closing += MainWindow_Closing;
            StateChanged += MainWindow_StateChanged;

            // 初始化托盘图标（仅创建，不显示）
            InitTrayIcon();
        }


        #endregion

        #region 系统托盘

        private void InitTrayIcon()
        {
            _notifyIcon.Text   = "鲸鱼代理";
            // Uses the running executable's icon, falling back to the stock application icon when
            // none is returned.
            _notifyIcon.Icon   = System.Drawing.Icon.ExtractAssociatedIcon(
                                     Environment.ProcessPath!) ?? System.Drawing.SystemIcons.Application;
            _notifyIcon.Visible = false; // 初始不显示，最小化时才显示
            _notifyIcon.DoubleClick += (_, _) => ShowFromTray();

            var menu = new System.Windows.Forms.ContextMenuStrip();
            menu.Items.Add("显示窗口", null, (_, _) => ShowFromTray());
            // Exit goes through Close, so MainWindow_Closing still saves settings and disconnects
            // first.
            menu.Items.Add("退出程序", null, (_, _) => Dispatcher.Invoke(Close));
            _notifyIcon.ContextMenuStrip = menu;
        }

        /// <summary>
        /// Reverses MainWindow_StateChanged: restores the window and taskbar entry and hides the
        /// tray icon again.
        /// </summary>
        private void ShowFromTray()
        {
            Show();
            WindowState = WindowState.Normal;
            Activate();
            _notifyIcon.Visible = false;
            ShowInTaskbar = true;
        }

        private void MainWindow_StateChanged(object? sender, EventArgs e)
        {
            // Minimizing sends the window to the tray; only ShowFromTray brings it back.
            if (WindowState == WindowState.Minimized)
            {
                Hide();                    // 直接隐藏窗口，不在任务栏显示
                ShowInTaskbar  = false;
                _notifyIcon.Visible = true;
            }
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // Clips the window to a rounded rectangle in device pixels, so the region must scale
            // with DPI. Example at 144 DPI: M11 is 1.5, so an 800×600 window gives a 1200×900
            // region with radius 24.
            var hwnd = new WindowInteropHelper(this).Handle;

            // 按 DPI 缩放系数转换为物理像素，确保圆角在所有 DPI 下正确
            var source = PresentationSource.FromVisual(this);
            double dpiScale = source?.CompositionTarget?.TransformToDevice.M11 ?? 1.0; // 96 DPI 时为 1.0
            int w = (int)(Width  * dpiScale);
            int h = (int)(Height * dpiScale);
            int r = (int)(16 * dpiScale);   // 圆角半径 16px × DPI 缩放

            var rgn = CreateRoundRectRgn(0, 0, w, h, r, r);
            // On success the system takes ownership of the region handle, so it is not deleted
            // here.
            SetWindowRgn(hwnd, rgn, true);
        }

        [System.Runtime.InteropServices.DllImport("gdi32.dll")]
        private static extern nint CreateRoundRectRgn(int x1, int y1, int x2, int y2, int cx, int cy);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern int SetWindowRgn(nint hWnd, nint hRgn, bool bRedraw);

        #endregion

        #region 加载/关闭

        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Each startup step shows its own error and stops the rest, so a settings failure also
            // skips loading nodes and the banner.
            try { LoadUserInfo(); } catch (Exception ex) { MessageBox.Show("LoadUserInfo 失败:\n" + ex.Message, "启动错误"); return; }
            try { LoadSettings(); } catch (Exception ex) { MessageBox.Show("LoadSettings 失败:\n" + ex.Message, "启动错误"); return; }
            await LoadAreasAsync();
            // The banner is started without awaiting, after the node list, so a slow image
            // download never delays the list.
            _ = LoadBannerAsync();
        }

        private async Task LoadBannerAsync()
        {
            try
            {
                var adv = await _api.GetAdvAsync();
                // No advert or no image URL leaves the banner hidden.
                if (adv == null || string.IsNullOrEmpty(adv.ImgUrl)) return;

                _bannerClickUrl = adv.ClickUrl;

                using var http = new HttpClient();
                var data = await http.GetByteArrayAsync(adv.ImgUrl);

                using var stream = new MemoryStream(data);
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                // OnLoad decodes the whole image during EndInit, so the MemoryStream can be
                // disposed when the method leaves; Freeze makes the bitmap usable from any thread.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.StreamSource = stream;
                bitmap.EndInit();
                bitmap.Freeze();
                Dispatcher.Invoke(() =>
                {
                    BannerImage.Source = bitmap;
                    BannerBorder.Visibility = Visibility.Visible;
                });
            }
            catch
            {
            }
        }

        private void Banner_Click(object sender, MouseButtonEventArgs e)
        {
            // Only absolute http or https URLs are handed to the shell; any other scheme or a
            // relative URL is ignored.
            if (!string.IsNullOrEmpty(_bannerClickUrl)
                && Uri.TryCreate(_bannerClickUrl, UriKind.Absolute, out var uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
                Process.Start(new ProcessStartInfo { FileName = _bannerClickUrl, UseShellExecute = true });
        }

        private async void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            // Runs on both passes of a close, so settings are written before and again after the
            // disconnect.
            SaveSettings();

            // Second pass, or nothing to disconnect: let the close go ahead.
            if (!_isConnected || _isClosingAfterDisconnect)
            {
                // 已断开，直接释放托盘图标后关闭
                _notifyIcon.Visible = false;
                _notifyIcon.Dispose();
                return;
            }

            // 已连接：先断开 VPN，等断开完成后再真正关闭
            e.Cancel = true;           // 暂时取消关闭
            _isClosingAfterDisconnect = true;
            IsEnabled = false;         // 禁用窗口交互，防止用户重复操作
            TxtStatusBar.Text = "正在断开连接...";

            try
            {
                // The disconnect runs on the thread pool, and the window stays open and disabled
                // until it finishes.
                await Task.Run(async () => await _vpn.DisconnectAsync());
            }
            finally
            {
                _isConnected = false;
                _notifyIcon.Visible = false;
                _notifyIcon.Dispose();
                // Calls Close again; with _isClosingAfterDisconnect set, the second pass takes the
                // early return above.
                Dispatcher.Invoke(Close);  // 断开完成（或失败），重新触发关闭流程
            }
        }

        #endregion

        #region 加载用户信息

        private void LoadUserInfo()
        {
            TxtUsername.Text   = _currentVpnUsername;
            TxtExpireTime.Text = string.IsNullOrWhiteSpace(_currentExpireTime) ? "-" : _currentExpireTime;
            // Login type 3 picks one label; every other value gets the other.
            TxtUserType.Text   = _currentLoginType == 3 ? "动态线路" : "静态线路";
        }

        #endregion

        #region 加载/保存设置

        private void LoadSettings()
        {
            ChkMixed.IsChecked                  = _settings.MixedMode;
            ChkClearIE.IsChecked                = _settings.ClearIECacheOnConnect;
            ChkMinimize.IsChecked               = _settings.MinimizeOnConnect;
            // The disconnect-action radios and reconnect panel always start off and hidden,
            // whatever was saved; only the attempt count is restored.
            RbDisableNet.IsChecked              = false;
            RbAutoReconnect.IsChecked           = false;
            ReconnectPanel.Visibility           = Visibility.Collapsed;

            _reconnectCount = _settings.ReconnectAttempts;
            // The value is shown as loaded. The plus and minus buttons only keep it within 1–10
            // once they are pressed.
            TxtReconnectCount.Text = _reconnectCount.ToString();

            foreach (var p in _settings.KillProcesses)
                _killProcesses.Add(p);

            // If the saved protocol matches none of the three, no radio is checked and
            // GetSelectedProtocol falls back to PPTP.
            RbPPTP.IsChecked = _settings.SelectedProtocol == "PPTP";
            RbL2TP.IsChecked = _settings.SelectedProtocol == "L2TP";
            RbSSTP.IsChecked = _settings.SelectedProtocol == "SSTP";
        }

        private void SaveSettings()
        {
            _settings.MixedMode             = ChkMixed.IsChecked == true;
            _settings.ClearIECacheOnConnect = ChkClearIE.IsChecked == true;
            _settings.MinimizeOnConnect     = ChkMinimize.IsChecked == true;
            _settings.ReconnectAttempts     = _reconnectCount;
            // Copies the current list into a new collection, so later edits to _killProcesses do
            // not change the saved settings object.
            _settings.KillProcesses         = [.. _killProcesses];
            _settings.SelectedProtocol      = GetSelectedProtocol();
            _settingsSvc.Save(_settings);
        }

        #endregion

        #region 地区加载

        private async Task LoadAreasAsync()
        {
            // Takes a version number and a snapshot of the account first, so the result can be
            // thrown away if a newer load or an account switch happened during the await.
            var loadVersion = ++_areaLoadVersion;
            var loginType = _currentLoginType;
            var vpnUsername = _currentVpnUsername;

            TxtAreaLoading.Text       = "正在加载节点列表...";
            TxtAreaLoading.Visibility = Visibility.Visible;
            AreaListView.Visibility   = Visibility.Collapsed;
            // Old rows are cleared before the request, so the list is empty while it loads.
            _displayAreas.Clear();

            try
            {
                var areas = await _api.GetAreasAsync(loginType, vpnUsername);
                // Example: a refresh starts load 1, then SetPortalAccount starts load 2; when load
                // 1 returns, 1 ≠ 2 and it exits without touching the UI.
                if (loadVersion != _areaLoadVersion
                    || loginType != _currentLoginType
                    || vpnUsername != _currentVpnUsername)
                    return;

                // Clearing only after the check above keeps a stale response from wiping a newer
                // load's groups.
                _provinces.Clear();

                if (areas.Count == 0)
                {
                    TxtAreaLoading.Text = "暂无可用节点";
                    TxtAreaCount.Text   = "";
                    return;
                }

                // 按省份分组
                var grouped = areas.GroupBy(a => a.Pname ?? "其他")
                                   .OrderBy(g => g.Key);
                foreach (var grp in grouped)
                {
                    var pg = new ProvinceGroup { ProvinceName = grp.Key };
                    foreach (var area in grp.Where(a => a.IsActive))
                        pg.Areas.Add(new AreaItem { Area = area });
                    if (pg.Areas.Count > 0) _provinces.Add(pg);
                }

                TxtAreaLoading.Visibility = Visibility.Collapsed;
                AreaListView.Visibility   = Visibility.Visible;
                // This count covers every returned area, including inactive ones that are not
                // listed.
                TxtAreaCount.Text         = $"共 {areas.Count} 个节点";

                // 填充省份筛选下拉
                PopulateProvinceFilter();

                // 填充列表
                RefreshDisplayList();
                // Runs after the list is filled, so the restored node can also be selected in the
                // visible list.
                RestoreLastSelected();
            }
            catch (Exception ex)
            {
                // Only the version is checked here; a failed stale load stays silent.
                if (loadVersion != _areaLoadVersion)
                    return;

                // Network and timeout errors get a generic retry message; any other error shows
                // its own text.
                TxtAreaLoading.Text = ex is HttpRequestException or TaskCanceledException
                    ? "网络错误，无法加载地区列表，请刷新"
                    : "加载失败: " + ex.Message;
            }
        }

        private void PopulateProvinceFilter()
        {
            // The handler is detached while items are rebuilt, so clearing and resetting the index
            // do not call RefreshDisplayList partway through.
            CmbProvince.SelectionChanged -= CmbProvince_SelectionChanged;
            CmbProvince.Items.Clear();
            CmbProvince.Items.Add("省份选择");

            // Groups whose name contains the nationwide marker come first, shown through
            // GetProvinceFilterDisplayName; the rest follow in group order.
            foreach (var pg in _provinces.Where(pg => pg.ProvinceName.Contains("全国")))
                CmbProvince.Items.Add(GetProvinceFilterDisplayName(pg.ProvinceName));

            foreach (var pg in _provinces.Where(pg => !pg.ProvinceName.Contains("全国")))
                CmbProvince.Items.Add(pg.ProvinceName);

            CmbProvince.SelectedIndex = 0;
            // Rebuilding the combo always resets the province filter to "no filter".
            _filterProvince = "省份选择";
            CmbProvince.SelectionChanged += CmbProvince_SelectionChanged;
        }

        /// <summary>
        /// Maps one group name to a different label for the combo; GetProvinceFilterValue maps it
        /// back so filtering still matches the group name.
        /// </summary>
        private static string GetProvinceFilterDisplayName(string provinceName)
            => provinceName == "全国混合" ? "全国随机" : provinceName;

        private static string GetProvinceFilterValue(string displayName)
            => displayName == "全国随机" ? "全国混合" : displayName;

        private void RefreshDisplayList()
        {
            var isMixed = ChkMixed.IsChecked == true;
            // Flattens all groups into (province, area) pairs, then keeps those in the chosen
            // province whose area display name or province name contains the search text, ignoring
            // case. An empty search keeps all.
            var filtered = _provinces
                .SelectMany(pg => pg.Areas.Select(a => (pg.ProvinceName, Area: a)))
                .Where(x => (_filterProvince == "省份选择" || x.ProvinceName == _filterProvince)
                          && (string.IsNullOrEmpty(_filterSearch)
                             || x.Area.DisplayName.Contains(_filterSearch, StringComparison.OrdinalIgnoreCase)
                             || x.ProvinceName.Contains(_filterSearch, StringComparison.OrdinalIgnoreCase)))
                .ToList();

            // The list's handler is detached while the rows are rebuilt, so that clearing them does
            // not untick the selected node in single mode.
            AreaListView.SelectionChanged -= AreaListView_SelectionChanged;
            _displayAreas.Clear();
            for (var i = 0; i < filtered.Count; i++)
                _displayAreas.Add(new AreaListItem { Index = i + 1, Item = filtered[i].Area, IsMixed = isMixed });
            AreaListView.SelectionChanged += AreaListView_SelectionChanged;

            UpdateSelectAllHeader();
        }

        #endregion

        #region 连接逻辑

        private void RestoreLastSelected()
        {
            // Matches the saved address against every loaded area; the first match across
            // provinces wins.
            if (string.IsNullOrEmpty(_settings.LastSelectedArea)) return;
            foreach (var pg in _provinces)
            {
                var found = pg.Areas.FirstOrDefault(a => a.Address == _settings.LastSelectedArea);
                if (found != null)
                {
                    found.IsSelected = true;
                    var display = _displayAreas.FirstOrDefault(d => d.Item == found);
                    // Selecting the row raises AreaListView_SelectionChanged, which in single mode
                    // clears the flags and sets this same area again. If the area is filtered out
                    // of view, only its flag is set.
                    if (display != null) AreaListView.SelectedItem = display;
                    UpdateSelectedDisplay();
                    break;
                }
            }
        }

        // The selection is shown in the status bar while not connected.
        private void UpdateSelectedDisplay()
        {
            // While connected the status bar belongs to the connection, so selection changes do
            // not overwrite it.
            if (_isConnected) return;
            var selected = _provinces.SelectMany(p => p.Areas).Where(a => a.IsSelected).ToList();
            TxtStatusBar.Text = selected.Count switch
            {
                0 => "未连接",
                1 => "已选择：" + selected[0].DisplayName,
                _ => $"已选择 {selected.Count} 个节点"
            };
        }

        private async void BtnConnect_Click(object sender, RoutedEventArgs e)
        {
            // The same button disconnects when connected.
            if (_isConnected)
            {
                await DisconnectVpnAsync();
                return;
            }

            var selected = _provinces.SelectMany(p => p.Areas).Where(a => a.IsSelected).ToList();
            if (selected.Count == 0)
            {
                ShowConnectError("请先选择节点");
                return;
            }

            AreaItem area;
            // In mixed mode with several nodes ticked, one is picked at random. Example: 3 ticked,
            // Next(3) yields 0, 1 or 2. Otherwise the first ticked node in group order is used.
            if (ChkMixed.IsChecked == true && selected.Count > 1)
                area = selected[Random.Shared.Next(selected.Count)];
            else
                area = selected[0];

            if (string.IsNullOrEmpty(area.Address))
            {
                ShowConnectError("节点地址无效");
                return;
            }

            await ConnectVpnAsync(area);
        }

        private async Task ConnectVpnAsync(AreaItem area)
        {
            SetConnecting(true);
            HideConnectError();

            var protocol = GetSelectedProtocol();
            // Reconnect options are copied into the service before each connect, so changes apply
            // from the next connection.
            _vpn.AutoReconnect               = RbAutoReconnect.IsChecked == true;
            _vpn.DisableNetworkOnDisconnect  = RbDisableNet.IsChecked == true;
            _vpn.MaxReconnectAttempts        = _reconnectCount;

            string pskForL2tp = null;
            // A pre-shared key is passed only for L2TP; an unset key becomes an empty string
            // there, and other protocols get null.
            if (protocol == "L2TP")
                pskForL2tp = _settings.L2tpPresharedKey ?? "";
            var result = await _vpn.ConnectAsync(
                area.Address, protocol,
                _currentVpnUsername, _currentVpnPassword, pskForL2tp);

            if (result.Success)
            {
                _isConnected = true;
                // Stored only in memory here; it reaches disk on the next SaveSettings (close or
                // return to portal).
                _settings.LastSelectedArea = area.Address;
                SetConnected(area.DisplayName);

                if (ChkClearIE.IsChecked == true)
                    VpnService.ClearIECache();
                if (ChkMinimize.IsChecked == true)
                    WindowState = WindowState.Minimized;

                TxtStatusBar.Text = "正在获取参考归属地...";
                // The IP lookup runs on the thread pool and posts its result back through the
                // dispatcher, replacing the interim status text.
                _ = Task.Run(async () =>
                {
                    var ip = await _api.GetIpInfoAsync();
                    Dispatcher.Invoke(() => TxtStatusBar.Text = $"已连接 · {ip}");
                });
            }
            else
            {
                _isConnected = false;
                // A failed connect re-enables the button and leaves the error in the status bar.
                SetConnecting(false);
                ShowConnectError(result.Message);
            }
        }

        private async Task DisconnectVpnAsync()
        {
            // The button stays disabled until the disconnect finishes; SetDisconnected then
            // enables it again.
            BtnConnect.IsEnabled  = false;
            BtnConnect.Content    = "断开中...";
            await _vpn.DisconnectAsync();
            _isConnected = false;
            SetDisconnected();
        }

        private async Task ReturnToPortalAsync()
        {
            // Saves settings and disconnects if needed, then hides this window rather than closing
            // it and brings the portal window back to the front.
            SaveSettings();
            IsEnabled = false;
            try
            {
                if (_isConnected)
                {
                    TxtStatusBar.Text = "正在断开连接...";
                    await DisconnectVpnAsync();
                }
            }
            finally
            {
                // In the finally block, so the window is re-enabled and handed back even if the
                // disconnect throws.
                IsEnabled = true;
                Hide();
                PortalWindow?.Show();
                if (PortalWindow != null)
                {
                    PortalWindow.WindowState = WindowState.Normal;
                    PortalWindow.Activate();
                }
            }
        }

        /// <summary>
        /// Service events may come from any thread, so every UI change is sent through the
        /// dispatcher. Connected only sets the flag, because ConnectVpnAsync updates the UI. Other
        /// status values are ignored.
        /// </summary>
        private void OnVpnStatusChanged(VpnStatus status)
        {
            Dispatcher.Invoke(() =>
            {
                switch (status)
                {
                    case VpnStatus.Connected:
                        _isConnected = true;
                        break;
                    case VpnStatus.Disconnected:
                        _isConnected = false;
                        SetDisconnected();
                        break;
                    case VpnStatus.Reconnecting:
                        StatusBarDot.Fill = new SolidColorBrush(Color.FromRgb(245, 158, 11));
                        TxtStatusBar.Text = "重连中...";
                        break;
                }
            });
        }

        /// <summary>
        /// Each log message replaces the status bar text.
        /// </summary>
        private void OnVpnLog(string msg) => Dispatcher.Invoke(() => TxtStatusBar.Text = msg);

        private void SetConnecting(bool connecting)
        {
            BtnConnect.IsEnabled = !connecting;
            BtnConnect.Content   = connecting ? "连接中..." : "一键连接";
        }

        private void SetConnected(string areaName)
        {
            BtnConnect.IsEnabled = true;
            BtnConnect.Content   = "断 开";
            BtnConnect.Background = new SolidColorBrush(Color.FromRgb(16, 185, 129));

            StatusBarDot.Fill    = new SolidColorBrush(Color.FromRgb(16, 185, 129));
            TxtStatusBar.Text    = "已连接";

            // Every listed process name is passed to VpnService.KillProcess once a connection is
            // up.
            foreach (var proc in _killProcesses)
                VpnService.KillProcess(proc);
        }

        private void SetDisconnected()
        {
            BtnConnect.IsEnabled = true;
            BtnConnect.Content   = "一键连接";
            // Rebinds to the shared resource brush, replacing the local brush that SetConnected
            // assigned.
            BtnConnect.SetResourceReference(Control.BackgroundProperty, "PrimaryBlueBrush");

            StatusBarDot.Fill   = new SolidColorBrush(Color.FromRgb(148, 163, 184));
            TxtStatusBar.Text   = "未连接";
        }

        private void ShowConnectError(string msg)
        {
            TxtStatusBar.Text = msg;
        }

        /// <summary>
        /// Restores the selection summary; it does nothing while connected.
        /// </summary>
        private void HideConnectError() => UpdateSelectedDisplay();

        #endregion

        #region 事件处理

        private async void BtnRefreshAreas_Click(object sender, RoutedEventArgs e)
        {
            await LoadAreasAsync();
        }

        private void CmbProvince_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A null selection (for example while items are cleared) counts as "no filter".
            var selectedDisplayName = CmbProvince.SelectedItem as string ?? "省份选择";
            _filterProvince = GetProvinceFilterValue(selectedDisplayName);

            RefreshDisplayList();
        }

        private void TxtSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            _filterSearch = TxtSearch.Text;
            RefreshDisplayList();
        }

        private void AreaListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // In mixed mode the row checkboxes set the flags, so a row selection must not clear
            // them.
            if (ChkMixed.IsChecked == true) return;  // 多选模式由 CheckBox 控制
            // Single mode: clear every flag, including areas hidden by the filter, then flag only
            // the selected row.
            foreach (var pg in _provinces)
                foreach (var a in pg.Areas)
                    a.IsSelected = false;
            if (AreaListView.SelectedItem is AreaListItem dispItem)
                dispItem.Item.IsSelected = true;
            UpdateSelectedDisplay();
        }

        // ListView 里的 CheckBox 勾选事件
        private void MixedCheck_Changed(object sender, RoutedEventArgs e) => UpdateSelectedDisplay();

        private void ChkMixed_Changed(object sender, RoutedEventArgs e)
        {
            // 清空所有勾选
            foreach (var pg in _provinces)
                foreach (var a in pg.Areas) a.IsSelected = false;
            AreaListView.SelectedItem = null;
            // Null checks allow this handler to run during XAML loading, before the named elements
            // are assigned.
            if (ChkSelectAllAreas != null) ChkSelectAllAreas.IsChecked = false;

            UpdateSelectAllHeader();
            // 列表项重新包装（序号 ↔ CheckBox 在数据模板中切换）
            RefreshDisplayList();
            UpdateSelectedDisplay();
        }

        // 全选/取消全选复选框
        private void ChkSelectAllAreas_Changed(object sender, RoutedEventArgs e)
        {
            // 仅在混合模式下响应（单选模式下该控件被折叠）
            if (ChkMixed.IsChecked != true) return;

            // Affects only the rows visible under the current filters; hidden areas keep their
            // flags.
            bool selectAll = ChkSelectAllAreas.IsChecked == true;
            foreach (var item in _displayAreas)
                item.Item.IsSelected = selectAll;
            // Re-reads all row bindings so each checkbox shows the new flag values.
            AreaListView.Items.Refresh();
            UpdateSelectedDisplay();
        }

        // 切换混合/单选模式时刷新表头序号/复选框
        private void UpdateSelectAllHeader()
        {
            // May run during XAML loading, before these elements exist.
            if (ChkSelectAllAreas == null || TxtAreaIndexHeader == null) return;
            bool mixed = ChkMixed.IsChecked == true;
            ChkSelectAllAreas.Visibility  = mixed ? Visibility.Visible  : Visibility.Collapsed;
            TxtAreaIndexHeader.Visibility = mixed ? Visibility.Collapsed : Visibility.Visible;
        }

        private void DisconnectAction_Changed(object sender, RoutedEventArgs e)
        {
            // A radio's Checked event can fire during XAML loading, before the panel is assigned.
            if (ReconnectPanel == null) return;
            ReconnectPanel.Visibility = RbAutoReconnect.IsChecked == true
                ? Visibility.Visible : Visibility.Collapsed;
        }

        private void ReconnectPlus_Click(object sender, RoutedEventArgs e)
        {
            // The buttons keep the count within 1–10.
            if (_reconnectCount < 10)
                TxtReconnectCount.Text = (++_reconnectCount).ToString();
        }

        private void ReconnectMinus_Click(object sender, RoutedEventArgs e)
        {
            if (_reconnectCount > 1)
                TxtReconnectCount.Text = (--_reconnectCount).ToString();
        }

        private void BtnAddProcess_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "可执行文件 (*.exe)|*.exe",
                Title  = "选择要关闭的程序"
            };
            if (dlg.ShowDialog() == true)
            {
                // Stores the bare file name with a lowercase ".exe" suffix. Example:
                // "C:\Apps\Foo.EXE" becomes "Foo.exe". The duplicate check compares exact strings.
                var exe = Path.GetFileNameWithoutExtension(dlg.FileName) + ".exe";
                if (!_killProcesses.Contains(exe))
                    _killProcesses.Add(exe);
            }
        }

        private void BtnRemoveProcess_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag carries the process name of its row.
            if (sender is Button btn && btn.Tag is string name)
                _killProcesses.Remove(name);
        }

        private async void BtnRenew_Click(object sender, RoutedEventArgs e)
        {
            // A confirmation is asked only while connected; when disconnected it returns straight
            // away.
            if (_isConnected && MessageBox.Show("返回会断开连接，确定吗？", "提示", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
                return;

            await ReturnToPortalAsync();
        }


        /// <summary>
        /// Switches the window to another VPN account and reloads its nodes. The original login
        /// credentials in _username/_password stay unchanged.
        /// </summary>
        public async void SetPortalAccount(string account, string password, int loginType, string expireAt, PortalWindow portalWindow)
        {
            PortalWindow        = portalWindow;
            _currentVpnUsername = account;
            _currentVpnPassword = password;
            _currentLoginType   = loginType;
            // Also sets the user info labels directly instead of calling LoadUserInfo.
            _currentExpireTime  = string.IsNullOrWhiteSpace(expireAt) ? "-" : expireAt;
            TxtUsername.Text    = account;
            TxtExpireTime.Text  = _currentExpireTime;
            TxtUserType.Text    = loginType == 3 ? "动态线路" : "静态线路";

            await LoadAreasAsync();
        }

        private void BtnLogout_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show("确定要退出登录吗？", "提示", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                // 默认仅保留用户名，避免下次自动填充 VPN 账号密码导致登录失败
                var freshSettings = _settingsSvc.Load();
                // The original login username and type are written, not the current VPN account.
                // The stored password changes only when remember-password is on.
                freshSettings.LastUsername  = _username;
                freshSettings.LastPassword  = _settings.RememberPassword ? _password : freshSettings.LastPassword;
                freshSettings.RememberPassword = _settings.RememberPassword;
                freshSettings.LoginType     = _loginType;
                _settingsSvc.Save(freshSettings);

                // The disconnect is not awaited, so the window can close before it finishes; the
                // flag is cleared so that Closing does not start a second disconnect.
                if (_isConnected)
                {
                    _ = _vpn.DisconnectAsync();
                    _isConnected = false;
                }

                // The portal window is closed and a new login window opened before this window
                // closes.
                PortalWindow?.Close();
                _notifyIcon.Visible = false;
                _notifyIcon.Dispose();
                new LoginWindow().Show();
                Close();
            }
        }


        public void ForceExitFromPortal()
        {
            // Set before Close, so code watching this flag sees the reason during the close.
            IsClosingFromPortal = true;
            // _isConnected is not cleared here, so MainWindow_Closing still runs its own awaited
            // disconnect before the window closes.
            if (_isConnected)
                _ = _vpn.DisconnectAsync();
            _notifyIcon.Visible = false;
            _notifyIcon.Dispose();
            Close();
        }

        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Lets the custom title bar drag the window while the left button is held.
            if (e.LeftButton == MouseButtonState.Pressed) DragMove();
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private async void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // With a portal window, the close button goes back to the portal instead of closing;
            // without one, it closes as usual.
            if (PortalWindow != null)
            {
                if (_isConnected && MessageBox.Show("返回会断开连接，确定吗？", "提示", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
                    return;

                await ReturnToPortalAsync();
                return;
            }

            Close();
        }


        private string GetSelectedProtocol()
        {
            // L2TP wins over SSTP if both are checked, and PPTP is the default when neither is.
            if (RbL2TP.IsChecked == true) return "L2TP";
            if (RbSSTP.IsChecked == true) return "SSTP";
            return "PPTP";
        }
        #endregion

        // ===== 内部类型：带序号的列表项 =====
        private class AreaListItem
        {
            /// <summary>
            /// One-based position within the current filtered list.
            /// </summary>
            public int    Index     { get; set; }
            public bool   IsMixed   { get; set; }
            public string DisplayName => Item.DisplayName;
            /// <summary>
            /// Ping values of zero or below show "-". Example: 35 shows "35ms".
            /// </summary>
            public string PingDisplay => Item.Area.Ping > 0 ? $"{Item.Area.Ping}ms" : "-";
            /// <summary>
            /// These two are opposites, so each row shows either the checkbox (mixed mode) or the
            /// number (single mode), never both.
            /// </summary>
            public Visibility CheckVisible => IsMixed ? Visibility.Visible   : Visibility.Collapsed;
            public Visibility IndexVisible => IsMixed ? Visibility.Collapsed : Visibility.Visible;
            /// <summary>
            /// The shared AreaItem from _provinces, so ticking a row sets the same object that
            /// BtnConnect_Click reads.
            /// </summary>
            public AreaItem Item { get; set; } = new();
        }
    }
}
