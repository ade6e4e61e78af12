/*
 * Per-order payment record kept by Storage. It holds the order id it is keyed on, the QR response,
 * a refund source id, status and processed flag, sum and transaction id. It also carries fastfood,
 * printed and prepayment flags.
 */
using Newtonsoft.Json;
using System;

namespace Resto.Front.Api.SBPPlugin
{
    public class SBPData
    {
        public Guid orderId { get; set; }
        public GetQrCodeResponse response { get; set; }
        public string refundSourceId { get; set; }
        public OrderStatusEnum status { get; set; }
        public bool processed { get; set; }
        public decimal sum { get; set; }
        public string trxId { get; set; }
        public bool fastfood { get; set; }
        public bool printed { get; set; }
        public bool prepayment { get; set; }
    }
}
