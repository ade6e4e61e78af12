/*
 * Drives the SBP plug-in end to end through the in-memory front host and the bank shared by the
 * Plugin collection fixture. Orders are created, billed, paid by posting to the QR payload URL as
 * a customer would, refunded and reported. The tests check the bank's recorded requests, the
 * plug-in's stored data.json entries and the host's orders. Every test shares one host, bank and
 * settings, so a test that stops the bank, delays refunds or changes a setting restores it in a
 * finally block and later tests still find a working bank.
 */
using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.InMemory;
using Resto.Front.Api.SBPPlugin.Requests;
using Newtonsoft.Json;
using Xunit;
using static SBPPlugin.Tests.PluginFixture;

namespace SBPPlugin.Tests
{
    [Collection("Plugin")]
    public class DefaultModeTests
    {
        readonly PluginFixture fixture;
        FrontHost Host => fixture.Host;

        public DefaultModeTests(PluginFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// Reads the payload URL the plug-in stored from the bank's QR response for this order; it
        /// is the URL a customer posts to when paying.
        /// </summary>
        string Payload(Order order) => (string)fixture.Stored(order.Id)["response"]["data"]["payload"];

        /// <summary>An order paid as the customer does it: bill, payment at the bank, the poller closes it.</summary>
        Order PaidOrder(decimal sum)
        {
            var order = Host.CreateOrder(sum);
            Host.PrintBill(order.Id);
            CustomerPays(Payload(order));
            // The poller, not the test, closes the order once the bank reports payment; WaitFor
            // polls every 100 ms for up to 20 seconds.
            WaitFor(() => order.Status == OrderStatus.Closed);
            return order;
        }

        [Fact]
        public void Bill_carries_the_bank_QR_for_the_order_sum()
        {
            var order = Host.CreateOrder(150.00m);

            var cheque = Host.PrintBill(order.Id);

            // Each f2 element after the footer carries one centred line of text, so two elements
            // mean two printed lines.
            var lines = cheque.AfterFooter.Elements("f2").Select(e => e.Element("center").Value);
            Assert.Equal(new[] { "Для оплаты", "просканируйте QR-код" }, lines);
            var request = fixture.BankGot("getQrCode").Last();
            // The amount is sent in kopecks, so 150.00 becomes 15000.
            Assert.Equal(15000, (int)request["amount"]);
            // The purpose combines the merchant id, today's date and the order number, so it only
            // matches on the day the bill is printed.
            Assert.Equal($"MID:MERCHANT_ID DATE:{DateTime.Now:dd.MM.yyyy} OPER:PAY Оплата заказа {order.Number}", (string)request["paymentPurpose"]);
            Assert.Equal(Payload(order), cheque.AfterFooter.Element("qrcode").Value);
            Assert.StartsWith(Setting<string>("server") + "/qr/", Payload(order));
        }

        [Fact]
        public void Poller_closes_a_paid_order_and_marks_a_declined_one()
        {
            var paid = Host.CreateOrder(90m);
            var declined = Host.CreateOrder(40m);
            Host.PrintBill(paid.Id);
            Host.PrintBill(declined.Id);

            // trxId comes from the bank's answer to the customer's payment and must reappear in
            // the paid order's stored entry below.
            var trxId = (string)CustomerPays(Payload(paid))["trxId"];
            CustomerPays(Payload(declined), "RJCT");

            // Both orders are awaited in one condition because the poller handles them in its own
            // time; the declined order's entry reaches status 2 without closing the order.
            WaitFor(() => paid.Status == OrderStatus.Closed && (int)fixture.Stored(declined.Id)["status"] == 2);
            var item = Assert.Single(paid.PaymentItems);
            Assert.Equal((fixture.Sbp, 90m, true), (item.Type, item.Sum, item.IsProcessed));
            Assert.Equal(1, (int)fixture.Stored(paid.Id)["status"]);
            Assert.Equal(trxId, (string)fixture.Stored(paid.Id)["trxId"]);
            Assert.Equal(OrderStatus.New, declined.Status);
        }

        [Fact]
        public void Refund_returns_the_sum_at_the_bank_also_when_the_bank_confirms_later()
        {
            var order = PaidOrder(70m);
            Host.ReturnPayment(order, order.PaymentItems.Single());

            var refund = fixture.BankGot("qrRefund").Last();
            Assert.Equal(7000, (int)refund["amount"]);
            // The refund must point at the sourceId the bank returned when the QR was created.
            Assert.Equal((string)fixture.Stored(order.Id)["response"]["sourceId"], (string)refund["originalId"]);
            Assert.Equal($"MID:MERCHANT_ID DATE:{DateTime.Now:dd.MM.yyyy} OPER:REF Возврат заказа {order.Number}", (string)refund["paymentPurpose"]);
            Assert.Equal(3, (int)fixture.Stored(order.Id)["status"]);

            var later = PaidOrder(20m);
            // The bank now holds back its refund confirmation, so the refund is run on another
            // task while the test watches the intermediate status 4.
            fixture.Bank.RefundDelay = TimeSpan.FromSeconds(2);
            try
            {
                var returning = System.Threading.Tasks.Task.Run(() => Host.ReturnPayment(later, later.PaymentItems.Single()));
                WaitFor(() => (int)fixture.Stored(later.Id)["status"] == 4);
                returning.Wait();
            }
            finally
            {
                // Reset in finally so the delay cannot leak into the other tests sharing this
                // bank.
                fixture.Bank.RefundDelay = TimeSpan.Zero;
            }
            // Once the delayed confirmation arrives, the entry ends at the same status 3 as an
            // immediate refund.
            Assert.Equal(3, (int)fixture.Stored(later.Id)["status"]);
        }

        [Fact]
        public void Refund_fails_above_what_was_paid_and_behind_a_gateway_error_page()
        {
            var order = PaidOrder(30m);
            var item = order.PaymentItems.Single();
            // 31 exceeds the 30 paid, so the refund must be refused before the stored status
            // changes.
            item.Sum = 31m;

            Assert.Throws<PaymentActionFailedException>(() => Host.ReturnPayment(order, item));
            Assert.Equal(1, (int)fixture.Stored(order.Id)["status"]);

            item.Sum = 30m;
            // The bank is stopped so the listener below can take the same server prefix and answer
            // every request with a 502 HTML page.
            fixture.Bank.Dispose();
            var gateway = new HttpListener();
            gateway.Prefixes.Add(Setting<string>("server") + "/");
            gateway.Start();
            Task.Run(() =>
            {
                while (gateway.IsListening)
                {
                    var context = gateway.GetContext();
                    context.Response.StatusCode = 502;
                    var page = Encoding.UTF8.GetBytes("<html><body><h1>502 Bad Gateway</h1></body></html>");
                    context.Response.OutputStream.Write(page, 0, page.Length);
                    context.Response.Close();
                }
            });
            try
            {
                var failure = Assert.Throws<PaymentActionFailedException>(() => Host.ReturnPayment(order, item));
                Assert.Equal("Ошибка при возврате", failure.Message);
            }
            finally
            {
                gateway.Close();
                // A fresh bank replaces the disposed one for the rest of the collection.
                fixture.Bank = fixture.StartBank();
            }
        }

        [Fact]
        public void Payment_rules()
        {
            var plain = Host.CreateOrder(100m);
            // The requested 1 is ignored: an SBP payment on an unbilled order takes the whole
            // order sum, and a second SBP payment is cancelled.
            var plainItem = Host.AddPayment(plain.Id, fixture.Sbp, 1m);
            Assert.Equal(100m, plainItem.Sum);
            Assert.Throws<PaymentActionCancelledException>(() => Host.AddPayment(plain.Id, fixture.Sbp, 1m));

            var billed = Host.CreateOrder(100m);
            Host.AddPayment(billed.Id, fixture.Cash, 30m);
            Host.PrintBill(billed.Id);
            var billedItem = Host.AddPayment(billed.Id, fixture.Sbp, 1m);
            // After a bill, the SBP payment covers only what cash left: 100 - 30 = 70.
            Assert.Equal(70m, billedItem.Sum);

            Assert.False(Host.CanPaySilently(plain, plainItem));
            Assert.True(Host.CanPaySilently(billed, billedItem));
            // On the payment screen silent payment is refused even for the billed order; the plain
            // screen is restored for the other tests.
            Host.ChangeScreen(new OrderPayScreen());
            Assert.False(Host.CanPaySilently(billed, billedItem));
            Host.ChangeScreen(new Screen());

            var paid = PaidOrder(10m);
            var qrCodes = fixture.BankGot("getQrCode").Count;
            Host.PaySilently(paid, paid.PaymentItems.Single());
            // Paying an already paid order silently must not request another QR from the bank.
            Assert.Equal(qrCodes, fixture.BankGot("getQrCode").Count);
        }

        [Fact]
        public void External_operations_give_the_payment_url_and_take_a_prepayment()
        {
            const string plugin = "SbpPluginOperations";
            var order = Host.CreateOrder(60m);
            // Both operations take an (order id, string, int, Guid) tuple and return the same
            // payload the plug-in stored for the order.
            var smart = Host.CallExternalOperation<(Guid, string, int, Guid), string>(plugin, "SmartGetSbpPaymentUrl", (order.Id, null, 0, Guid.Empty));
            var url = Host.CallExternalOperation<(Guid, string, int, Guid), string>(plugin, "GetSbpPaymentUrl", (order.Id, null, 0, Guid.Empty));
            Assert.Equal(Payload(order), smart);
            Assert.Equal(smart, url);

            var prepaid = Host.CreateOrder(100m);
            var query = JsonConvert.SerializeObject(new QrRequest { orderId = prepaid.Id, sum = 40m });
            // The prepayment request carries its own sum, so 40 of the 100 order becomes one SBP
            // payment item and the order stays open after the customer pays.
            var prepayUrl = Host.CallExternalOperation<(string, string, int, Guid), string>(plugin, "GetSbpPrepaymentPaymentUrl", (query, null, 0, Guid.Empty));
            Assert.Equal(40m, prepaid.PaymentItems.Single().Sum);
            CustomerPays(prepayUrl);
            WaitFor(() => prepaid.PaymentItems.Any(p => p.IsProcessed));
            Assert.Equal((fixture.Sbp, 40m), (prepaid.PaymentItems.Single().Type, prepaid.PaymentItems.Single().Sum));
            Assert.Equal(OrderStatus.New, prepaid.Status);

            var nothing = Host.CreateOrder(5m);
            // An order with no QR created, neither by a bill nor by the smart operation, gives NOT
            // FOUND.
            var error = Assert.Throws<Exception>(() => Host.CallExternalOperation<(Guid, string, int, Guid), string>(plugin, "GetSbpPaymentUrl", (nothing.Id, null, 0, Guid.Empty)));
            Assert.Equal("NOT FOUND", error.Message);
        }

        [Fact]
        public void Cafe_session_report_covers_the_shift_and_clears_the_stored_QRs()
        {
            var before = Setting<DateTime>("session_open_date");
            try
            {
                // The wait over a second keeps this session's opening time apart from any earlier
                // one at the report's one-second resolution.
                System.Threading.Thread.Sleep(1100);
                var opened = DateTime.Now;
                Host.OpenCafeSession();
                var openedBy = DateTime.Now;
                PaidOrder(55m);
                var refunded = PaidOrder(12m);
                Host.ReturnPayment(refunded, refunded.PaymentItems.Single());

                Host.CloseCafeSession();

                var start = (string)fixture.BankGot("buildOperationsReport").Last()["startDateTime"];
                // The start time is taken inside OpenCafeSession, so it may fall in the second
                // read before the call or the one after it.
                Assert.Contains(start, new[] { opened.ToString("s") + "Z", openedBy.ToString("s") + "Z" });
                var report = string.Concat(Host.ReceiptPrinter.Last.Nodes().OfType<System.Xml.Linq.XText>().Select(t => t.Value + "|"));
                // Payments 55 + 12 = 67, sent as 6700 kopecks; the refund of 12 gives 1200, and
                // the total is 6700 - 1200 = 5500.
                Assert.Contains("Количество оплат: 2|Общая сумма оплат за период отчета (в копейках): 6700|", report);
                Assert.Contains("Количество возвратов: 1|Общая сумма возвратов за период отчета (в копейках): 1200|", report);
                Assert.Contains("Итоговая сумма за период отчета (в копейках): 5500|", report);
                // Closing the session empties the stored entries to an empty JSON array.
                Assert.Equal("[]", fixture.StoredText());
            }
            finally
            {
                // The setting is saved back so the changed opening date does not carry over.
                SaveUserSetting("session_open_date", before);
            }
        }

        [Fact]
        public void Customer_display_shows_the_QR_until_the_order_is_closed()
        {
            var order = Host.CreateOrder(150m);
            Host.PrintBill(order.Id);

            var showing = fixture.Bank.Showing;
            // The customer display gets the QR type, two lines of text and the order sum, and the
            // image must have some size.
            Assert.Equal(("SampleQR", "Для оплаты\nпросканируйте QR-код", 150m), (showing.Type, showing.Text, showing.Sum));
            Assert.True(showing.ImageSize > 0);

            CustomerPays(Payload(order));
            // The display is cleared once the bank reports payment and the poller closes the
            // order.
            WaitFor(() => fixture.Bank.Showing == null);
            Assert.Equal(OrderStatus.Closed, order.Status);
        }

        [Fact]
        public void Unreachable_bank_gives_no_QR_and_no_exception()
        {
            fixture.Bank.Dispose();
            try
            {
                var order = Host.CreateOrder(10m);
                // With no bank, printing the bill gives no cheque addition and stores nothing, and
                // no exception reaches the test.
                Assert.Null(Host.PrintBill(order.Id));
                Assert.Null(fixture.Stored(order.Id));
            }
            finally
            {
                fixture.Bank = fixture.StartBank();
            }
        }
    }
}
