/*
 * Status query naming a QR id and an operation id, on top of the Request fields.
 */
namespace Resto.Front.Api.SBPPlugin
{
    public class GetQrStatusRequest : Request
    {
        public string operationId { get; set; }
        public string qrcId { get; set; }
    }
}
