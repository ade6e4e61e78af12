/*
 * Refund reply that adds a refund id to the common Response fields.
 */
namespace Resto.Front.Api.SBPPlugin
{
    public class RefundResponse: Response
    {
        public string refundId { get; set; }
    }
}
