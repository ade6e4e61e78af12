/*
 * Checks the fz_54 mode, where the QR goes onto the cash cheque rather than the bill, the customer
 * display waits for the bill task, and a QR payment followed by a cash closing is returned at the
 * bank.
 */
using System;
using System.Linq;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.InMemory;
using Xunit;
using static SBPPlugin.Tests.PluginFixture;

namespace SBPPlugin.Tests
{
    /// <summary>fz_54 on, with a poller interval of an hour: the poller does not pay these orders by itself.</summary>
    [Collection("Plugin")]
    public class Fz54Tests
    {
        readonly PluginFixture fixture;
        FrontHost Host => fixture.Host;

        public Fz54Tests(PluginFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void Cash_cheque_carries_the_QR_and_the_bill_task_shows_it()
        {
            var order = Host.CreateOrder(120m);
            Host.AddPayment(order.Id, fixture.Sbp, 120m);

            var cheque = Host.Notifications.CashChequePrinting.Raise(order.Id).Single();

            var payload = (string)fixture.Stored(order.Id)["response"]["data"]["payload"];
            Assert.Equal(payload, cheque.AfterCheque.Element("qrcode").Value);
            Assert.Equal(12000, (int)fixture.BankGot("getQrCode").Last()["amount"]);
            // Nothing is shown until the host reports the bill task done.
            Assert.Null(fixture.Bank.Showing);
            Host.ChequeTaskDone(new BillTask { OrderId = order.Id });
            Assert.Equal(120m, fixture.Bank.Showing.Sum);
        }

        [Fact]
        public void Order_closed_with_cash_after_the_customer_paid_by_QR_is_refunded()
        {
            var order = Host.CreateOrder(80m);
            var payload = Host.CallExternalOperation<(Guid, string, int, Guid), string>("SbpPluginOperations", "SmartGetSbpPaymentUrl", (order.Id, null, 0, Guid.Empty));
            var trxId = (string)CustomerPays(payload)["trxId"];
            Host.AddPayment(order.Id, fixture.Cash, 80m);

            // Closing with cash after the QR was paid makes the plug-in refund the QR payment: 80
            // becomes 8000 kopecks, matched to the customer's trxId.
            Host.PayOrder(order, true, Host.AuthenticateByPin("0"));

            var refund = fixture.BankGot("qrRefund").Last();
            Assert.Equal((8000, trxId), ((int)refund["amount"], (string)refund["trxId"]));
            Assert.Equal(3, (int)fixture.Stored(order.Id)["status"]);
        }
    }
}
