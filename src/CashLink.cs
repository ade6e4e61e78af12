/*
 * Pairs a QR code response with an integer number, as plain properties.
 */
namespace Resto.Front.Api.SBPPlugin
{
    public class CashLink {
        public GetQrCodeResponse response { get; set; }
        public int number { get; set; }
    }
}
