/*
 * Runs the plug-in's cash-link flow end to end against the bank server named in the fixture's
 * settings: entering links through the plug-in menu, choosing a default link, and the bill,
 * payment and cancellation path. Both tests use the fixture's shared host. Before each menu press
 * or bill, the answers its dialogs need are queued into the host's view manager. Each test tags
 * its links with a random six-character suffix, so requests from other tests or runs can be
 * filtered out. Assertions read the requests the bank received, the files the plug-in wrote to its
 * data directory, and the plug-in's settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.InMemory;
using Xunit;
using static SBPPlugin.Tests.PluginFixture;

namespace SBPPlugin.Tests
{
    [Collection("Plugin")]
    public class CashLinksTests
    {
        const string EnterLinks = "Русский стандарт: Ввести кассовые ссылки";
        const string DefaultLink = "Русский стандарт: Кассовая ссылка по умолчанию";
        readonly PluginFixture fixture;
        FrontHost Host => fixture.Host;

        public CashLinksTests(PluginFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// Each dialog takes the next answer in order. Once the queue is empty, every further
        /// question gets null, which the view manager treats as a cancel, so a dialog the test did
        /// not expect cannot consume an answer meant for a later one.
        /// </summary>
        void Answers(params string[] answers)
        {
            var queue = new Queue<string>(answers);
            Host.ViewManager.Answer = question => queue.Count > 0 ? queue.Dequeue() : null;
        }

        /// <summary>Enters the cash links through the menu button. Its last step, Process.Start of the folder,
        /// throws under Mono, where no desktop opens folders: everything before it has been done by then.</summary>
        void EnterCashLinks(params string[] links)
        {
            // The first answer is the number of links and each link follows as its own answer; for
            // example, two links C and D give the answers 2, C, D.
            Answers(new[] { links.Length.ToString() }.Concat(links).ToArray());
            Assert.ThrowsAny<Exception>(() => Host.PressMenuButton(EnterLinks));
        }

        [Fact]
        public void Menu_registers_the_cash_links_and_sets_the_default_one()
        {
            var suffix = Guid.NewGuid().ToString("N").Substring(0, 6);
            // Creates a cash QR with the id B plus the suffix at the bank directly, before the
            // plug-in is asked to register a link with the same id.
            using (var client = new WebClient())
                client.UploadString(Setting<string>("server") + "/eis-app/eis-rs/businessPaymentService/createCashQR", $"{{\"sourceId\":\"{suffix}\",\"qrcId\":\"B{suffix}\"}}");

            EnterCashLinks($"{Setting<string>("server")}/qr/A{suffix}", "B" + suffix, $"{Setting<string>("server")}/qr/");

            var created = fixture.BankGot("createCashQR").Select(r => (string)r["qrcId"]).Where(q => q.EndsWith(suffix));
            // The first B is the test's own request above; the plug-in then requests A and B
            // again. The third link ends without an id and adds no request that ends in the
            // suffix.
            Assert.Equal(new[] { "B" + suffix, "A" + suffix, "B" + suffix }, created);
            // The last change request the bank received names B, the link the test created at the
            // bank beforehand.
            Assert.Equal("B" + suffix, (string)fixture.BankGot("changeCashQR").Last()["qrcId"]);
            var stored = JArray.Parse(File.ReadAllText(Path.Combine(Host.DataStorageDirectory, "cashlinks.json")));
            // Only the two links with an id are stored, numbered from 1 in the order they were
            // entered.
            Assert.Equal(new[] { (1, "A" + suffix), (2, "B" + suffix) }, stored.Select(c => ((int)c["number"], (string)c["response"]["data"]["qrcId"])));
            var list = File.ReadAllLines(Path.Combine(Host.DataStorageDirectory, "Кассовые ссылки.txt"));
            // The readable list shows each stored link as a full URL, including B, which was
            // entered as a bare id.
            Assert.Equal(new[] { $"№1: {Setting<string>("server")}/qr/A{suffix}", $"№2: {Setting<string>("server")}/qr/B{suffix}" }, list);

            // The default link is a persisted setting shared with the other test, so its value is
            // saved here and restored in the finally block even when an assertion fails.
            var before = Setting<int>("default_cash_link");
            try
            {
                Answers("2");
                Host.PressMenuButton(DefaultLink);
                Assert.Equal(2, Setting<int>("default_cash_link"));
                Answers("1");
                Host.PressMenuButton(DefaultLink);
                Assert.Equal(-1, Setting<int>("default_cash_link"));
            }
            finally
            {
                SaveUserSetting("default_cash_link", before);
            }
        }

        [Fact]
        public void Bill_activates_the_cash_link_the_poller_closes_the_paid_order_and_cancelling_deactivates()
        {
            var suffix = Guid.NewGuid().ToString("N").Substring(0, 6);
            EnterCashLinks("C" + suffix, "D" + suffix);
            var order = Host.CreateOrder(300m);
            Host.AddPayment(order.Id, fixture.Sbp, 300m);
            // Chooser answer 1 picks the first entered link, C, as the activation request below
            // shows.
            Answers("1");

            Host.PrintBill(order.Id);

            var activation = fixture.BankGot("activateCashQR").Last();
            // The amount goes to the bank in hundredths: 300 becomes 30000.
            Assert.Equal(("C" + suffix, 30000), ((string)activation["qrcId"], (int)activation["amount"]));
            // The payment purpose is pipe-separated. The first seven fields are checked exactly,
            // index 7 is not checked, and index 8 must be today's date.
            var purpose = ((string)activation["paymentPurpose"]).Split('|');
            Assert.Equal(new[] { order.Number.ToString(), order.OpenTime.ToString("dd.MM.yyyy HH:mm:ss"), "MERCHANT_ID", "IIKO", "", "PAY", order.Number.ToString() },
                purpose.Take(7));
            Assert.Equal(DateTime.Now.ToString("dd.MM.yyyy"), purpose[8]);
            CustomerPays($"{Setting<string>("server")}/qr/C{suffix}");
            // The order is closed by the plug-in's poller rather than by this thread, so the test
            // waits for the status instead of asserting it at once.
            WaitFor(() => order.Status == OrderStatus.Closed);
            Assert.Equal(300m, order.ProcessedPaymentsSum);

            var unpaid = Host.CreateOrder(80m);
            Host.AddPayment(unpaid.Id, fixture.Sbp, 80m);
            // Answer 2 picks the second link, D, which the cancellation must deactivate.
            Answers("2");
            Host.PrintBill(unpaid.Id);
            Host.CancelBill(unpaid.Id);

            Assert.Equal("D" + suffix, (string)fixture.BankGot("deactivateCashQRV2").Last()["qrcId"]);
            Assert.Null(fixture.Stored(unpaid.Id));
            Assert.Equal("-58", (string)CustomerPays($"{Setting<string>("server")}/qr/D{suffix}")["code"]);

            // Paid just before the bill is cancelled: the bank refuses to deactivate, and the payment stays to be refunded.
            var paidAtCancel = Host.CreateOrder(60m);
            var item = Host.AddPayment(paidAtCancel.Id, fixture.Sbp, 60m);
            Answers("1");
            Host.PrintBill(paidAtCancel.Id);
            CustomerPays($"{Setting<string>("server")}/qr/C{suffix}");
            Host.CancelBill(paidAtCancel.Id);
            Assert.Equal(1, (int)fixture.Stored(paidAtCancel.Id)["status"]);
            Host.ReturnPayment(paidAtCancel, item);
            // The refund is sent in hundredths as well: 60 becomes 6000.
            Assert.Equal(6000, (int)fixture.BankGot("qrRefund").Last()["amount"]);
        }
    }
}
