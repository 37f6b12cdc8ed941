using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Wpf;
using static drariZa.DialogChrome;

namespace drariZa;

// Shows the payment page and polls the order until the server reports it paid.
public sealed class PaymentWindow : Window
{
    public bool IsPaid { get; private set; }

    public PaymentWindow(string paymentUrl, Func<Task<ClientPaymentStatusResponse>> poll)
    {
        var web = new WebView2
        {
            Height = 560,
            CreationProperties = new CoreWebView2CreationProperties
            {
                UserDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "drariZa", "WebView2")
            },
            Source = new Uri(paymentUrl)
        };
        var status = Label("Ожидаю подтверждение оплаты...");
        var close = Cancel(this);
        close.Content = "Закрыть";
        Build(this, "Пополнение баланса", "оплата drariZa", 760, Stack(web, status), close);
        // WebView2 is an HwndHost, which a transparent (layered) window does not draw: the page would stay blank.
        AllowsTransparency = false;
        Background = Rgb(7, 16, 26);

        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
        var polling = false;
        timer.Tick += async (_, _) =>
        {
            if (polling)
                return;

            polling = true;
            try
            {
                if ((await poll()).Paid)
                {
                    IsPaid = true;
                    timer.Stop();
                    if (IsVisible)
                        DialogResult = true;
                }
            }
            catch
            {
                status.Text = "Не удалось проверить платёж, повторяю...";
            }
            finally
            {
                polling = false;
            }
        };
        Loaded += (_, _) => timer.Start();
        Closed += (_, _) => timer.Stop();
    }
}
