/*
 * Routes QR display requests to one of four customer-display back ends chosen by qr_display_type,
 * and fills the payment and refund purpose templates. Values 1 to 4 select Display, the HTTP
 * CustomerQr service, a Mertech device and a Qr3 device; any other value shows and hides nothing.
 * Show renders an image only for the HTTP display, while the other back ends receive the raw
 * payload string. Errors are logged, and Hide also raises a warning in the terminal UI.
 */
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.SBPPlugin.Properties;
using System;
using System.Linq;
using QRCoder;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;

namespace Resto.Front.Api.SBPPlugin
{
    public static class Helper
    {
        public static void Hide()
        {
            if (Settings.Default.qr_display_type == 1)
            {
                try
                {
                    // Any exception from clearing becomes both a log entry and a warning shown to
                    // the cashier.
                    Display.Instance.Clear();
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Error(ex.ToString());
                    PluginContext.Operations.AddWarningMessage("Galvinex: невозможно подключиться к дисплею", "СБП");
                }
            }
            if (Settings.Default.qr_display_type == 2)
            {
                CustomerQr.Hide();
            }
            if (Settings.Default.qr_display_type == 3)
            {
                try
                {
                    Mertech.Instance.Clear();
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Error(ex.ToString());
                    PluginContext.Operations.AddWarningMessage("Mertech: невозможно подключиться к дисплею", "СБП");
                }
            }
            if (Settings.Default.qr_display_type == 4)
            {
                try
                {
                    // The Qr3 display is cleared first and then switched off, both over the same
                    // serial connection.
                    Qr3.Instance.Clear();
                    Qr3.Instance.Off();
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Error(ex.ToString());
                    PluginContext.Operations.AddWarningMessage("Mertech: невозможно подключиться к дисплею", "СБП");
                }
            }
        }

        public static void Show(string qr, decimal sum)
        {

            try
            {
                if (Settings.Default.qr_display_type == 1)
                {
                    Display.Instance.SendQr(qr);
                }
                if (Settings.Default.qr_display_type == 2)
                {
                    // For the HTTP display the payload is rendered locally with error correction
                    // level Q at 20 pixels per module, then saved as GIF to match the data URI
                    // built in CustomerQr.Show.
                    QRCoder.QRCode qrCode = new QRCode(new QRCodeGenerator().CreateQrCode(qr, QRCodeGenerator.ECCLevel.Q));
                    Bitmap bmp = qrCode.GetGraphic(20);
                    MemoryStream memoryStream = new MemoryStream();
                    bmp.Save(memoryStream, ImageFormat.Gif);
                    byte[] data = memoryStream.ToArray();
                    memoryStream.Dispose(); bmp.Dispose(); qrCode.Dispose();
                    // The qr_text lines are joined with newlines, so two lines become
                    // "line1\nline2". If the collection holds no strings, Aggregate throws, the
                    // catch logs it and nothing is shown.
                    CustomerQr.Show(Settings.Default.qr_text.OfType<string>().Aggregate((a, b) => a + "\n" + b), sum, data);
                }
                if (Settings.Default.qr_display_type == 3)
                {
                    Mertech.Instance.SendQr(qr);
                }
                if (Settings.Default.qr_display_type == 4)
                {
                    Qr3.Instance.SendQr(qr);
                }
            }
            catch (Exception ex)
            {
                // Unlike Hide, failures here are only logged and give the cashier no warning.
                PluginContext.Log.Error(ex.ToString());
            }
        }

        internal static string GetPaymentPurpose(IOrder order)
        {
            // Placeholders are matched ordinally and case-sensitively, so {DATE} takes the close
            // time while {date} and {datetime} take the current time. While the order is open
            // CloseTime is null, and Replace with a null value removes {DATE} entirely. The order
            // number fills both {order_number} and {номер заказа}.
            return Settings.Default.payment_purpose
                .Replace("{order_number}", order.Number.ToString())
                .Replace("{order_date}", order.OpenTime.ToString("dd.MM.yyyy HH:mm:ss"))
                .Replace("{mid}", Settings.Default.merchantId)
                .Replace("{tid}", Settings.Default.terminalId)
                .Replace("{DATE}", order.CloseTime?.ToString("dd.MM.yyyy HH:mm:ss"))
                .Replace("{OPER}", "PAY")
                .Replace("{номер заказа}", order.Number.ToString())
                .Replace("{datetime}", DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss"))
                .Replace("{date}", DateTime.Now.ToString("dd.MM.yyyy"))
                ;
        }
        public static string GetRefundPurpose(IOrder order)
        {
            // Uses the same placeholder set as GetPaymentPurpose but on the refund_purpose
            // template, and {OPER} is filled with REF.
            return Settings.Default.refund_purpose
                .Replace("{order_number}", order.Number.ToString())
                .Replace("{order_date}", order.OpenTime.ToString("dd.MM.yyyy HH:mm:ss"))
                .Replace("{mid}", Settings.Default.merchantId)
                .Replace("{tid}", Settings.Default.terminalId)
                .Replace("{DATE}", order.CloseTime?.ToString("dd.MM.yyyy HH:mm:ss"))
                .Replace("{OPER}", "REF")
                .Replace("{номер заказа}", order.Number.ToString())
                .Replace("{datetime}", DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss"))
            .Replace("{date}", DateTime.Now.ToString("dd.MM.yyyy"))
            ;
        }
    }
}
