/*
 * Does the host's part, and no more: sets up the in-memory host from stubs/Resto.Front.Api,
 * constructs the plug-in as the host would, then reads one command a line and answers each by
 * raising that host event or calling that registration, printing what came back. Start the bank
 * stand-in first (see README).
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.InMemory;
using Resto.Front.Api.SBPPlugin;
using Resto.Front.Api.SBPPlugin.Requests;

namespace Example
{
    /// <summary>
    /// Turns each console line into one call on the shared FrontHost. Main fills the static fields
    /// below once, and Run and its helpers only read them.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Printed once at start and again for any first word that Run does not know. Keep it in
        /// step with the case labels in Run.
        /// </summary>
        const string Commands = @"Commands (n is an order number):
  order SUM | delivery SUM | orders
  screen pay|other
  bill n | cancelbill n
  sbp n | cash n SUM
  canpay n | pay n | paysilently n | return n | returnsilently n | emergency n
  beforecheque n | close n | delete n | billtask n
  opensession | closesession
  menu | press INDEX
  op GetSbpPaymentUrl|SmartGetSbpPaymentUrl|CancelSBPPayment n | op GetSbpPrepaymentPaymentUrl n SUM
  quit";

        /// <summary>
        /// Set in Main before the command loop starts. Every command runs against this one host, so
        /// orders and payments carry over from line to line.
        /// </summary>
        static FrontHost host;
        /// <summary>
        /// SbpItemOf finds payments by reference to this exact sbp instance. An item is found only
        /// if it was added with this object, not with some other payment type of the same name.
        /// </summary>
        static PaymentType sbp, cash;

        public static void Main()
        {
            // The data folder is resolved against the current directory, so it depends on where
            // the program is started. It is not tied to the location of the executable.
            host = new FrontHost(Path.Combine(Environment.CurrentDirectory, "data"), Console.Out);
            // Of the two payment types, only sbp carries a PaymentSystemKey. Within this file the
            // two are told apart by reference, not by key or name.
            sbp = new PaymentType { Name = "СБП", PaymentSystemKey = "SBP" };
            cash = new PaymentType { Name = "Наличные" };
            host.PaymentTypes.Add(sbp);
            host.PaymentTypes.Add(cash);
            // Every question the host's view manager asks is printed with a "[dialog]" prefix, and
            // the next typed line is returned as the answer. The command loop reads from the same
            // console, so a dialog consumes the line that would otherwise be the next command. At
            // end of input the answer is null.
            host.ViewManager.Answer = question =>
            {
                Console.Write($"[dialog] {question}: ");
                return Console.ReadLine();
            };

            // Constructed on an object kept in hand, so that quit can dispose it even when its last step throws.
            var plugin = (SBPPlugin)FormatterServices.GetUninitializedObject(typeof(SBPPlugin));
            try
            {
                // Invoking the constructor by reflection wraps anything it throws in a
                // TargetInvocationException, which is why the filter looks at the inner exception.
                // Only a missing PresentationFramework assembly is tolerated. Any other failure
                // leaves Main before the loop starts.
                typeof(SBPPlugin).GetConstructor(Type.EmptyTypes).Invoke(plugin, null);
            }
            catch (TargetInvocationException e) when (e.InnerException is FileNotFoundException f && f.Message.Contains("PresentationFramework"))
            {
                Console.WriteLine("The plug-in's WPF UI dispatcher cannot start here (no PresentationFramework under Mono); going on without it.");
            }
            Console.WriteLine(Commands);

            string line;
            // The loop ends either at end of input, when ReadLine returns null, or on "quit". Both
            // ways lead to Dispose below.
            while ((line = Console.ReadLine()) != null)
            {
                // Empty entries are dropped, so repeated spaces between words are harmless, and a
                // blank line yields no words and is skipped.
                var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0)
                    continue;
                if (words[0] == "quit")
                    break;
                // A failing command does not end the session: its exception is printed and the
                // next line is read. "ok" is printed whenever Run returns, including after the
                // help text for an unknown command.
                try
                {
                    Run(words);
                    Console.WriteLine("ok");
                }
                catch (Exception e)
                {
                    // Only one level of TargetInvocationException is unwrapped. Any other
                    // exception is reported as it is.
                    var inner = e is TargetInvocationException ? e.InnerException : e;
                    Console.WriteLine($"[exception] {inner.GetType().Name}: {inner.Message}");
                }
            }

            try
            {
                // Dispose tolerates a missing PresentationFramework in the same way the
                // constructor did. Any other exception from Dispose escapes Main.
                plugin.Dispose();
            }
            catch (FileNotFoundException e) when (e.Message.Contains("PresentationFramework"))
            {
                Console.WriteLine("Registrations disposed; the WPF UI dispatcher was never started.");
            }
        }

        /// <summary>
        /// The lambda parses the number once per order it compares. Non-numeric text throws
        /// FormatException as soon as there is an order to compare, and with no order matching,
        /// including when there are no orders at all, First throws InvalidOperationException. The
        /// loop in Main prints either one.
        /// </summary>
        static Order OrderOf(string number) => host.Orders.First(o => o.Number == int.Parse(number));

        /// <summary>
        /// Throws when the order has no item of the sbp type. So "sbp n" has to come before canpay,
        /// pay, paysilently, return, returnsilently or emergency on the same order.
        /// </summary>
        static PaymentItem SbpItemOf(Order order) => order.PaymentItems.First(p => p.Type == sbp);

        static void Run(string[] words)
        {
            // The second word is taken as an order number except for the five commands whose
            // second word means something else: a sum, a screen name, a menu index or an operation
            // name. For example, "pay 3" looks up order 3, while "order 500" starts with null.
            // Single-word commands such as "orders" also leave order null.
            var order = words.Length > 1 && words[0] != "order" && words[0] != "delivery" && words[0] != "screen"
                && words[0] != "press" && words[0] != "op" ? OrderOf(words[1]) : null;
            switch (words[0])
            {
                case "order":
                case "delivery":
                    // The order is a delivery only for the word "delivery". decimal.Parse follows
                    // the current culture, so the decimal separator accepted depends on the
                    // machine, e.g. "12,5" rather than "12.5" under a comma culture.
                    order = host.CreateOrder(decimal.Parse(words[1]), words[0] == "delivery");
                    Console.WriteLine($"Order {order.Number} created, sum {order.ResultSum}");
                    break;
                case "orders":
                    // Prints one line per order: number, runtime type name, status, sum, and each
                    // payment with " processed" added for processed items.
                    foreach (var o in host.Orders)
                        Console.WriteLine($"{o.Number}: {o.GetType().Name} {o.Status}, sum {o.ResultSum}, payments: " +
                            string.Join(", ", o.PaymentItems.Select(p => $"{p.Type.Name} {p.Sum}{(p.IsProcessed ? " processed" : "")}")));
                    break;
                case "screen":
                    // "pay" shows an OrderPayScreen; any other word shows a plain Screen.
                    host.ChangeScreen(words[1] == "pay" ? (Resto.Front.Api.Data.Screens.IScreen)new OrderPayScreen() : new Screen());
                    break;
                case "bill":
                    // The null-conditional prints an empty value after the label when PrintBill
                    // returns null.
                    Console.WriteLine("BillCheque.AfterFooter: " + host.PrintBill(order.Id)?.AfterFooter);
                    break;
                case "cancelbill":
                    host.CancelBill(order.Id);
                    break;
                case "sbp":
                    // The SBP payment is always added for the order's whole ResultSum. There is no
                    // sum argument, unlike "cash".
                    Console.WriteLine("SBP payment sum: " + host.AddPayment(order.Id, sbp, order.ResultSum).Sum);
                    break;
                case "cash":
                    // Needs a third word. "cash 3" without a sum throws IndexOutOfRangeException,
                    // which the loop prints.
                    host.AddPayment(order.Id, cash, decimal.Parse(words[2]));
                    break;
                case "canpay":
                    Console.WriteLine("CanPaySilently: " + host.CanPaySilently(order, SbpItemOf(order)));
                    break;
                case "pay":
                    host.Pay(order, SbpItemOf(order));
                    break;
                case "paysilently":
                    host.PaySilently(order, SbpItemOf(order));
                    break;
                case "return":
                    host.ReturnPayment(order, SbpItemOf(order));
                    break;
                case "returnsilently":
                    host.ReturnPaymentSilently(order, SbpItemOf(order));
                    break;
                case "emergency":
                    host.EmergencyCancelPayment(order, SbpItemOf(order));
                    break;
                case "beforecheque":
                    host.BeforeDoCheque(order.Id);
                    break;
                case "close":
                    // Closes the order with cheque printing on, using credentials obtained with an
                    // empty PIN.
                    host.PayOrder(order, true, host.AuthenticateByPin(""));
                    break;
                case "delete":
                    host.DeleteOrder(order.Id);
                    break;
                case "billtask":
                    // The task carries nothing but the order's id.
                    host.ChequeTaskDone(new BillTask { OrderId = order.Id });
                    break;
                case "opensession":
                    host.OpenCafeSession();
                    break;
                case "closesession":
                    host.CloseCafeSession();
                    break;
                case "menu":
                    Console.WriteLine(string.Join(Environment.NewLine, host.MenuButtons.Select((b, i) => $"{i}: {b}")));
                    break;
                case "press":
                    // The index counts from zero in the order that "menu" lists the buttons. An
                    // index outside that list throws ArgumentOutOfRangeException.
                    host.PressMenuButton(host.MenuButtons.ElementAt(int.Parse(words[1])));
                    break;
                case "op":
                    // An order number is required for every operation. A fourth word is parsed as
                    // the sum; without one the sum is 0, which only GetSbpPrepaymentPaymentUrl
                    // uses.
                    Console.WriteLine("Result: " + CallOperation(words[1], OrderOf(words[2]), words.Length > 3 ? decimal.Parse(words[3]) : 0));
                    break;
                default:
                    Console.WriteLine(Commands);
                    break;
            }
        }

        /// <summary>
        /// Calls an operation registered under the name "SbpPluginOperations". The request is
        /// always a four-item tuple with null as its second item and Guid.Empty as its fourth. Only
        /// the first item's type and the integer differ between the branches.
        /// </summary>
        static string CallOperation(string name, Order order, decimal sum)
        {
            const string plugin = "SbpPluginOperations";
            switch (name)
            {
                case "CancelSBPPayment":
                    // Sends the order id as a string rather than a Guid, with 1 as the integer
                    // item.
                    return host.CallExternalOperation<(string, string, int, Guid), string>(plugin, name, (order.Id.ToString(), null, 1, Guid.Empty));
                case "GetSbpPrepaymentPaymentUrl":
                    // The order id and the sum travel inside one JSON string built by Json.NET
                    // from a QrRequest, instead of as separate tuple items.
                    var query = JsonConvert.SerializeObject(new QrRequest { orderId = order.Id, sum = sum });
                    return host.CallExternalOperation<(string, string, int, Guid), string>(plugin, name, (query, null, 0, Guid.Empty));
                default:
                    // Every other name, including GetSbpPaymentUrl and SmartGetSbpPaymentUrl,
                    // sends the order id as a Guid with 0 as the integer item.
                    return host.CallExternalOperation<(Guid, string, int, Guid), string>(plugin, name, (order.Id, null, 0, Guid.Empty));
            }
        }
    }
}
