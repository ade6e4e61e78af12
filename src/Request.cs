/*
 * Base for outgoing requests. The terminal, merchant and account fields take their settings values
 * each time an object is created. sourceId is left null for the caller to set.
 */
using Resto.Front.Api.SBPPlugin.Properties;

namespace Resto.Front.Api.SBPPlugin
{
    public class Request
    {
        public string sourceId { get; set; }
        public string terminalId { get; set; } = Settings.Default.terminalId;
        public string merchantId { get; set; } = Settings.Default.merchantId;
        public string account { get; set; } = Settings.Default.account;
    }
}
