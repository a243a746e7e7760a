/*
 * Shows the signed-in user's license, the plans on sale and their order history, and lets them
 * create an order, submit a payment note for a pending order, or delete an order. ReloadAsync is
 * the hub: it rebuilds the API client from saved settings, fetches one billing JSON string and
 * hands that same string to three render methods that fill the bound collections and text. Every
 * successful action ends by calling ReloadAsync again, so the screen always reflects the server.
 * RenderOrders sets _pendingOrderId, which OnMarkPaid then relies on, and ShowStatus and a
 * successful reload switch between the status text and Body so only one is visible.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RevitLiteShare.Api;
using RevitLiteShare.Settings;
using RevitLiteShare.Util;

namespace RevitLiteShare.UI
{
    /// <summary>授权、套餐与订单：看有效期与配额，买套餐，并提交付款申请。</summary>
    public partial class AccountWindow : Window
    {
        /// <summary>
        /// Loaded once in the constructor; ReloadAsync reads the session, server URL and token from
        /// it, and a 401 clears the session through it.
        /// </summary>
        private readonly AppSettings _settings;
        /// <summary>
        /// Null until the first reload with a usable session, then replaced on every reload; the
        /// action handlers return silently while it is null.
        /// </summary>
        private ShareApiClient? _api;
        private readonly ObservableCollection<PlanRow> _plans = new();
        private readonly ObservableCollection<OrderRow> _orders = new();
        /// <summary>
        /// Result of PrepareBeforeShow, computed before the window is shown and handed to
        /// Chrome.Paint on Loaded.
        /// </summary>
        private readonly bool _layered;
        /// <summary>
        /// Id of the first order in the latest render whose status is neither paid nor cancelled;
        /// null when there is none.
        /// </summary>
        private string? _pendingOrderId;

        public AccountWindow()
        {
            InitializeComponent();
            _settings = AppSettings.Load();
            PlanList.ItemsSource = _plans;
            OrderList.ItemsSource = _orders;
            Chrome.ApplyPalette(this, IsDarkTheme());
            // Must run in the constructor, because WPF only lets AllowsTransparency change before
            // a window is shown.
            _layered = Chrome.PrepareBeforeShow(this);
            Loaded += OnLoadedInternal;
        }

        private async void OnLoadedInternal(object sender, RoutedEventArgs e)
        {
            Chrome.Paint(this, RootChrome, IsDarkTheme(), _layered);
            await ReloadAsync();
        }

        private static bool IsDarkTheme()
        {
            // Any exception while reading the Revit theme falls back to the dark palette.
            try { return Autodesk.Revit.UI.UIThemeManager.CurrentTheme == Autodesk.Revit.UI.UITheme.Dark; }
            catch { return true; }
        }

        private async Task ReloadAsync()
        {
            // Without a usable session no request is made and any existing client is left as it
            // is.
            if (!_settings.HasUsableSession)
            {
                ShowStatus("尚未登录。请先在「导出并分享」里登录。");
                return;
            }
            ShowStatus("正在加载…");
            try
            {
                // Each reload disposes the previous client and builds a new one, so a changed
                // server URL or token takes effect.
                _api?.Dispose();
                _api = new ShareApiClient(_settings.ServerUrl);
                _api.SetToken(_settings.Token);
                var json = await _api.GetBillingRawAsync();

                RenderLicense(json);
                RenderPlans(json);
                RenderOrders(json);

                StatusText.Visibility = Visibility.Collapsed;
                Body.Visibility = Visibility.Visible;
            }
            catch (ApiException ex) when (ex.Status == HttpStatusCode.Unauthorized || ex.Status == HttpStatusCode.Forbidden)
            {
                // Only 401 clears the saved session; 403 keeps it, and both show the re-login
                // hint.
                if (ex.Status == HttpStatusCode.Unauthorized) _settings.ClearSession();
                ShowStatus(ex.Message + "\n\n如需续费，请先在「导出并分享」里重新登录。");
            }
            catch (Exception ex)
            {
                ShowStatus("加载失败：" + ex.Message);
            }
        }

        private void RenderLicense(string json)
        {
            string planName = MiniJson.GetString(json, "license", "planName") ?? "无授权";
            string? expiresAt = MiniJson.GetString(json, "license", "expiresAt");
            int? maxModels = MiniJson.GetInt(json, "license", "maxModels");
            int? maxStorageMb = MiniJson.GetInt(json, "license", "maxStorageMb");
            int? maxDevices = MiniJson.GetInt(json, "license", "maxDevices");

            // Zero or negative means unlimited, and a missing value becomes 0: maxDevices null
            // gives 不限, while 3 gives "3 台".
            string Limit(int v, string unit) => v <= 0 ? "不限" : v + unit;

            PlanName.Text = planName;
            // Storage is converted from MB to GB with at most one decimal: 10240 gives "10 GB",
            // 1536 gives "1.5 GB", and null or 0 gives 不限.
            QuotaText.Text = "模型 " + Limit(maxModels ?? 0, " 个") +
                             " · 空间 " + (maxStorageMb is > 0 ? (maxStorageMb.Value / 1024.0).ToString("0.#") + " GB" : "不限") +
                             " · 设备 " + Limit(maxDevices ?? 0, " 台");

            // A missing or empty expiry is treated as a permanent license with the green active
            // badge.
            if (string.IsNullOrEmpty(expiresAt))
            {
                ExpiryText.Text = "永久有效";
                SetBadge("生效中", 63, 185, 80);
                return;
            }
            // An expiry that cannot be parsed blanks the date but still shows the active badge.
            if (!DateTime.TryParse(expiresAt, out var exp)) { ExpiryText.Text = ""; SetBadge("生效中", 63, 185, 80); return; }
            // Ceiling rounds partial days up: 2.1 days left shows 3. Three hours past expiry is
            // −0.125 days, which becomes 0, so the red 已过期 badge only appears once expiry is at
            // least a full day past.
            var days = (int)Math.Ceiling((exp.ToLocalTime() - DateTime.Now).TotalDays);
            ExpiryText.Text = exp.ToLocalTime().ToString("yyyy-MM-dd") + " 到期";

            // Less than 0 days is red, 0 to 7 days is amber, and more than 7 is green.
            if (days < 0) SetBadge("已过期", 201, 42, 47);
            else if (days <= 7) SetBadge("剩 " + days + " 天", 210, 153, 34);
            else SetBadge("剩 " + days + " 天", 63, 185, 80);
        }

        private void SetBadge(string text, byte r, byte g, byte b)
        {
            StateText.Text = text;
            StateBadge.Background = new SolidColorBrush(Color.FromRgb(r, g, b));
        }

        private void RenderPlans(string json)
        {
            _plans.Clear();
            // A missing sellable array yields no plan rows.
            var sellable = MiniJson.GetArray(json, "sellable") ?? new List<object>();
            foreach (var o in sellable)
            {
                // Plan limits are printed as given, so a 0 here reads "0 个模型" and is not turned
                // into 不限 as in RenderLicense.
                int maxModels = MiniJson.GetIntFrom(o, "maxModels", 0);
                int maxStorageMb = MiniJson.GetIntFrom(o, "maxStorageMb", 0);
                int maxDevices = MiniJson.GetIntFrom(o, "maxDevices", 0);
                _plans.Add(new PlanRow
                {
                    Key = MiniJson.GetStringFrom(o, "key") ?? "",
                    Name = MiniJson.GetStringFrom(o, "name") ?? "",
                    PriceText = "¥" + MiniJson.GetIntFrom(o, "priceYuan", 0) + " / 年",
                    Desc = $"{maxModels} 个模型 · {maxStorageMb / 1024.0:0.#} GB 空间 · {maxDevices} 台设备"
                });
            }
        }

        private void RenderOrders(string json)
        {
            _orders.Clear();
            // Reset before scanning so a pending id from an earlier load cannot carry over.
            _pendingOrderId = null;
            var orders = MiniJson.GetArray(json, "orders") ?? new List<object>();
            foreach (var o in orders)
            {
                string status = MiniJson.GetStringFrom(o, "status") ?? "";
                string when = DateTime.TryParse(MiniJson.GetStringFrom(o, "createdAt"), out var t)
                    ? t.ToLocalTime().ToString("yyyy-MM-dd HH:mm") : "";
                string statusText; Brush statusBrush;
                switch (status)
                {
                    case "paid":
                        statusText = "已开通"; statusBrush = new SolidColorBrush(Color.FromRgb(63, 185, 80)); break;
                    case "cancelled":
                        statusText = "已取消"; statusBrush = Brushes.Gray; break;
                    default:
                        statusText = "待付款"; statusBrush = new SolidColorBrush(Color.FromRgb(210, 153, 34));
                        // Any status other than paid or cancelled, including an empty one, counts
                        // as pending, and only the first such order becomes the payment target.
                        if (_pendingOrderId == null) _pendingOrderId = MiniJson.GetStringFrom(o, "id");
                        break;
                }
                string note = MiniJson.GetStringFrom(o, "note") ?? "";
                _orders.Add(new OrderRow
                {
                    Id = MiniJson.GetStringFrom(o, "id") ?? "",
                    Title = MiniJson.GetStringFrom(o, "planName") + "  ¥" + MiniJson.GetIntFrom(o, "amountYuan", 0),
                    Meta = when + (string.IsNullOrEmpty(note) ? "" : "  ·  " + note),
                    Status = status,
                    StatusText = statusText,
                    StatusBrush = statusBrush
                });
            }
            // The orders heading is shown only when at least one order exists.
            OrdersTitle.Visibility = _orders.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

            if (_pendingOrderId != null)
            {
                var payee = MiniJson.GetString(json, "payeeNote");
                // A blank payeeNote from the server is replaced by a prompt to ask for transfer
                // details.
                PayeeText.Text = string.IsNullOrWhiteSpace(payee) ? "收款信息尚未配置，请联系我们获取转账账户。" : payee;
                OrderSummary.Text = "你有一笔待付款订单，转账后请在下方回填流水号。";
                PayCard.Visibility = Visibility.Visible;
            }
            else
            {
                PayCard.Visibility = Visibility.Collapsed;
            }
        }

        private void ShowStatus(string text)
        {
            StatusText.Text = text;
            StatusText.Visibility = Visibility.Visible;
            Body.Visibility = Visibility.Collapsed;
        }

        private async void OnRefresh(object sender, RoutedEventArgs e) { await ReloadAsync(); }

        private async void OnBuy(object sender, RoutedEventArgs e)
        {
            // The clicked button's Tag must be a non-empty string plan key; anything else returns
            // without a request.
            string? key = (sender as Button)?.Tag as string;
            if (string.IsNullOrEmpty(key) || _api == null) return;
            try
            {
                // The response is not read; the reload that follows picks up the new pending order
                // and shows the pay card.
                await _api.CreateOrderAsync(key!);
                MessageBox.Show(this,
                    "订单已生成。请按页面上的收款信息转账，转账后回填流水号提交核对，\n我们确认到账后为你开通，通常在一个工作日内。",
                    Strings.ProductName);
                await ReloadAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "下单失败：" + ex.Message, Strings.ProductName);
            }
        }

        private async void OnMarkPaid(object sender, RoutedEventArgs e)
        {
            if (_pendingOrderId == null || _api == null) return;
            // The note is trimmed, and a blank note is refused before any request is sent.
            string note = (PayNoteBox.Text ?? "").Trim();
            if (note.Length == 0)
            {
                MessageBox.Show(this, "请填写付款流水号或备注，方便我们核对到账。", Strings.ProductName);
                PayNoteBox.Focus();
                return;
            }
            // The button is disabled during the request to stop repeat submits; the finally block
            // re-enables it on success and on failure alike.
            PaidButton.IsEnabled = false;
            try
            {
                var res = await _api.MarkOrderPaidAsync(_pendingOrderId!, note);
                PayNoteBox.Clear();
                MessageBox.Show(this, MiniJson.GetString(res, "message") ?? "已提交", Strings.ProductName);
                await ReloadAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "提交失败：" + ex.Message, Strings.ProductName);
            }
            finally
            {
                PaidButton.IsEnabled = true;
            }
        }

        private async void OnDeleteOrder(object sender, RoutedEventArgs e)
        {
            // Here the Tag carries the whole OrderRow, not just its id.
            if ((sender as Button)?.Tag is not OrderRow row || string.IsNullOrEmpty(row.Id) || _api == null) return;
            // Only the literal status "pending" gets the cancel warning; other unpaid statuses get
            // the removal wording.
            string warning = row.Status == "pending" ? "这笔待付款订单会同时取消，之后可以重新下单。" : "订单会从你的记录中移除；已经开通的授权不会受影响。";
            if (MessageBox.Show(this, $"删除「{row.Title}」？\n\n{warning}", "删除订单", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return;
            try
            {
                await _api.DeleteOrderAsync(row.Id);
                await ReloadAsync();
            }
            catch (Exception ex) { MessageBox.Show(this, "删除失败：" + ex.Message, Strings.ProductName); }
        }

        private void OnClose(object sender, RoutedEventArgs e) => Close();

        protected override void OnClosed(EventArgs e)
        {
            // The client is disposed when the window closes.
            _api?.Dispose();
            base.OnClosed(e);
        }
    }
}
