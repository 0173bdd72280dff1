/*
 * Lets the user buy K币: a positive number typed into the input is posted to the server as a new
 * order, and the returned trade number and amount are shown. A payment QR image is then loaded
 * from the image URL the server supplies. If that call fails or returns no URL, the QR comes
 * instead from an external QR-generation service that encodes a payment page link. After that, a
 * three-second timer polls the order's status through the shared _tradeNo field. A "paid" status
 * stops polling, shows the success panel and closes the window two seconds later.
 */
using System;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Newtonsoft.Json.Linq;
using _4KWallpaper.Helpers;
using _4KWallpaper.Services;

namespace _4KWallpaper.Views
{
    public partial class RechargeWindow : Window
    {
        /// <summary>
        /// Set only when an order is created successfully; the polling tick reads it on every tick,
        /// so a newer order replaces the one being checked.
        /// </summary>
        private string _tradeNo;
        /// <summary>
        /// At most one polling timer runs, because StartCheck stops any previous timer before
        /// creating a new one.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer _checkTimer;

        public RechargeWindow()
        {
            InitializeComponent();
            KcRateText.Text = $"1元 = {App.RmbPerKc} K币";
            SwitchToKc();
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        { if (e.ButtonState == MouseButtonState.Pressed) try { DragMove(); } catch { } }
        private void CloseBtn_Click(object sender, RoutedEventArgs e) => Close();

        public void ShowKcTab() => SwitchToKc();

        private string _mode = "kc";

        private void SwitchToKc()
        {
            _mode = "kc";
        }

        // ── K币购买 ──
        private async void CreateKc_Click(object sender, RoutedEventArgs e)
        {
            // Rejects non-numbers, zero and negatives; a fractional entry such as 2.5 passes and
            // is sent as its ToString text.
            if (!double.TryParse(KcInput.Text, out double kc) || kc <= 0)
            {
                ToastHelper.Show("K币数量错误", false);
                return;
            }

            var order = await ApiService.PostAsync("create_kc_order", new System.Collections.Generic.Dictionary<string, string>
            {
                ["kc"] = kc.ToString()
            });

            if (order["code"]?.Value<int>() == 0)
            {
                _tradeNo = order["data"]?["trade_no"]?.ToString();
                string amount = order["data"]?["amount"]?.ToString();
                StatusText.Text = $"订单号:{_tradeNo} 金额:{amount}元，请扫码支付";
                // Polling starts only after the server QR attempt ends, but a fallback image may
                // still be downloading at that point.
                await ShowQr(_tradeNo, amount);
                StartCheck();
            }
            else
            {
                ToastHelper.Show(order["msg"]?.ToString() ?? "失败", false);
            }
        }

        private async System.Threading.Tasks.Task ShowQr(string tradeNo, string amount)
        {
            try
            {
                var result = await ApiService.GetAsync("get_pay_qr", new System.Collections.Generic.Dictionary<string, string>
                {
                    ["trade_no"] = tradeNo
                });

                // A non-zero code or an empty URL drops to the message and fallback below; only a
                // successfully loaded image returns early.
                if (result["code"]?.Value<int>() == 0)
                {
                    string qrUrl = result["data"]?["qr_url"]?.ToString() ?? "";
                    if (!string.IsNullOrEmpty(qrUrl))
                    {
                        using (HttpClient client = new HttpClient())
                        {
                            byte[] bytes = await client.GetByteArrayAsync(qrUrl);
                            using (var ms = new System.IO.MemoryStream(bytes))
                            {
                                var bitmap = new BitmapImage();
                                bitmap.BeginInit();
                                bitmap.StreamSource = ms;
                                // OnLoad reads the whole stream during EndInit, so the bitmap
                                // stays valid after the using block disposes the MemoryStream.
                                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                                bitmap.EndInit();
                                QrImage.Source = bitmap;
                                App.Log($"Hupijiao QR loaded: {qrUrl} ({bytes.Length} bytes)");
                                return;
                            }
                        }
                    }
                }

                string errMsg = result["msg"]?.ToString() ?? "获取二维码失败";
                ToastHelper.Show(errMsg, false);
                App.Log("Hupijiao API failed: " + errMsg);
                // FallbackQr is async void and not awaited, so ShowQr returns before the fallback
                // image arrives.
                FallbackQr(tradeNo, amount);
            }
            catch (Exception ex)
            {
                // Network or decode errors skip the toast and go straight to the fallback.
                App.Log("Hupijiao QR error: " + ex.Message);
                FallbackQr(tradeNo, amount);
            }
        }

        private async void FallbackQr(string tradeNo, string amount)
        {
            try
            {
                string pageUrl = $"{"https://www.wallpaper-pay.example"}/pay.php?trade={tradeNo}&amount={amount}";
                // EscapeDataString encodes the whole page link, including its own query, so it
                // travels as the single data parameter of the QR request.
                string url = "https://api.qrserver.com/v1/create-qr-code/?size=220x220&data=" + Uri.EscapeDataString(pageUrl);
                using (HttpClient client = new HttpClient())
                using (var ms = new System.IO.MemoryStream(await client.GetByteArrayAsync(url)))
                {
                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    bitmap.StreamSource = ms;
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.EndInit();
                    QrImage.Source = bitmap;
                }
            }
            catch { }
        }

        // ── 轮询支付状态 ──
        private void StartCheck()
        {
            _checkTimer?.Stop();
            _checkTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            _checkTimer.Tick += async (_, _) =>
            {
                if (string.IsNullOrEmpty(_tradeNo)) return;
                var result = await ApiService.GetAsync("check_payment", new System.Collections.Generic.Dictionary<string, string> { ["trade_no"] = _tradeNo });
                // Any other status, or a missing data field, leaves the timer running for the next
                // tick three seconds later.
                if (result["data"]?["status"]?.ToString() == "paid")
                {
                    _checkTimer.Stop();
                    ShowPaymentSuccess();
                }
            };
            _checkTimer.Start();
        }

        private void ShowPaymentSuccess()
        {
            // Switch to success view: hide QR, show success message
            QrPanel.Visibility = Visibility.Collapsed;
            SuccessPanel.Visibility = Visibility.Visible;

            string detail = "K币已到账，请刷新个人中心查看";
            SuccessDetail.Text = detail;

            // Auto-close after 2 seconds
            StatusText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 193, 96));
            StatusText.Text = "✓ 支付成功！正在关闭窗口...";

            // This is a separate one-shot timer; stopping it inside its own tick means Close is
            // called only once.
            var closeTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            closeTimer.Tick += (_, _) =>
            {
                closeTimer.Stop();
                Close();
            };
            closeTimer.Start();
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Stops the poll so that no status check fires after the window has closed.
            _checkTimer?.Stop();
            base.OnClosing(e);
        }
    }
}
