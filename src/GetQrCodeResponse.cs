/*
 * Shapes of a QR code reply: key/value extra info, a response carrying the QR data and an optional
 * cash link, and the QR data with its id, payload in two forms and status.
 */
namespace Resto.Front.Api.SBPPlugin
{
    public class AdditionalInfo
    {
        public string key { get; set; }
        public string value { get; set; }
    }
    public class GetQrCodeResponse : Response
    {
        public GetQrCodeData data { get; set; }
        public CashLink cashlink { get; set; }
    }

    public class GetQrCodeData
    {
        public string qrcId { get; set; }
        public string payloadBase64 { get; set; }
        public string payload { get; set; }
        public string status { get; set; }
    }
}
