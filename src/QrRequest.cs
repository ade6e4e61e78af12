/*
 * A QR request carrying an order id and a decimal sum.
 */
using System;

namespace Resto.Front.Api.SBPPlugin.Requests
{
    public class QrRequest
    {
        public Guid orderId { get; set; }
        public decimal sum { get; set; }
    }
}
