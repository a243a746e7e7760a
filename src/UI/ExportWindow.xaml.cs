/*
 * Drives a Revit add-in window that takes the user from sign-in (or self-registration and SMS
 * password reset) through choosing what to export, exporting the model and optional drawings into
 * a temporary folder, uploading them, and showing the resulting share link and QR code. Panels are
 * swapped by ShowPanel, and a shared _busy flag keeps login, registration, reset and export from
 * running twice at once. The export runs synchronously on the UI thread, so Report and
 * CheckExportCancellation pump the dispatcher to keep progress and the Cancel button responsive.
 * _cts, _tempDir and _closeAfterCancel tie OnExport to OnCancel, OnClose and OnClosed, and
 * AppSettings persists the session and the last chosen options between runs.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitLiteShare.Api;
using RevitLiteShare.Export;
using RevitLiteShare.Format;
using RevitLiteShare.Settings;
using RevitLiteShare.Util;

namespace RevitLiteShare.UI
{
    public partial class ExportWindow : Window
    {
        /// <summary>
        /// _rows holds every collected unit, host and links alike; _linkRows is the subset of
        /// non-host rows bound to the link list, and _hostRow is the host entry, or null when no
        /// host unit was collected.
        /// </summary>
        private ObservableCollection<UnitRow> _rows = new ObservableCollection<UnitRow>();
        private ObservableCollection<UnitRow> _linkRows = new ObservableCollection<UnitRow>();
        private ObservableCollection<LevelRow> _levelRows = new ObservableCollection<LevelRow>();
        private UnitRow _hostRow;
        private ShareApiClient _api;
        /// <summary>
        /// _cts is created fresh for each export and is what OnCancel, OnClose and OnClosed cancel;
        /// CheckExportCancellation treats a null source as not cancelled.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// _tempDir holds the current export's scratch folder; it is deleted in OnExport's finally
        /// block and, if still set, in OnClosed.
        /// </summary>
        private string _tempDir;
        /// <summary>
        /// _busy blocks re-entry: login, registration, password reset and export each return early
        /// while it is set, and closing the window while it is set turns into a cancel request.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// _closeAfterCancel is set when the user confirms closing during an export; OnExport's
        /// finally block then closes the window once the cancelled run has unwound.
        /// </summary>
        private bool _closeAfterCancel;
        /// <summary>
        /// _lastCancelPumpTicks is a Stopwatch timestamp of the last dispatcher pump in
        /// CheckExportCancellation; 0 means no pump has happened yet in this export.
        /// </summary>
        private long _lastCancelPumpTicks;

        // ---- 皮肤 ----
        private readonly bool _layered;

        /// <summary>打开插件先展示的皮肤 key：true = 渲染模型导出，false = dallanor-轻量化（默认）。</summary>
        private readonly bool _renderByDefault;
        /// <summary>
        /// The title depends only on _renderByDefault and is reused for the window caption, the
        /// login header and, with the username appended, the setup header.
        /// </summary>
        private string ExportTitle => _renderByDefault ? "渲染模型导出" : "dallanor-轻量化";

        private readonly Document _doc;
        private readonly UIDocument _uiDoc;
        /// <summary>
        /// _drawingRows are the leaf nodes flattened from _drawingRoots; the count and the export
        /// read the leaves, while select-all and clear act on the roots.
        /// </summary>
        private readonly List<DrawingSelectionNode> _drawingRows = new List<DrawingSelectionNode>();
        private List<DrawingSelectionNode> _drawingRoots = new List<DrawingSelectionNode>();
        /// <summary>
        /// _drawingResult keeps the last drawing export's outcome so ShowDone can report attached
        /// counts and warnings; it is reset to null at the start of each export.
        /// </summary>
        private DrawingExporter.Result _drawingResult;
        /// <summary>
        /// _active3DView is null unless the active view is a non-template 3D view; the active-view
        /// scope is disabled and rejected while it is null.
        /// </summary>
        private readonly View3D _active3DView;
        private readonly string _revitVersion;
        private readonly AppSettings _settings;
        private string _lastShareTitle;
        /// <summary>
        /// _downloadPassword is captured from the password box only when downloads are allowed, so
        /// it stays null otherwise and is passed that way to the upload.
        /// </summary>
        private string _downloadPassword;

        /// <summary>
        /// The reset-code and registration-code timers each drive a separate 60-second resend
        /// countdown on their own send button; ShowPanel stops each one when its panel is left.
        /// </summary>
        private DispatcherTimer _resetCodeTimer;
        private int _resetCodeCountdown;
        /// <summary>
        /// _verifyChannel is replaced by the server's verifyChannel in LoadRegisterOptionsAsync;
        /// any value other than sms shows the image captcha row.
        /// </summary>
        private string _verifyChannel = "captcha";
        /// <summary>
        /// _verifyId holds the id paired with the last loaded captcha image, or the id returned for
        /// an SMS request; it is cleared each time the registration page opens.
        /// </summary>
        private string _verifyId;
        private DispatcherTimer _codeTimer;
        private int _codeCountdown;

        /// <summary>
        /// Throws ArgumentNullException when uiDoc is null, before any Revit state is read. The
        /// theme palette and the layered-window preparation run here, before the window is first
        /// shown, while all control filling waits for the Loaded event.
        /// </summary>
        public ExportWindow(UIDocument uiDoc, string revitVersion, bool renderByDefault = false)
        {
            InitializeComponent();
            _renderByDefault = renderByDefault;
            Title = TitleText.Text = ExportTitle;
            _doc = uiDoc?.Document ?? throw new ArgumentNullException(nameof(uiDoc));
            _uiDoc = uiDoc;
            _active3DView = uiDoc.ActiveView as View3D;
            // A template 3D view is treated the same as having no 3D view open.
            if (_active3DView != null && _active3DView.IsTemplate) _active3DView = null;
            _revitVersion = revitVersion;
            _settings = AppSettings.Load();

            // 主题要在首帧前绑好皮肤资源。
            Chrome.ApplyPalette(this, IsDarkTheme());

            _layered = Chrome.PrepareBeforeShow(this);
            Loaded += OnLoadedInternal;
        }

        /// <summary>
        /// Fills the controls from saved settings, then either resumes a saved session straight
        /// into the setup panel or shows the login panel.
        /// </summary>
        private void OnLoadedInternal(object sender, RoutedEventArgs e)
        {
            Chrome.Paint(this, RootChrome, IsDarkTheme(), _layered);

            ServerBox.Text = _settings.ServerUrl;
            UsernameBox.Text = _settings.Username ?? "";
            // The saved level enum value is used directly as the combo box index.
            LevelBox.SelectedIndex = (int)_settings.Level;
            ScopeWholeRadio.IsChecked = _settings.ExportScope == ModelExportScope.WholeModel;
            ScopeLevelsRadio.IsChecked = _settings.ExportScope == ModelExportScope.SelectedLevels;
            ScopeViewRadio.IsChecked = _settings.ExportScope == ModelExportScope.Active3DView && _active3DView != null;
            // Falls back to whole-model scope when no radio ended up checked, for example when the
            // saved scope was the active 3D view but no usable 3D view is open now.
            if (!ScopeWholeRadio.IsChecked == true && ScopeLevelsRadio.IsChecked != true && ScopeViewRadio.IsChecked != true)
                ScopeWholeRadio.IsChecked = true;
            ScopeViewRadio.IsEnabled = _active3DView != null;
            ScopeViewUnavailableText.Visibility = _active3DView != null ? Visibility.Collapsed : Visibility.Visible;
            IncludeLinksBox.IsChecked = _settings.IncludeLinks;
            ExpiryBox.SelectedIndex = ExpiryDaysToIndex(_settings.ExpiresInDays);
            AllowDownloadBox.IsChecked = _settings.AllowDownload;
            DownloadPwPanel.Visibility = _settings.AllowDownload ? Visibility.Visible : Visibility.Collapsed;

            // 模板事件绑定晚于首帧
            Dispatcher.BeginInvoke(new Action(() => SyncPasswordPlaceholder(PasswordBox2)), DispatcherPriority.Loaded);

            // A saved session is reused only when the settings report a usable session, it is not
            // limited to account-only access, and the offline window has not lapsed; otherwise the
            // user signs in again.
            if (_settings.HasUsableSession && !_settings.AccountOnly && _settings.WithinOfflineWindow)
            {
                // 已登录：直接进入导出设置
                _api = new ShareApiClient(_settings.ServerUrl);
                _api.SetToken(_settings.Token);
                LoadUnitsAndShowSetup();
            }
            else
            {
                ShowLogin(null);
            }
        }

        /// <summary>
        /// Any exception while reading Revit's UI theme falls back to dark.
        /// </summary>
        private static bool IsDarkTheme()
        {
            try { return UIThemeManager.CurrentTheme == Autodesk.Revit.UI.UITheme.Dark; }
            catch { return true; }
        }

        /// <summary>
        /// Shows exactly one of the six panels and hides the switch-account button on the three
        /// sign-in-related ones. Stopping the countdown timers on leave means their Tick handlers
        /// stop updating the send buttons while another panel is showing.
        /// </summary>
        private void ShowPanel(FrameworkElement panel)
        {
            LoginPanel.Visibility = panel == LoginPanel ? Visibility.Visible : Visibility.Collapsed;
            PasswordResetPanel.Visibility = panel == PasswordResetPanel ? Visibility.Visible : Visibility.Collapsed;
            RegisterPanel.Visibility = panel == RegisterPanel ? Visibility.Visible : Visibility.Collapsed;
            SetupPanel.Visibility = panel == SetupPanel ? Visibility.Visible : Visibility.Collapsed;
            ProgressPanel.Visibility = panel == ProgressPanel ? Visibility.Visible : Visibility.Collapsed;
            DonePanel.Visibility = panel == DonePanel ? Visibility.Visible : Visibility.Collapsed;
            SwitchAccountButton.Visibility = panel == LoginPanel || panel == PasswordResetPanel || panel == RegisterPanel
                ? Visibility.Collapsed : Visibility.Visible;
            if (panel != RegisterPanel) _codeTimer?.Stop();
            if (panel != PasswordResetPanel) _resetCodeTimer?.Stop();
        }

        // ======================================================================
        // 登录
        // ======================================================================

        private void ShowLogin(string reason)
        {
            // A null or empty reason hides the notice bar; any other text is shown above the login
            // form.
            if (string.IsNullOrEmpty(reason))
            {
                SessionNotice.Visibility = Visibility.Collapsed;
            }
            else
            {
                SessionNoticeText.Text = reason;
                SessionNotice.Visibility = Visibility.Visible;
            }
            LoginError.Visibility = Visibility.Collapsed;
            // Resets the header because the setup panel appends the username to it.
            TitleText.Text = ExportTitle;
            ShowPanel(LoginPanel);
            // WPF 没有原生占位提示，空账号进窗就光标落在账号框；说明/错误提示留空。
            if (string.IsNullOrEmpty(UsernameBox.Text)) UsernameBox.Focus(); else PasswordBox2.Focus();
        }

        /// <summary>会话在导出途中过期（上传时）：清掉会话，回到登录页重新登录。</summary>
        private void HandleAuthFailure(ApiException ex)
        {
            // Clears the stored session and drops the API client so the next login builds a fresh
            // one; the password box is cleared so it must be typed again.
            _settings.ClearSession();
            _api?.Dispose();
            _api = null;
            PasswordBox2.Clear();
            ShowLogin(ex.Message + "（重新登录即可继续，导出的内容不会丢）");
        }

        private static bool IsAuthFailure(ApiException ex)
        {
            // Only 401 and 403 count as an expired session; OnExport reports any other API error
            // as a plain failure and returns to setup.
            return ex.Status == HttpStatusCode.Unauthorized || ex.Status == HttpStatusCode.Forbidden;
        }

        /// <summary>
        /// 深色密码框的占位提示：PasswordBox 没法用 Password 绑定到提示层的 Visibility，
        /// 只能在输入变化时手动同步。
        /// </summary>
        private void SyncPasswordPlaceholder(PasswordBox box)
        {
            // Returns while the template is not applied yet; the deferred calls at Loaded priority
            // run this again once it is.
            if (box?.Template == null) return;
            if (box.Template.FindName("PART_Placeholder", box) is FrameworkElement tb)
                tb.Visibility = box.Password.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void OnPasswordChanged(object sender, RoutedEventArgs e)
        {
            SyncPasswordPlaceholder(sender as PasswordBox);
        }

        // 高级：服务器设置默认收起
        private void OnToggleServer(object sender, RoutedEventArgs e)
        {
            // Toggles between shown and collapsed, and the button text always names the action the
            // next click will take.
            bool show = ServerPanel.Visibility != Visibility.Visible;
            ServerPanel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            ToggleServerButton.Content = show ? "收起服务器设置" : "服务器设置";
            if (show) ServerBox.Focus();
        }

        private void OnAllowDownloadChanged(object sender, RoutedEventArgs e)
        {
            DownloadPwPanel.Visibility = AllowDownloadBox.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            // Unticking download also wipes the download password, so a password typed earlier is
            // not carried into a later download-enabled export.
            if (AllowDownloadBox.IsChecked != true) DownloadPasswordBox.Clear();
        }

        private void OnSwitchAccount(object sender, RoutedEventArgs e)
        {
            // Switching account is refused during an export, because the running upload still uses
            // _api.
            if (_busy)
            {
                MessageBox.Show(this, "正在导出，请先等它完成或取消。", "dallanor-轻量化");
                return;
            }
            // The same session clean-up as HandleAuthFailure, but the login page opens with no
            // notice.
            _settings.ClearSession();
            _api?.Dispose();
            _api = null;
            PasswordBox2.Clear();
            ShowLogin(null);
        }

        // ======================================================================
        // 忘记密码 · 短信找回
        // ======================================================================

        private async void OnGoPasswordReset(object sender, RoutedEventArgs e)
        {
            // Puts the form into a disabled loading state before the server is asked whether SMS
            // reset is available; LoadPasswordResetOptionsAsync enables it again on success.
            PasswordResetError.Visibility = Visibility.Collapsed;
            PasswordResetUnavailable.Visibility = Visibility.Collapsed;
            PasswordResetLoading.Visibility = Visibility.Visible;
            PasswordResetForm.Visibility = Visibility.Visible;
            PasswordResetForm.IsEnabled = false;
            ResetCodeBox.Text = "";
            ResetPasswordBox.Clear();
            ResetConfirmPasswordBox.Clear();
            ResetSendCodeButton.Content = "获取验证码";
            ResetSendCodeButton.IsEnabled = true;
            string typed = (UsernameBox.Text ?? "").Trim();
            // The login name is copied into the phone box only when it is exactly 11 digits; a
            // 10-digit name, or one containing letters, leaves the box empty.
            ResetPhoneBox.Text = typed.Length == 11 && typed.All(char.IsDigit) ? typed : "";
            ShowPanel(PasswordResetPanel);
            Dispatcher.BeginInvoke(new Action(() =>
            {
                SyncPasswordPlaceholder(ResetPasswordBox);
                SyncPasswordPlaceholder(ResetConfirmPasswordBox);
            }), DispatcherPriority.Loaded);
            await LoadPasswordResetOptionsAsync();
        }

        private async Task LoadPasswordResetOptionsAsync()
        {
            try
            {
                // Uses a throwaway client built from the server box text, so it works before
                // sign-in and never touches _api.
                using (var api = new ShareApiClient((ServerBox.Text ?? "").Trim()))
                {
                    string raw = await api.GetPasswordResetOptionsAsync().ConfigureAwait(true);
                    // available must be literally true; a missing or non-boolean value counts as
                    // unavailable.
                    bool available = MiniJson.GetBool(raw, "available") == true;
                    // Falls back to a fixed number when the server sends no supportPhone.
                    string supportPhone = MiniJson.GetString(raw, "supportPhone") ?? "13800000000";
                    PasswordResetLoading.Visibility = Visibility.Collapsed;
                    if (!available)
                    {
                        PasswordResetForm.Visibility = Visibility.Collapsed;
                        PasswordResetUnavailableText.Text =
                            "短信找回暂未开通，请联系 " + supportPhone + " 协助重置密码。";
                        PasswordResetUnavailable.Visibility = Visibility.Visible;
                        return;
                    }
                }
                PasswordResetForm.IsEnabled = true;
                if (string.IsNullOrEmpty(ResetPhoneBox.Text)) ResetPhoneBox.Focus();
                else ResetCodeBox.Focus();
            }
            catch (Exception ex)
            {
                // Any failure, including a wrong server address, hides the form and shows the
                // error instead, leaving only the way back to login.
                PasswordResetLoading.Visibility = Visibility.Collapsed;
                PasswordResetForm.Visibility = Visibility.Collapsed;
                PasswordResetUnavailableText.Text = "无法连接服务器：" + ex.Message + "（请返回登录页检查服务器设置）";
                PasswordResetUnavailable.Visibility = Visibility.Visible;
            }
        }

        private async void OnSendResetCode(object sender, RoutedEventArgs e)
        {
            string phone = (ResetPhoneBox.Text ?? "").Trim();
            // The same 11-digit rule as the reset submit: length 11 and every character a digit.
            if (phone.Length != 11 || !phone.All(char.IsDigit))
            {
                ShowPasswordResetError("请先填写 11 位手机号");
                ResetPhoneBox.Focus();
                return;
            }
            PasswordResetError.Visibility = Visibility.Collapsed;
            ResetSendCodeButton.IsEnabled = false;
            ResetSendCodeButton.Content = "发送中…";
            try
            {
                using (var api = new ShareApiClient((ServerBox.Text ?? "").Trim()))
                    await api.RequestPasswordResetCodeAsync(phone).ConfigureAwait(true);
                ResetCodeBox.Focus();
                // The countdown starts only after the server accepted the request; on failure the
                // button is re-enabled at once.
                StartResetCodeCountdown(60);
            }
            catch (Exception ex)
            {
                ShowPasswordResetError(ex.Message);
                ResetSendCodeButton.IsEnabled = true;
                ResetSendCodeButton.Content = "获取验证码";
            }
        }

        /// <summary>
        /// Starting at 60 shows 60 straight away; each one-second tick decrements, so after 59
        /// ticks it reads 1, and the 60th tick reaches 0, stops the timer and re-enables the
        /// button. Any earlier timer is stopped first so two timers never decrement the shared
        /// counter.
        /// </summary>
        private void StartResetCodeCountdown(int seconds)
        {
            _resetCodeCountdown = seconds;
            _resetCodeTimer?.Stop();
            _resetCodeTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _resetCodeTimer.Tick += (s, e) =>
            {
                if (--_resetCodeCountdown <= 0)
                {
                    _resetCodeTimer.Stop();
                    ResetSendCodeButton.IsEnabled = true;
                    ResetSendCodeButton.Content = "重新获取";
                }
                else ResetSendCodeButton.Content = _resetCodeCountdown + " 秒";
            };
            ResetSendCodeButton.Content = seconds + " 秒";
            _resetCodeTimer.Start();
        }

        private void ShowPasswordResetError(string msg)
        {
            PasswordResetError.Text = msg;
            PasswordResetError.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Validates locally before calling the server: an 11-digit phone, a non-empty code, a
        /// password of 6 to 64 characters and a matching confirmation; a 5-character password stops
        /// at the length check.
        /// </summary>
        private async void OnResetPassword(object sender, RoutedEventArgs e)
        {
            if (_busy) return;
            PasswordResetError.Visibility = Visibility.Collapsed;
            string phone = (ResetPhoneBox.Text ?? "").Trim();
            string code = (ResetCodeBox.Text ?? "").Trim();
            string password = ResetPasswordBox.Password;
            if (phone.Length != 11 || !phone.All(char.IsDigit)) { ShowPasswordResetError("请填写 11 位手机号"); return; }
            if (string.IsNullOrEmpty(code)) { ShowPasswordResetError("请填写短信验证码"); return; }
            if (password.Length < 6 || password.Length > 64) { ShowPasswordResetError("密码需为 6–64 位"); return; }
            if (password != ResetConfirmPasswordBox.Password) { ShowPasswordResetError("两次输入的密码不一致"); return; }

            _busy = true;
            ResetPasswordButton.IsEnabled = false;
            ResetPasswordButton.Content = "正在重置…";
            try
            {
                string resultRaw;
                using (var api = new ShareApiClient((ServerBox.Text ?? "").Trim()))
                    resultRaw = await api.ResetPasswordAsync(phone, code, password).ConfigureAwait(true);

                // A successful reset ends any current session; the login form is then pre-filled
                // with the username returned by the server (or the phone when none comes back)
                // plus the new password, so one click signs in.
                _settings.ClearSession();
                _api?.Dispose();
                _api = null;
                UsernameBox.Text = MiniJson.GetString(resultRaw, "username") ?? phone;
                PasswordBox2.Password = password;
                ShowLogin("密码已重置。点「继续」即可使用新密码登录。");
            }
            catch (ApiException ex) { ShowPasswordResetError(ex.Message); }
            catch (Exception ex) { ShowPasswordResetError("重置失败：" + ex.Message); }
            finally
            {
                _busy = false;
                ResetPasswordButton.IsEnabled = true;
                ResetPasswordButton.Content = "重置密码";
            }
        }

        // ======================================================================
        // 注册
        // ======================================================================

        /// <summary>从登录页进注册页：先问服务器是否允许自助注册。</summary>
        private async void OnGoRegister(object sender, RoutedEventArgs e)
        {
            // Every field and the captcha id are cleared, so nothing typed on an earlier visit is
            // reused.
            RegisterError.Visibility = Visibility.Collapsed;
            RegPhoneBox.Text = "";
            RegCodeBox.Text = "";
            RegCaptchaBox.Text = "";
            RegPasswordBox.Clear();
            RegCompanyBox.Text = "";
            _verifyId = null;
            ShowPanel(RegisterPanel);
            Dispatcher.BeginInvoke(new Action(() => SyncPasswordPlaceholder(RegPasswordBox)), DispatcherPriority.Loaded);
            RegPhoneBox.Focus();
            await LoadRegisterOptionsAsync();
        }

        private void OnBackToLogin(object sender, RoutedEventArgs e) => ShowLogin(null);

        /// <summary>读套餐：看是否开放注册、试用额度文案、注册验证怎么做。</summary>
        private async System.Threading.Tasks.Task LoadRegisterOptionsAsync()
        {
            // Both verification rows stay hidden and the register button disabled until the plan
            // call succeeds, so a failed call leaves registration impossible from this page.
            SmsRow.Visibility = Visibility.Collapsed;
            CaptchaRow.Visibility = Visibility.Collapsed;
            RegisterButton.IsEnabled = false;
            try
            {
                using (var api = new ShareApiClient((ServerBox.Text ?? "").Trim()))
                {
                    string raw = await api.GetPlansRawAsync().ConfigureAwait(true);
                    // Only an explicit false closes registration; a missing allowRegister field is
                    // treated as open.
                    if (MiniJson.GetBool(raw, "allowRegister") == false)
                    {
                        ShowRegisterError("当前未开放自助注册，请联系我们开通账号");
                        return;
                    }
                    _verifyChannel = MiniJson.GetString(raw, "verifyChannel") ?? "captcha";
                    // Trial days default to 14 and the model count to 0 when the nested trial
                    // fields are missing.
                    int days = MiniJson.GetInt(raw, "trial", "days") ?? 14;
                    int maxModels = MiniJson.GetInt(raw, "trial", "maxModels") ?? 0;
                    RegisterSubtitle.Text = "注册即可免费试用 " + days + " 天，可导出 " + maxModels + " 个模型";
                }
                RegisterButton.IsEnabled = true;
                if (_verifyChannel == "sms") SmsRow.Visibility = Visibility.Visible;
                else { CaptchaRow.Visibility = Visibility.Visible; await LoadCaptchaAsync(); }
            }
            catch (Exception ex)
            {
                ShowRegisterError("连不上服务器：" + ex.Message + "（可在登录页的「服务器设置」里检查地址）");
            }
        }

        /// <summary>拉一张新的图形验证码（点图片重新拉）。</summary>
        private async System.Threading.Tasks.Task LoadCaptchaAsync()
        {
            try
            {
                using (var api = new ShareApiClient((ServerBox.Text ?? "").Trim()))
                {
                    var result = await api.RequestCaptchaAsync().ConfigureAwait(true);
                    // CaptchaId is the id paired with this image. It is sent back with the typed text
                    // when registering.
                    _verifyId = result.CaptchaId;
                    var bmp = new BitmapImage();
                    bmp.BeginInit();
                    // OnLoad decodes the whole image during EndInit, so the memory stream is not
                    // read afterwards; Freeze then makes the bitmap immutable.
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.StreamSource = new MemoryStream(result.Image);
                    bmp.EndInit();
                    bmp.Freeze();
                    CaptchaImage.Source = bmp;
                }
            }
            catch (Exception ex) { ShowRegisterError("验证码加载失败：" + ex.Message); }
        }

        private async void OnRefreshCaptcha(object sender, MouseButtonEventArgs e)
        {
            // The typed text belonged to the previous image, so it is cleared before a new one is
            // fetched.
            RegCaptchaBox.Clear();
            await LoadCaptchaAsync();
        }

        private async void OnSendCode(object sender, RoutedEventArgs e)
        {
            string phone = (RegPhoneBox.Text ?? "").Trim();
            // Only the length is checked here before the request is sent.
            if (phone.Length != 11) { ShowRegisterError("请先填写 11 位手机号"); RegPhoneBox.Focus(); return; }
            RegisterError.Visibility = Visibility.Collapsed;
            SendCodeButton.IsEnabled = false;
            SendCodeButton.Content = "发送中…";
            try
            {
                using (var api = new ShareApiClient((ServerBox.Text ?? "").Trim()))
                {
                    string raw = await api.RequestSmsCodeAsync(phone).ConfigureAwait(true);
                    // Stores the id returned by the server, or the phone when the response has
                    // none.
                    _verifyId = MiniJson.GetString(raw, "id") ?? phone;
                }
                RegCodeBox.Focus();
                StartCodeCountdown(60);
            }
            catch (Exception ex)
            {
                ShowRegisterError(ex.Message);
                SendCodeButton.IsEnabled = true;
                SendCodeButton.Content = "获取验证码";
            }
        }

        /// <summary>
        /// Mirrors StartResetCodeCountdown with its own counter and timer, so the two flows never
        /// share a countdown.
        /// </summary>
        private void StartCodeCountdown(int seconds)
        {
            _codeCountdown = seconds;
            _codeTimer?.Stop();
            _codeTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _codeTimer.Tick += delegate
            {
                if (--_codeCountdown <= 0)
                {
                    _codeTimer.Stop();
                    SendCodeButton.IsEnabled = true;
                    SendCodeButton.Content = "重新获取";
                }
                else SendCodeButton.Content = _codeCountdown + " 秒";
            };
            SendCodeButton.Content = seconds + " 秒";
            _codeTimer.Start();
        }

        private void ShowRegisterError(string msg)
        {
            RegisterError.Text = msg;
            RegisterError.Visibility = Visibility.Visible;
        }

        private async void OnRegister(object sender, RoutedEventArgs e)
        {
            if (_busy) return;
            RegisterError.Visibility = Visibility.Collapsed;
            string phone = (RegPhoneBox.Text ?? "").Trim();
            string pass = RegPasswordBox.Password;
            string company = (RegCompanyBox.Text ?? "").Trim();
            // The typed code comes from the SMS box or the captcha box, depending on the channel
            // read from the server.
            string typed = _verifyChannel == "sms" ? (RegCodeBox.Text ?? "").Trim() : (RegCaptchaBox.Text ?? "").Trim();
            if (phone.Length != 11) { ShowRegisterError("请填写 11 位手机号"); return; }
            if (pass.Length < 6) { ShowRegisterError("密码至少 6 位"); return; }
            if (string.IsNullOrEmpty(typed)) { ShowRegisterError("请填写验证码"); return; }
            // In sms mode the phone number is sent as the verification id; in captcha mode it is
            // the id paired with the image on screen, and a missing id means no image was loaded
            // yet.
            string verifyId = _verifyChannel == "sms" ? phone : _verifyId;
            if (string.IsNullOrEmpty(verifyId)) { ShowRegisterError("请先获取验证码"); return; }

            _busy = true;
            RegisterButton.IsEnabled = false;
            RegisterButton.Content = "注册中…";
            try
            {
                using (var api = new ShareApiClient((ServerBox.Text ?? "").Trim()))
                    await api.RegisterAsync(phone, pass, company, verifyId, typed).ConfigureAwait(true);
                // 注册成功回登录页，账号预填
                UsernameBox.Text = phone;
                // Pre-fills the new password so the user can sign in straight away from the login
                // panel.
                PasswordBox2.Password = pass;
                ShowLogin("注册成功，已开通试用。首次登录会提示绑定当前设备；每台电脑只能领取一次免费试用。");
            }
            catch (ApiException ex)
            {
                ShowRegisterError(ex.Message);
                if (_verifyChannel != "sms") await LoadCaptchaAsync();  // 图形验证码一次一换
            }
            catch (Exception ex) { ShowRegisterError("注册失败：" + ex.Message); }
            finally
            {
                _busy = false;
                RegisterButton.IsEnabled = true;
                RegisterButton.Content = "注册";
            }
        }

        private async void OnLogin(object sender, RoutedEventArgs e)
        {
            if (_busy) return;
            LoginError.Visibility = Visibility.Collapsed;
            string server = (ServerBox.Text ?? "").Trim();
            string user = (UsernameBox.Text ?? "").Trim();
            string pass = PasswordBox2.Password;
            if (string.IsNullOrEmpty(server) || string.IsNullOrEmpty(user) || string.IsNullOrEmpty(pass))
            {
                ShowLoginError("请填写服务器地址、账号和密码");
                return;
            }

            _busy = true;
            LoginButton.IsEnabled = false;
            LoginButton.Content = "正在登录…";
            try
            {
                // Any previous client is disposed and replaced with one bound to the server typed
                // now.
                _api?.Dispose();
                _api = new ShareApiClient(server);
                string machineCode = MachineCode.Get();
                string machineName = MachineCode.FriendlyName();

                LoginResult result;
                try
                {
                    // The first attempt never asks to bind the device.
                    result = await _api.LoginAsync(user, pass, machineCode, machineName, _revitVersion, false, CancellationToken.None).ConfigureAwait(true);
                }
                catch (ApiException ex) when (ex.Code == "DEVICE_BIND_REQUIRED")
                {
                    // The user must confirm binding; cancelling returns through the finally block,
                    // which restores the button and clears _busy. The confirmed retry passes true
                    // for binding, and any error it throws goes to the outer handlers, not to the
                    // sibling catch below.
                    var answer = MessageBox.Show(this,
                        ex.Message + "\n\n当前设备：" + machineName + "\n\n绑定后，即使卸载并重新安装插件，这台设备仍会被识别为已经领取过试用。\n\n是否绑定当前设备并继续？",
                        "绑定当前设备", MessageBoxButton.OKCancel, MessageBoxImage.Question);
                    if (answer != MessageBoxResult.OK) return;
                    LoginButton.Content = "正在绑定设备…";
                    result = await _api.LoginAsync(user, pass, machineCode, machineName, _revitVersion, true, CancellationToken.None).ConfigureAwait(true);
                }
                catch (ApiException ex) when (ex.Code == "TRIAL_DEVICE_ALREADY_USED" || ex.Code == "DEVICE_LIMIT_REACHED")
                {
                    // For these two codes the login is retried once with the final optional
                    // argument set to true; a second failure reaches the outer handlers.
                    result = await _api.LoginAsync(user, pass, machineCode, machineName, _revitVersion, false, CancellationToken.None, true).ConfigureAwait(true);
                }
                // The session is saved before the account-only check, so an account-only sign-in
                // is remembered but, through the AccountOnly test in OnLoadedInternal, never
                // resumes straight into export.
                _settings.ServerUrl = server;
                _settings.Username = user;
                _settings.Token = result.Token;
                _settings.TokenExpiresAt = result.TokenExpiresAt;
                _settings.OfflineUntil = result.License?.OfflineUntil;
                _settings.LicensePlan = result.License?.Plan;
                _settings.AccountOnly = result.AccountOnly;
                _settings.Save();

                // Account-only users stay on the login panel and get the account window as a modal
                // dialog.
                if (result.AccountOnly)
                {
                    // 登录了但套餐未开通
                    ShowLoginError((result.AuthorizationMessage ?? "当前账号需开通套餐") + "。开通后请重新登录。");
                    new AccountWindow { Owner = this }.ShowDialog();
                    return;
                }

                LoadUnitsAndShowSetup();
            }
            catch (ApiException ex)
            {
                // 超时一般是地址不对导致连不上，自动展开服务器设置方便改
                ShowLoginError(ex.Message);
                if (ex.Code == "TIMEOUT") ExpandServerPanel();
            }
            catch (Exception ex)
            {
                // Non-API failures, such as a malformed server address, always open the server
                // settings.
                ShowLoginError("无法连接服务器：" + ex.Message);
                ExpandServerPanel();
            }
            finally
            {
                _busy = false;
                LoginButton.IsEnabled = true;
                LoginButton.Content = "登录";
            }
        }

        /// <summary>把「服务器设置」自动展开一次（用户自己展开/收起后就不再干预）。</summary>
        private void ExpandServerPanel()
        {
            // Does nothing when the panel is already open, so it never collapses one the user
            // expanded.
            if (ServerPanel == null || ServerPanel.Visibility == Visibility.Visible) return;
            ServerPanel.Visibility = Visibility.Visible;
            ToggleServerButton.Content = "收起服务器设置";
        }

        private void ShowLoginError(string msg)
        {
            LoginError.Text = msg;
            LoginError.Visibility = Visibility.Visible;
        }

        // ======================================================================
        // 导出范围
        // ======================================================================

        /// <summary>
        /// 构建「待导出」列表：当前文件本身 + 所有链接模型，并读标高清单。
        /// 默认全部勾选。
        /// </summary>
        private void LoadUnitsAndShowSetup()
        {
            // Everything is cleared first because this runs again after every sign-in.
            _rows.Clear();
            _linkRows.Clear();
            _levelRows.Clear();
            _hostRow = null;
            try
            {
                // A unit flagged as host becomes _hostRow; every other unit goes to the link list.
                foreach (var u in ExportUnitCollector.Collect(_doc, _active3DView))
                {
                    var row = new UnitRow(u);
                    _rows.Add(row);
                    if (u.IsHost) _hostRow = row;
                    else _linkRows.Add(row);
                }

                // Levels are listed lowest elevation first.
                foreach (Level level in new FilteredElementCollector(_doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(x => x.Elevation))
                    _levelRows.Add(new LevelRow(level.Name, level.Elevation));
            }
            catch (Exception ex) { MessageBox.Show(this, "读取模型链接失败：" + ex.Message, "dallanor-轻量化"); }

            UnitList.ItemsSource = _linkRows;
            _drawingRows.Clear();
            // The drawing tree is rebuilt from the document on each call, and every leaf's change
            // event refreshes the count, so any selection change on a leaf updates the label.
            _drawingRoots = DrawingSelectionNode.Build(_doc, out string orgNote);
            _drawingRows.AddRange(_drawingRoots.SelectMany(r => r.Leaves()));
            foreach (var row in _drawingRows)
                row.PropertyChanged += (_, __) => UpdateDrawingCount();
            DrawingList.ItemsSource = _drawingRoots;
            DrawingOrganizationNote.Text = orgNote;
            UpdateDrawingCount();
            LevelList.ItemsSource = _levelRows;
            // With no levels the level scope is disabled, and a saved level scope falls back to
            // whole model.
            ScopeLevelsRadio.IsEnabled = _levelRows.Count > 0;
            if (_levelRows.Count == 0 && ScopeLevelsRadio.IsChecked == true)
                ScopeWholeRadio.IsChecked = true;
            if (_hostRow != null)
            {
                // The host row is always ticked; it is not in the link list, so the user cannot
                // untick it there.
                _hostRow.Selected = true;
                HostModelNameText.Text = _hostRow.Name;
                HostModelCountText.Text = _hostRow.CountText;
            }
            else
            {
                HostModelNameText.Text = _doc.Title;
                HostModelCountText.Text = "";
            }

            // Only loaded links are counted and enable the checkbox; the label tells apart links
            // that are all unloaded from a project with no links.
            int loadedLinks = _linkRows.Count(x => x.Unit.IsLoaded);
            IncludeLinksBox.IsEnabled = loadedLinks > 0;
            IncludeLinksBox.Content = loadedLinks > 0 ? "包含已载入的链接模型（" + loadedLinks + "）"
                : (_linkRows.Count > 0 ? "包含链接模型（链接均未载入）" : "包含链接模型（当前项目没有链接）");
            ApplyExportScopeState();
            // resetSelection true re-ticks every loaded link, so link selections from before this
            // reload are not kept.
            ApplyIncludeLinksState(resetSelection: true);

            TitleText.Text = ExportTitle + " · " + _settings.Username;
            // A share name already in the box is kept across reloads; only a blank box gets the
            // document-based default.
            if (string.IsNullOrWhiteSpace(ShareNameBox.Text))
                ShareNameBox.Text = AutoShareTitle(null);
            ShowPanel(SetupPanel);
        }

        /// <summary>
        /// Levels wins if it is checked, then the 3D view; anything else means whole model.
        /// </summary>
        private ModelExportScope SelectedExportScope
        {
            get
            {
                if (ScopeLevelsRadio.IsChecked == true) return ModelExportScope.SelectedLevels;
                if (ScopeViewRadio.IsChecked == true) return ModelExportScope.Active3DView;
                return ModelExportScope.WholeModel;
            }
        }

        private void OnExportScopeChanged(object sender, RoutedEventArgs e) => ApplyExportScopeState();

        private void OnIncludeDrawingsChanged(object sender, RoutedEventArgs e)
        {
            // Guarded because the handler can run while named elements are still null.
            if (DrawingSelectionPanel != null)
                DrawingSelectionPanel.Visibility = IncludeDrawingsBox.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        }

        private void UpdateDrawingCount()
        {
            int selected = _drawingRows.Count(r => r.Selected == true);
            // The 100 in the label matches the limit enforced in OnExport.
            DrawingSelectionCount.Text = "已选 " + selected + " / " + _drawingRows.Count + " 张（上限 100）";
        }

        private void OnSelectAllDrawings(object sender, RoutedEventArgs e)
        {
            foreach (var root in _drawingRoots) root.Selected = true;
        }

        private void OnClearDrawings(object sender, RoutedEventArgs e)
        {
            foreach (var root in _drawingRoots) root.Selected = false;
        }

        private void ApplyExportScopeState()
        {
            // Returns early while these named elements are still null, as checked-state handlers
            // can fire before they are assigned.
            if (LevelSelectionPanel == null || ScopeViewUnavailableText == null) return;
            var scope = SelectedExportScope;
            LevelSelectionPanel.Visibility = scope == ModelExportScope.SelectedLevels ? Visibility.Visible : Visibility.Collapsed;
            ScopeViewUnavailableText.Visibility = _active3DView == null ? Visibility.Visible : Visibility.Collapsed;
            // Each link row is told whether active-view scope is in force.
            foreach (var row in _linkRows) row.SetActiveViewScope(scope == ModelExportScope.Active3DView);
        }

        // ======================================================================
        // 链接模型包含／排除
        // ======================================================================

        private void OnIncludeLinksChanged(object sender, RoutedEventArgs e) => ApplyIncludeLinksState(resetSelection: true);

        /// <summary>
        /// 关掉「包含已载入的链接模型」时，下面那排复选框从界面上收起。
        /// resetSelection=true 时还会把各链接的勾选一并恢复到「已载入就选中」；
        /// 没载入的链接不勾选（它们本来就导不出来）。
        /// </summary>
        private void ApplyIncludeLinksState(bool resetSelection)
        {
            if (LinkListPanel == null) return;
            // Links count as included only when the box is both ticked and enabled, so with no
            // loaded links the list stays hidden even if the saved setting was ticked.
            bool include = IncludeLinksBox.IsChecked == true && IncludeLinksBox.IsEnabled;
            LinkListPanel.Visibility = include ? Visibility.Visible : Visibility.Collapsed;
            // With resetSelection false only the list's visibility changes.
            if (!resetSelection) return;
            // Unloaded links are never ticked here.
            foreach (var row in _linkRows) row.Selected = include && row.IsLoaded;
        }

        // ======================================================================
        // 导出 → 上传 → 分享
        // ======================================================================

        private async void OnExport(object sender, RoutedEventArgs e)
        {
            if (_busy) return;
            var scope = SelectedExportScope;
            // Validation happens before any state changes: levels for level scope, an open 3D view
            // for view scope, then drawings, then at least one model.
            if (scope == ModelExportScope.SelectedLevels && !_levelRows.Any(x => x.Selected))
            {
                MessageBox.Show(this, "请至少选择一个要导出的标高", "dallanor-轻量化");
                return;
            }
            if (scope == ModelExportScope.Active3DView && _active3DView == null)
            {
                MessageBox.Show(this, "局部三维导出需要先在 Revit 中打开一个三维视图", "dallanor-轻量化");
                return;
            }
            // Only rows that are both ticked and loaded count; the host row was ticked by
            // LoadUnitsAndShowSetup.
            var selected = _rows.Where(r => r.Selected && r.IsLoaded).ToList();
            var drawingSelected = IncludeDrawingsBox.IsChecked == true
                ? _drawingRows.Where(r => r.Selected == true).Select(r => r.Id).ToList()
                : new List<ElementId>();
            // With drawings ticked, zero or more than 100 selected items is refused, e.g. 101
            // stops here.
            if (IncludeDrawingsBox.IsChecked == true && (drawingSelected.Count == 0 || drawingSelected.Count > 100))
            {
                MessageBox.Show(this, "请勾选 1～100 张图纸或视图。", "dallanor-轻量化");
                return;
            }
            if (selected.Count == 0)
            {
                MessageBox.Show(this, "请至少勾选一个要导出的模型", "dallanor-轻量化");
                return;
            }

            // From here on the finally block owns clean-up: it clears _busy, deletes _tempDir and
            // honours a close requested during the run.
            _busy = true;
            _cts = new CancellationTokenSource();
            _tempDir = ExportService.CreateTempDirectory();
            ShowPanel(ProgressPanel);
            ProgressBarMain.Value = 0;
            CancelButton.IsEnabled = true;
            CancelButton.Content = "取消";
            // Resetting to 0 makes the first cancellation check pump the dispatcher immediately.
            _lastCancelPumpTicks = 0;

            // 导出在 Revit 主线程（API 上下文）执行
            var exportOptions = new ExportOptions
            {
                RenderByDefault = _renderByDefault,
                Level = (LightweightLevel)Math.Max(0, LevelBox.SelectedIndex),
                Scope = scope,
                SelectedLevels = _levelRows.Where(x => x.Selected)
                    .Select(x => new ExportLevelSelection { Name = x.Name, HostElevationFeet = x.ElevationFeet })
                    .ToList(),
                ActiveViewId = scope == ModelExportScope.Active3DView ? _active3DView.Id : ElementId.InvalidElementId
            };
            // Only a 3D-view export with an active section box passes that box on; its transform,
            // min and max are copied as given, and a null box leaves the scope box unset.
            if (scope == ModelExportScope.Active3DView && _active3DView.IsSectionBoxActive)
            {
                var box = _active3DView.GetSectionBox();
                if (box != null)
                {
                    exportOptions.ScopeBoxTransform = box.Transform;
                    exportOptions.ScopeBoxMin = box.Min;
                    exportOptions.ScopeBoxMax = box.Max;
                }
            }
            // The saved level is the one cast from the combo index, where an empty selection (-1)
            // was clamped to 0.
            _settings.Level = exportOptions.Level;
            _settings.ExportScope = exportOptions.Scope;
            _settings.IncludeLinks = IncludeLinksBox.IsChecked == true;
            // Expiry is stored as days through the index table at the end of the file, and the
            // upload reads it back from these settings.
            _settings.ExpiresInDays = IndexToExpiryDays(ExpiryBox.SelectedIndex);
            _settings.AllowDownload = AllowDownloadBox.IsChecked == true;
            _downloadPassword = _settings.AllowDownload ? DownloadPasswordBox.Password : null;
            _settings.Save();

            List<ExportedUnit> exported;
            try
            {
                ProgressTitle.Text = "正在导出模型";
                // The extraction blocks this thread until done; Report and CheckExportCancellation
                // are its callbacks, and they are what keep the window repainting and the Cancel
                // button clickable meanwhile.
                exported = ExportService.ExtractAndWrite(
                    _doc, _rows.Select(r => r.Unit).ToList(), exportOptions, _tempDir,
                    Report, CheckExportCancellation);

                // A cancelled extraction returns to setup without uploading; the finally block
                // still removes the temp folder.
                if (_cts.IsCancellationRequested) { BackToSetup(); return; }

                var usable = exported.Where(x => x.Error == null).ToList();
                // All or nothing: a single failed unit, or no output at all, stops before any
                // upload, e.g. two of three units succeeding still aborts and lists the failed
                // one.
                if (usable.Count != exported.Count || usable.Count == 0)
                {
                    var failed = string.Join("\n", exported.Where(x => x.Error != null).Select(x => "· " + x.Unit.Name + "：" + x.Error));
                    MessageBox.Show(this, "模型提取不完整，已停止上传和分享：\n" + failed, "dallanor-轻量化");
                    BackToSetup();
                    return;
                }

                _drawingResult = null;
                if (drawingSelected.Count > 0)
                {
                    ProgressTitle.Text = "正在导出图纸与视图";
                    // The result is created before the try so the catch below has a Requested
                    // count and a Warnings list to fill even if Export throws.
                    _drawingResult = new DrawingExporter.Result { Requested = drawingSelected.Count };
                    try
                    {
                        _drawingResult = DrawingExporter.Export(
                            _uiDoc, drawingSelected, _tempDir, Report, CheckExportCancellation);
                        // Drawings go into one unit's package: the host if present, else the first
                        // usable unit, and its recorded file size is replaced by the value
                        // DrawingBundle.Append returns.
                        var host = usable.FirstOrDefault(x => x.Unit.IsHost) ?? usable[0];
                        host.Stats.FileSize = DrawingBundle.Append(host.BimsPath, _drawingResult.Drawings);
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception drawingEx)
                    {
                        // Any drawing failure other than cancellation becomes warnings naming each
                        // still-ticked drawing, and the 3D share goes ahead; cancellation is
                        // rethrown to the outer handler, which returns to setup.
                        _drawingResult.Drawings.Clear();
                        _drawingResult.Warnings.Add("图纸附加失败，已保留完整三维模型：" + drawingEx.Message);
                        foreach (var drawing in _drawingRows.Where(r => r.Selected == true))
                            _drawingResult.Warnings.Add("· 本次未附加：" + drawing.Name);
                        Diag.Log(drawingEx, "图纸阶段保底分享");
                    }
                    // The report is saved whether or not the drawing step failed.
                    _drawingResult.SaveReport(_doc.Title);
                    if (_cts.IsCancellationRequested) { BackToSetup(); return; }
                }

                ProgressTitle.Text = "正在上传";
                string title = BuildShareTitle(usable);
                // Kept for the QR caption that ShowDone sets.
                _lastShareTitle = title;
                // The upload observes _cts.Token, so Cancel during upload ends in the
                // OperationCanceledException handler.
                var share = await ExportService.UploadAndShareAsync(
                    _api, usable, title,
                    _settings.ExpiresInDays, _settings.AllowDownload, _downloadPassword, _revitVersion,
                    Report, _cts.Token,
                    // 项目身份随上传带上去给服务端回填。
                    IssueCapture.ProjectKeyOf(_doc), IssueCapture.ProjectNameOf(_doc)).ConfigureAwait(true);

                ShowDone(share, exported);
            }
            catch (OperationCanceledException) { BackToSetup(); }
            catch (ApiException ex) when (IsAuthFailure(ex)) { HandleAuthFailure(ex); }
            catch (ApiException ex) { MessageBox.Show(this, Diag.Log(ex, "上传与分享"), "dallanor-轻量化"); BackToSetup(); }
            catch (Exception ex) { MessageBox.Show(this, "导出失败：" + Diag.Log(ex, "导出流程"), "dallanor-轻量化"); BackToSetup(); }
            finally
            {
                _busy = false;
                ExportService.CleanupTemp(_tempDir);
                _tempDir = null;
                // Closing waits until here so the window is not torn down while the export or
                // upload still uses its controls.
                if (_closeAfterCancel)
                {
                    _closeAfterCancel = false;
                    Close();
                }
            }
        }

        /// <summary>
        /// The ratio is clamped to 0..1, e.g. 1.2 shows as 1 and -0.1 as 0. The empty Invoke at
        /// Background priority lets the dispatcher first run pending higher-priority work such as
        /// rendering and input, so progress repaints during the blocking export.
        /// </summary>
        private void Report(string text, double ratio)
        {
            ProgressDetail.Text = text;
            ProgressBarMain.Value = Math.Max(0, Math.Min(1, ratio));
            Dispatcher.Invoke(() => { }, DispatcherPriority.Background);
        }

        private bool CheckExportCancellation()
        {
            // With no source it reports false; once cancelled it returns true without pumping.
            if (_cts == null || _cts.IsCancellationRequested) return _cts?.IsCancellationRequested == true;
            long now = Stopwatch.GetTimestamp();
            // Pumps the dispatcher at most once per 0.05 s, so a Cancel click is noticed without a
            // pump on every check; e.g. two checks 10 ms apart pump only once.
            if (_lastCancelPumpTicks == 0 || (now - _lastCancelPumpTicks) / (double)Stopwatch.Frequency >= 0.05)
            {
                _lastCancelPumpTicks = now;
                Dispatcher.Invoke(() => { }, DispatcherPriority.Background);
            }
            return _cts.IsCancellationRequested;
        }

        private string BuildShareTitle(List<ExportedUnit> usable)
        {
            // A non-blank name typed by the user always wins.
            string custom = (ShareNameBox.Text ?? "").Trim();
            if (!string.IsNullOrEmpty(custom)) return custom;
            // 只导出了一个链接模型时用它的名字；否则用当前文件名。
            return AutoShareTitle(usable.Count == 1 ? usable[0].Unit.Name : null);
        }

        /// <summary>
        /// Strips a trailing .rvt in any case, e.g. Tower.RVT becomes Tower; other titles are used
        /// unchanged, and a null document gives the fixed default.
        /// </summary>
        private string AutoShareTitle(string singleUnitName)
        {
            if (!string.IsNullOrWhiteSpace(singleUnitName)) return singleUnitName;
            string title = _doc?.Title ?? "模型";
            if (title.EndsWith(".rvt", StringComparison.OrdinalIgnoreCase))
                title = title.Substring(0, title.Length - 4);
            return title;
        }

        /// <summary>二维码地址优先拼当前配置的服务器地址 —— 工地掏手机扫码时，绝不能
        /// 把「我这边能通的地址」当成人人都扫得到的地址。</summary>
        private string ResolveQrUrl(ShareResult share)
        {
            // Trailing slashes are removed from the configured server before the relative QrPath
            // is appended; without both a QrPath and a server, the absolute QrUrl from the
            // response is used, which may be null.
            if (!string.IsNullOrEmpty(share?.QrPath) && !string.IsNullOrEmpty(_settings.ServerUrl))
                return _settings.ServerUrl.TrimEnd('/') + share.QrPath;
            return share?.QrUrl;
        }

        /// <summary>二维码是整张 PNG，本身就带白底；拿到即上屏，失败就静默不显示。
        /// 超时设得短一些。</summary>
        private async void LoadQrAsync(string qrUrl)
        {
            // 新一轮分享一拿到结果就要把上一轮的图清掉再重新拉，免得新链接配着上一次的二维码。
            QrPanel.Visibility = Visibility.Collapsed;
            // No URL means no QR at all, since the panel was hidden just above.
            if (string.IsNullOrEmpty(qrUrl)) return;
            try
            {
                byte[] bytes;
                // A fresh client with an 8-second timeout; any failure, the timeout included, is
                // swallowed by the catch below.
                using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) })
                    bytes = await http.GetByteArrayAsync(qrUrl).ConfigureAwait(true);
                if (bytes == null || bytes.Length == 0) return;
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.StreamSource = new MemoryStream(bytes);
                bmp.EndInit();
                bmp.Freeze();
                QrImage.Source = bmp;
                QrPanel.Visibility = Visibility.Visible;
            }
            catch { /* 名片视觉锦上添花，取不到就不显示 */ }
        }

        private void SaveQrCard(FrameworkElement card, string suggestedName)
        {
            // A card with zero width has not been laid out and cannot be rendered, so nothing
            // happens.
            if (card == null || card.ActualWidth <= 0) return;
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "PNG 图片|*.png",
                FileName = SanitizeFileName(suggestedName) + " 二维码.png",
                Title = "保存二维码"
            };
            if (dlg.ShowDialog(this) != true) return;
            try
            {
                // Renders at four times the on-screen size at 384 DPI, rounding fractions up, e.g.
                // a 200 by 250 card becomes an 800 by 1000 pixel PNG.
                int w = (int)Math.Ceiling(card.ActualWidth * 4);
                int h = (int)Math.Ceiling(card.ActualHeight * 4);
                var bmp = new RenderTargetBitmap(w, h, 96 * 4, 96 * 4, System.Windows.Media.PixelFormats.Pbgra32);
                bmp.Render(card);
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bmp));
                using (var fs = System.IO.File.Create(dlg.FileName)) encoder.Save(fs);
                SaveQrButton.Content = "已保存";
                // The confirmation label reverts after 1.8 s; the timer stops itself on its first
                // tick.
                var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.8) };
                timer.Tick += (_, __) => { SaveQrButton.Content = "保存二维码"; timer.Stop(); };
                timer.Start();
            }
            catch (Exception ex) { MessageBox.Show(this, "保存失败：" + ex.Message, "dallanor-轻量化"); }
        }

        /// <summary>
        /// Every character that Path.GetInvalidFileNameChars lists becomes an underscore, e.g.
        /// A/B:C becomes A_B_C; a blank input or an empty trimmed result falls back to the default
        /// name.
        /// </summary>
        private static string SanitizeFileName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return "分享";
            var sb = new System.Text.StringBuilder(name.Length);
            char[] bad = Path.GetInvalidFileNameChars();
            foreach (char ch in name) sb.Append(Array.IndexOf(bad, ch) >= 0 ? '_' : ch);
            string cleaned = sb.ToString().Trim();
            return cleaned.Length == 0 ? "分享" : cleaned;
        }

        private void OnSaveQr(object sender, RoutedEventArgs e)
        {
            SaveQrCard(QrCard, QrCaption.Text);
        }

        /// <summary>
        /// Builds the summary from successful units only, plus a notes block that stays hidden when
        /// there is nothing to report.
        /// </summary>
        private void ShowDone(ShareResult share, List<ExportedUnit> exported)
        {
            LinkBox.Text = share.Url;
            QrCaption.Text = _lastShareTitle ?? "";
            // LoadQrAsync is async void, so the image arrives later; it first hides any QR left
            // from a previous share.
            LoadQrAsync(ResolveQrUrl(share));

            var usable = exported.Where(x => x.Error == null).ToList();
            int elements = usable.Sum(x => x.Stats?.ElementCount ?? 0);
            // Sizes are summed in bytes and shown in MB, e.g. 5,242,880 bytes shows as 5.0 MB.
            long size = usable.Sum(x => x.Stats?.FileSize ?? 0);
            double extract = usable.Sum(x => x.ExtractSeconds);
            double pack = usable.Sum(x => x.PackSeconds);
            DoneSummary.Text = usable.Count + " 个模型 · " + elements.ToString("N0") + " 个构件 · "
                + (size / 1024.0 / 1024.0).ToString("0.0") + " MB"
                + "\n本地处理 " + FormatDuration(extract + pack)
                + "（提取 " + FormatDuration(extract) + " · 打包 " + FormatDuration(pack) + "）"
                // 按这次实际选的到期时间写。
                + (share.ExpiresAt.HasValue
                    ? "\n" + share.ExpiresAt.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm") + " 到期"
                    : "\n有效期随账号授权"); // 永久/null 不渲染成 1970

            var notes = new List<string>();
            if (_drawingResult != null)
            {
                notes.Add("图纸／视图：已附加 " + _drawingResult.Drawings.Count + " / " + _drawingResult.Requested + " 张。"
                    + "三维模型已正常分享。");
                notes.AddRange(_drawingResult.Warnings);
                if (_drawingResult.ReportPath != null) notes.Add("完整说明已保存：" + _drawingResult.ReportPath);
            }
            // 主动剔除的 DWG/DXF/DGN 导入底图数量。
            int skippedCad = usable.Sum(x => x.SkippedImportedCad);
            if (skippedCad > 0)
                notes.Add("已排除 " + skippedCad.ToString("N0") + " 个 DWG/DXF/DGN 导入底图，避免二维平面或立面在模型四周形成悬空碎片；RVT 链接模型均保留。");
            var failed = exported.Where(x => x.Error != null).ToList();
            if (failed.Count > 0)
                notes.Add("以下模型未能导出：\n" + string.Join("\n", failed.Select(x => "· " + x.Unit.Name + "：" + x.Error)));
            // 取不到几何的构件按类别汇总。
            var noGeometryByCategory = new Dictionary<string, int>();
            foreach (var u in usable)
                if (u.NoGeometryByCategory != null)
                    foreach (var kv in u.NoGeometryByCategory)
                    {
                        // Counts for the same category from different units are summed;
                        // TryGetValue leaves have at 0 for a category not seen yet.
                        noGeometryByCategory.TryGetValue(kv.Key, out int have);
                        noGeometryByCategory[kv.Key] = have + kv.Value;
                    }
            if (noGeometryByCategory.Count > 0)
            {
                // 按数量倒序，取前 5 类 —— 全列出来弹窗会长到屏幕外。
                var top = noGeometryByCategory.OrderByDescending(kv => kv.Value).Take(5).Select(kv => kv.Key + " " + kv.Value);
                // The total counts every category, not just the five listed.
                notes.Add("有 " + noGeometryByCategory.Values.Sum().ToString("N0") + " 个构件取不到任何几何：" + string.Join("、", top)
                    + "。某一类几乎全军覆没时，多半是这类族在当前详细程度下只有符号表示。");
            }
            int recoveredSubRegions = usable.Sum(x => x.RecoveredSiteSubRegions);
            if (recoveredSubRegions > 0)
                notes.Add("已从母地形表面恢复 " + recoveredSubRegions.ToString("N0") + " 个链接模型中的地形子面域。");
            int missingSubRegions = usable.Sum(x => x.MissingSiteSubRegions);
            if (missingSubRegions > 0)
                notes.Add("仍有 " + missingSubRegions.ToString("N0") + " 个地形子面域无法读取几何；请把诊断信息发给供应商继续定位。");
            // 覆写 / 兜底着色分开统计。
            int byOverride = usable.Sum(x => x.ColoredByOverride);
            int byFallback = usable.Sum(x => x.ColoredByFallback);
            // The colour-source note appears only when at least one of the two counts is non-zero,
            // and lists only the non-zero parts.
            if (byOverride + byFallback > 0)
            {
                var parts = new List<string>();
                if (byOverride > 0) parts.Add(byOverride.ToString("N0") + " 个取自视图过滤器/替换");
                if (byFallback > 0) parts.Add(byFallback.ToString("N0") + " 个取自系统类型或类别");
                notes.Add("颜色来源：" + string.Join("，", parts));
            }
            if (notes.Count > 0)
            {
                FailedNote.Text = string.Join("\n\n", notes);
                // A resource reference keeps the colour following the theme palette; the danger
                // brush is used only when some unit failed.
                FailedNote.SetResourceReference(TextBlock.ForegroundProperty,
                    failed.Count > 0 ? "DangerBrush" : "MutedBrush");
                FailedNote.Visibility = Visibility.Visible;
            }
            else FailedNote.Visibility = Visibility.Collapsed;
            ShowPanel(DonePanel);
        }

        private static string FormatDuration(double seconds)
        {
            // 45.25 gives "45.3 秒", and a negative value gives "0.0 秒". 125 gives "2 分 05 秒".
            // From 59.95 on, "0.0" would show 60.0, so the minute form takes over there.
            if (seconds < 59.95) return Math.Max(0, seconds).ToString("0.0") + " 秒";
            // Rounds to whole seconds first, so 59.95 becomes 60 and shows 1 分 00 秒, and 119.6
            // becomes 120 and shows 2 分 00 秒.
            double whole = Math.Round(seconds, MidpointRounding.AwayFromZero);
            return Math.Floor(whole / 60).ToString("0") + " 分 " + (whole % 60).ToString("00") + " 秒";
        }

        private void BackToSetup() => ShowPanel(SetupPanel);

        /// <summary>
        /// Only requests cancellation: extraction stops at its next CheckExportCancellation call
        /// and the upload when it observes the token, after which OnExport returns to setup.
        /// </summary>
        private void OnCancel(object sender, RoutedEventArgs e)
        {
            _cts?.Cancel();
            CancelButton.IsEnabled = false;
            CancelButton.Content = "正在取消";
            ProgressDetail.Text = "正在取消，等待当前构件处理结束";
        }

        private void OnBack(object sender, RoutedEventArgs e) => ShowPanel(SetupPanel);

        private void OnCopyLink(object sender, RoutedEventArgs e)
        {
            try
            {
                // If the clipboard call throws, the link is selected and focused instead so it can
                // be copied by hand.
                System.Windows.Clipboard.SetText(LinkBox.Text ?? "");
                CopyButton.Content = "已复制";
                var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.6) };
                timer.Tick += (s2, e2) => { CopyButton.Content = "复制链接"; timer.Stop(); };
                timer.Start();
            }
            catch { LinkBox.SelectAll(); LinkBox.Focus(); }
        }

        private void OnOpenLink(object sender, RoutedEventArgs e)
        {
            try
            {
                string url = LinkBox.Text;
                // UseShellExecute hands the URL to the shell, which opens the default browser; a
                // blank link does nothing.
                if (!string.IsNullOrWhiteSpace(url)) Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex) { MessageBox.Show(this, "无法打开浏览器：" + ex.Message, "dallanor-轻量化"); }
        }

        private void OnMinimize(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void OnClose(object sender, RoutedEventArgs e)
        {
            // During an export, closing becomes a confirmed cancel; the actual Close happens in
            // OnExport's finally block.
            if (_busy)
            {
                if (MessageBox.Show(this, "正在导出，确定要中断吗？", "dallanor-轻量化", MessageBoxButton.OKCancel) != MessageBoxResult.OK) return;
                _cts?.Cancel();
                _closeAfterCancel = true;
                CancelButton.IsEnabled = false;
                CancelButton.Content = "正在取消";
                ProgressDetail.Text = "正在取消，等待当前构件处理结束";
                return;
            }
            Close();
        }

        protected override void OnClosed(EventArgs e)
        {
            // Cancels any running export, disposes the API client and removes a temp folder still
            // left over.
            _cts?.Cancel();
            _api?.Dispose();
            if (_tempDir != null) ExportService.CleanupTemp(_tempDir);
            base.OnClosed(e);
        }

        /// <summary>
        /// Days map to combo indices 7 to 0, 90 to 2, 0 to 3, and anything else to 1, e.g. a saved
        /// 45 loads as index 1.
        /// </summary>
        private static int ExpiryDaysToIndex(int days)
            => days == 7 ? 0 : days == 90 ? 2 : days == 0 ? 3 : 1;

        /// <summary>
        /// The reverse map; index 1 and any unexpected index give 30, so a saved 45 is written back
        /// as 30 on the next export.
        /// </summary>
        private static int IndexToExpiryDays(int index)
            => index == 0 ? 7 : index == 2 ? 90 : index == 3 ? 0 : 30;
    }
}
