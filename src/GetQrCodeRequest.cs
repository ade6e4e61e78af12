/*
 * Body of a QR code request: an integer amount, fixed template version and QR type strings, the
 * currency from settings, a default payment purpose and an empty additional-info list. Request
 * supplies the terminal, merchant and account fields.
 */
using System.Collections.Generic;
using Resto.Front.Api.SBPPlugin.Properties;
namespace Resto.Front.Api.SBPPlugin
{
    public class GetQrCodeRequest : Request
    {
        public int amount { get; set; }
        public string templateVersion { get; set; } = "01";
        public string qrcType { get; set; } = "02";
        public string currency { get; set; } = Settings.Default.currency;
        public string paymentPurpose { get; set; } = "Оплата по СБП";
        public List<AdditionalInfo> additionalInfo { get; set; } = new List<AdditionalInfo>();
    }
}
