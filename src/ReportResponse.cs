/*
 * Report reply with payments, refunds and totals; each item holds a sum kept as a string and an
 * integer count.
 */
namespace Resto.Front.Api.SBPPlugin
{
    public class ReportResponse: Response
    {
        public ReportItemResponse payments { get; set; }
        public ReportItemResponse refunds { get; set; }
        public ReportItemResponse total { get; set; }
    }

    public class ReportItemResponse
    {
        public string sum { get; set; }
        public int count { get; set; }
    }
}
