/*
 * Refund body naming the original operation, an integer amount, the configured currency and a
 * message signature, on top of the Request fields.
 */
using Resto.Front.Api.SBPPlugin.Properties;

namespace Resto.Front.Api.SBPPlugin
{
    public class RefundRequest : Request
    {
        public string originalId { get; set; }
        public int amount { get; set; }
        public string currency { get; set; } = Settings.Default.currency;
        public string msgSign { get; set; }
    }
}
