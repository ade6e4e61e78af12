/*
 * Status reply whose data holds the QR id, its status text and a transaction id.
 */
namespace Resto.Front.Api.SBPPlugin
{
    public class GetQrStatusResponse : Response
    {
        public QrStatus data { get; set; }
    }

    public class QrStatus
    {
        public string qrcId { get; set; }
        public string status { get; set; }
        public string trxId { get; set; }
    }
}
