/*
 * Stand-in for the point-of-sale host behind the plug-in API: an in-memory host, just enough for
 * the plug-in's code to run for real. It keeps orders, payment types, edit sessions, the cafe
 * session and the registries that a plug-in fills, and has host-side calls that raise each
 * notification and call what a plug-in registered, as the real host does while a cashier works.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using System.Xml.Linq;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Print;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Devices;
using Resto.Front.Api.Editors;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.InMemory
{
    public class FrontHost : IOperationService, IIntegrationService, ILog
    {
        readonly Dictionary<string, IPaymentProcessor> paymentSystems = new Dictionary<string, IPaymentProcessor>();
        readonly List<IChequeTaskProcessor> chequeTaskProcessors = new List<IChequeTaskProcessor>();
        readonly Dictionary<string, Delegate> externalOperations = new Dictionary<string, Delegate>();
        readonly Dictionary<string, Action<(IViewManager vm, IReceiptPrinter printer)>> menuButtons = new Dictionary<string, Action<(IViewManager vm, IReceiptPrinter printer)>>();
        readonly object logLock = new object();

        public FrontHost(string dataStorageDirectory, TextWriter output)
        {
            DataStorageDirectory = Directory.CreateDirectory(dataStorageDirectory).FullName;
            Out = output;
            ReceiptPrinter = new Printer("receipt printer", output);
            ReportPrinter = new Printer("report printer", output);
            ViewManager = new ViewManager(output);
            PluginContext.Log = this;
            PluginContext.Operations = this;
            PluginContext.Notifications = Notifications;
            PluginContext.Integration = this;
        }

        public string DataStorageDirectory { get; }
        public TextWriter Out { get; }
        public Printer ReceiptPrinter { get; }
        public Printer ReportPrinter { get; }
        public ViewManager ViewManager { get; }
        public Notifications Notifications { get; } = new Notifications();
        public User Cashier { get; } = new User();
        public CashRegister CashRegister { get; } = new CashRegister();
        public CafeSession CafeSession { get; private set; }
        public List<Order> Orders { get; } = new List<Order>();
        public List<PaymentType> PaymentTypes { get; } = new List<PaymentType>();
        public List<string> Messages { get; } = new List<string>();
        public IEnumerable<string> MenuButtons => menuButtons.Keys.ToList();

        #region Host-side calls

        public Order CreateOrder(decimal sum, bool delivery = false)
        {
            var order = delivery ? new DeliveryOrder() : new Order();
            order.Number = Orders.Count + 1;
            order.ResultSum = sum;
            Orders.Add(order);
            return order;
        }

        public void ChangeScreen(IScreen screen) => Notifications.ScreenChanged.OnNext(screen);

        /// <summary>Prints the bill: BeforeOrderBill, then BillChequePrinting, whose AfterFooter goes under the bill.</summary>
        public BillCheque PrintBill(Guid orderId)
        {
            var order = (Order)GetOrderById(orderId);
            Notifications.BeforeOrderBill.OnNext((order, Cashier, this, ViewManager));
            var cheque = Notifications.BillChequePrinting.Raise(orderId).FirstOrDefault(c => c != null);
            ReceiptPrinter.Print(new XElement("doc", new XElement("center", $"Bill, order {order.Number}"),
                new XElement("left", $"Sum: {order.ResultSum}"), cheque?.AfterFooter));
            return cheque;
        }

        public void CancelBill(Guid orderId) => Notifications.OrderBillCancelled.OnNext((GetOrderById(orderId), Cashier));

        /// <summary>Adds a payment as the payment screen does: CollectData, the item, then OnPaymentAdded.</summary>
        public PaymentItem AddPayment(Guid orderId, PaymentType type, decimal sum)
        {
            var order = (Order)GetOrderById(orderId);
            var item = new PaymentItem { Type = type, Sum = sum };
            var processor = ProcessorOf(type);
            processor?.CollectData(orderId, type.Id, Cashier, ReceiptPrinter, ViewManager, item.Context);
            order.PaymentItems.Add(item);
            processor?.OnPaymentAdded(order, item, Cashier, this, ReceiptPrinter, ViewManager, item.Context);
            return item;
        }

        public bool CanPaySilently(Order order, PaymentItem item) =>
            ProcessorOf(item.Type).CanPaySilently(item.Sum, order.Id, item.Type.Id, item.Context);

        public void Pay(Order order, PaymentItem item) =>
            ProcessorOf(item.Type).Pay(item.Sum, order, item, Guid.NewGuid(), null, Cashier, this, ReceiptPrinter, ViewManager, item.Context);

        public void PaySilently(Order order, PaymentItem item) =>
            ProcessorOf(item.Type).PaySilently(item.Sum, order, item, Guid.NewGuid(), null, Cashier, ReceiptPrinter, item.Context);

        public void ReturnPayment(Order order, PaymentItem item) =>
            ProcessorOf(item.Type).ReturnPayment(item.Sum, order.Id, item.Type.Id, Guid.NewGuid(), null, Cashier, ReceiptPrinter, ViewManager, item.Context);

        public void ReturnPaymentSilently(Order order, PaymentItem item) =>
            ProcessorOf(item.Type).ReturnPaymentSilently(item.Sum, order.Id, item.Type.Id, Guid.NewGuid(), null, Cashier, ReceiptPrinter, item.Context);

        public void EmergencyCancelPayment(Order order, PaymentItem item) =>
            ProcessorOf(item.Type).EmergencyCancelPayment(item.Sum, order.Id, item.Type.Id, Guid.NewGuid(), null, Cashier, ReceiptPrinter, ViewManager, item.Context);

        public void BeforeDoCheque(Guid orderId)
        {
            var order = GetOrderById(orderId);
            Notifications.BeforeDoCheque.OnNext((order, order.Payments, this, ViewManager));
        }

        public void DeleteOrder(Guid orderId)
        {
            var order = (Order)GetOrderById(orderId);
            order.Status = OrderStatus.Deleted;
            Notifications.OrderChanged.OnNext(new EntityChangedEventArgs<IOrder>(order, EntityEventType.Updated));
        }

        public void ChequeTaskDone(ChequeTask chequeTask)
        {
            foreach (var processor in chequeTaskProcessors.ToList())
                processor.AfterDoCheckAction(chequeTask, new PostResult(), CashRegister, ViewManager);
        }

        public void OpenCafeSession()
        {
            CafeSession = new CafeSession { OpenTime = DateTime.Now };
            Notifications.CafeSessionOpening.OnNext((ReceiptPrinter, ViewManager));
        }

        public void CloseCafeSession()
        {
            Notifications.CafeSessionClosing.OnNext((ReceiptPrinter, ViewManager));
            CafeSession = null;
        }

        public void PressMenuButton(string caption) => menuButtons[caption]((ViewManager, ReceiptPrinter));

        public TResponse CallExternalOperation<TRequest, TResponse>(string pluginName, string operationName, TRequest request) =>
            ((Func<TRequest, TResponse>)externalOperations[pluginName + "/" + operationName])(request);

        IPaymentProcessor ProcessorOf(IPaymentType type) =>
            type is PaymentType t && t.PaymentSystemKey != null && paymentSystems.TryGetValue(t.PaymentSystemKey, out var p) ? p : null;

        #endregion

        #region IOperationService

        public IEnumerable<IPaymentType> GetActivePaymentTypes(string paymentSystemKey) =>
            PaymentTypes.Where(t => t.PaymentSystemKey == paymentSystemKey).ToList();

        public IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor)
        {
            paymentSystems.Add(paymentProcessor.PaymentSystemKey, paymentProcessor);
            return Disposable.Create(() => paymentSystems.Remove(paymentProcessor.PaymentSystemKey));
        }

        public IDisposable RegisterChequeTaskProcessor(IChequeTaskProcessor chequeTaskProcessor)
        {
            chequeTaskProcessors.Add(chequeTaskProcessor);
            return Disposable.Create(() => chequeTaskProcessors.Remove(chequeTaskProcessor));
        }

        public IDisposable RegisterExternalOperation<TRequest, TResponse>(string pluginName, string operationName, Func<TRequest, TResponse> handler,
            Func<string, TRequest> requestDeserializer, Func<TResponse, string> responseSerializer)
        {
            var key = pluginName + "/" + operationName;
            externalOperations.Add(key, handler);
            return Disposable.Create(() => externalOperations.Remove(key));
        }

        public IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager vm, IReceiptPrinter printer)> callback)
        {
            menuButtons.Add(caption, callback);
            return Disposable.Create(() => menuButtons.Remove(caption));
        }

        public IOrder GetOrderById(Guid orderId) =>
            TryGetOrderById(orderId) ?? throw new InvalidOperationException($"Order {orderId} not found");

        public IOrder TryGetOrderById(Guid orderId) => Orders.FirstOrDefault(o => o.Id == orderId);

        public IEditSession CreateEditSession() => new EditSession();

        public void SubmitChanges(IEditSession editSession, ICredentials credentials)
        {
            foreach (var change in ((EditSession)editSession).Changes)
                change();
        }

        /// <summary>
        /// In this stub any pin, even a wrong or empty one, gives credentials, while the real host
        /// checks the pin against its users and refuses one that matches none.
        /// </summary>
        public ICredentials AuthenticateByPin(string pin) => new Credentials();

        public ICredentials AuthenticateByUser(IUser user, Guid sessionId) => new Credentials();

        /// <summary>Pays the unprocessed payments of registered payment systems silently, closes the order and prints the cash cheque.</summary>
        public void PayOrder(IOrder order, bool printCheque, ICredentials credentials)
        {
            var o = (Order)order;
            foreach (var item in o.PaymentItems.Where(p => !p.IsProcessed).ToList())
            {
                ProcessorOf(item.Type)?.PaySilently(item.Sum, o, item, Guid.NewGuid(), null, Cashier, ReceiptPrinter, item.Context);
                item.IsProcessed = true;
            }
            o.Status = OrderStatus.Closed;
            o.CloseTime = DateTime.Now;
            if (printCheque)
            {
                var cheques = Notifications.CashChequePrinting.Raise(o.Id).Where(c => c != null);
                ReceiptPrinter.Print(new XElement("doc", new XElement("center", $"Cash cheque, order {o.Number}"),
                    new XElement("left", $"Sum: {o.ResultSum}"), cheques.Select(c => c.AfterCheque)));
            }
            Notifications.OrderChanged.OnNext(new EntityChangedEventArgs<IOrder>(o, EntityEventType.Updated));
        }

        public void ProcessPrepay(IOrder order, IPaymentItem paymentItem, ICredentials credentials)
        {
            var item = (PaymentItem)paymentItem;
            ProcessorOf(item.Type)?.PaySilently(item.Sum, order, item, Guid.NewGuid(), null, Cashier, ReceiptPrinter, item.Context);
            item.IsProcessed = true;
        }

        public void AddNotificationMessage(string message, string source) => AddMessage($"{source}: {message}");

        public void AddWarningMessage(string message, string source) => AddMessage($"{source} (warning): {message}");

        void AddMessage(string message)
        {
            lock (Messages)
                Messages.Add(message);
            Out.WriteLine("[message] " + message);
        }

        public IPrinterRef GetReportPrinter() => ReportPrinter;

        public void Print(IPrinterRef printer, XElement document) => ((Printer)printer).Print(document);

        public IEnumerable<ICashRegisterInfo> GetCashRegisterInfos() => new[] { CashRegister };

        /// <summary>
        /// This stub ignores the cash register argument and gives back its single cafe session, or
        /// null while none is open, for any register; the real host looks the session up for the
        /// register it is given.
        /// </summary>
        public ICafeSession TryGetCafeSessionByCashRegister(ICashRegisterInfo cashRegister) => CafeSession;

        #endregion

        public string GetDataStorageDirectoryPath() => DataStorageDirectory;

        #region ILog: the plug-in's log goes to plugin.log in the data storage directory

        void Write(string level, string message)
        {
            lock (logLock)
                File.AppendAllText(Path.Combine(DataStorageDirectory, "plugin.log"), $"{DateTime.Now:HH:mm:ss.fff} {level} {message}{Environment.NewLine}");
        }

        public void Info(string message) => Write("INFO", message);
        public void InfoFormat(string format, params object[] args) => Write("INFO", string.Format(format, args));
        public void Warn(string message) => Write("WARN", message);
        public void Error(string message) => Write("ERROR", message);
        public void Error(string message, Exception exception) => Write("ERROR", message + " " + exception);

        #endregion
    }

    public class Notifications : INotificationService
    {
        public Subject<IScreen> ScreenChanged { get; } = new Subject<IScreen>();
        public Subject<EntityChangedEventArgs<IOrder>> OrderChanged { get; } = new Subject<EntityChangedEventArgs<IOrder>>();
        public Subject<(IOrder order, IUser user)> OrderBillCancelled { get; } = new Subject<(IOrder order, IUser user)>();
        public Subject<(IOrder order, IUser user, IOperationService operationService, IViewManager viewManager)> BeforeOrderBill { get; } =
            new Subject<(IOrder order, IUser user, IOperationService operationService, IViewManager viewManager)>();
        public Subject<(IOrder order, IReadOnlyCollection<IPaymentItem> payItems, IOperationService operationService, IViewManager viewManager)> BeforeDoCheque { get; } =
            new Subject<(IOrder order, IReadOnlyCollection<IPaymentItem> payItems, IOperationService operationService, IViewManager viewManager)>();
        public Subject<(IReceiptPrinter printer, IViewManager vm)> CafeSessionOpening { get; } = new Subject<(IReceiptPrinter printer, IViewManager vm)>();
        public Subject<(IReceiptPrinter printer, IViewManager vm)> CafeSessionClosing { get; } = new Subject<(IReceiptPrinter printer, IViewManager vm)>();
        public ChequePrinting<BillCheque> BillChequePrinting { get; } = new ChequePrinting<BillCheque>();
        public ChequePrinting<CashCheque> CashChequePrinting { get; } = new ChequePrinting<CashCheque>();

        IObservable<IScreen> INotificationService.ScreenChanged => ScreenChanged;
        IObservable<EntityChangedEventArgs<IOrder>> INotificationService.OrderChanged => OrderChanged;
        IObservable<(IOrder order, IUser user)> INotificationService.OrderBillCancelled => OrderBillCancelled;
        IObservable<(IOrder order, IUser user, IOperationService operationService, IViewManager viewManager)> INotificationService.BeforeOrderBill => BeforeOrderBill;
        IObservable<(IOrder order, IReadOnlyCollection<IPaymentItem> payItems, IOperationService operationService, IViewManager viewManager)> INotificationService.BeforeDoCheque => BeforeDoCheque;
        IObservable<(IReceiptPrinter printer, IViewManager vm)> INotificationService.CafeSessionOpening => CafeSessionOpening;
        IObservable<(IReceiptPrinter printer, IViewManager vm)> INotificationService.CafeSessionClosing => CafeSessionClosing;
        IChequePrinting<BillCheque> INotificationService.BillChequePrinting => BillChequePrinting;
        IChequePrinting<CashCheque> INotificationService.CashChequePrinting => CashChequePrinting;
    }

    public class ChequePrinting<TCheque> : IChequePrinting<TCheque>
    {
        readonly List<Func<Guid, TCheque>> handlers = new List<Func<Guid, TCheque>>();

        public IDisposable Subscribe(Func<Guid, TCheque> handler)
        {
            handlers.Add(handler);
            return Disposable.Create(() => handlers.Remove(handler));
        }

        public List<TCheque> Raise(Guid orderId) => handlers.ToList().Select(h => h(orderId)).ToList();
    }

    public class EditSession : IEditSession
    {
        public List<Action> Changes { get; } = new List<Action>();

        public void AddPaymentItem(decimal sum, string additionalData, IPaymentType paymentType, IOrder order) =>
            Changes.Add(() => ((Order)order).PaymentItems.Add(new PaymentItem { Type = paymentType, Sum = sum }));

        public void AddExternalPaymentItem(decimal sum, bool isProcessed, string additionalData, string externalId, IPaymentType paymentType, IOrder order, IUser cashier) =>
            Changes.Add(() => ((Order)order).PaymentItems.Add(new PaymentItem { Type = paymentType, Sum = sum, IsProcessed = isProcessed }));

        public void ChangePaymentItemSum(decimal sum, decimal minSum, decimal maxSum, IPaymentItem paymentItem, IOrder order) =>
            Changes.Add(() => ((PaymentItem)paymentItem).Sum = sum);

        public void DeletePaymentItem(IPaymentItem paymentItem, IOrder order) =>
            Changes.Add(() => ((Order)order).PaymentItems.Remove((PaymentItem)paymentItem));
    }

    public class Order : IOrder
    {
        public Guid Id { get; } = Guid.NewGuid();
        public int Number { get; set; }
        public OrderStatus Status { get; set; }
        public decimal ResultSum { get; set; }
        public decimal ProcessedPaymentsSum => PaymentItems.Where(p => p.IsProcessed).Sum(p => p.Sum);
        public DateTime OpenTime { get; set; } = DateTime.Now;
        public DateTime? CloseTime { get; set; }
        public List<PaymentItem> PaymentItems { get; } = new List<PaymentItem>();
        public IReadOnlyList<IPaymentItem> Payments => PaymentItems.ToList();
    }

    public class DeliveryOrder : Order, IDeliveryOrder
    {
    }

    public class PaymentItem : IPaymentItem
    {
        public IPaymentType Type { get; set; }
        public decimal Sum { get; set; }
        public bool IsProcessed { get; set; }
        public PaymentDataContext Context { get; } = new PaymentDataContext();
    }

    public class PaymentType : IPaymentType
    {
        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; set; }
        public string PaymentSystemKey { get; set; }
    }

    public class PaymentDataContext : IPaymentDataContext
    {
        object rollbackData;

        public void SetRollbackData<T>(T data) => rollbackData = data;
        public T GetRollbackData<T>() => rollbackData is T data ? data : default(T);
    }

    public class User : IUser
    {
    }

    public class Credentials : ICredentials
    {
    }

    public class CashRegister : ICashRegisterInfo
    {
    }

    public class CafeSession : ICafeSession
    {
        public DateTime OpenTime { get; set; }
    }

    public class Screen : IScreen
    {
    }

    public class OrderPayScreen : IOrderPayScreen
    {
    }

    /// <summary>A printer that writes each document out and keeps the last one.</summary>
    public class Printer : IReceiptPrinter, IPrinterRef
    {
        readonly string name;
        readonly TextWriter output;

        public Printer(string name, TextWriter output)
        {
            this.name = name;
            this.output = output;
        }

        public XElement Last { get; private set; }

        public void Print(ReceiptSlip slip) => Print(slip.Doc);

        public void Print(XElement document)
        {
            Last = document;
            output.WriteLine($"[{name}]{Environment.NewLine}{document}");
        }
    }

    /// <summary>A view manager whose answers come from its caller: Answer gets each question; null or empty cancels.</summary>
    public class ViewManager : IViewManager
    {
        readonly TextWriter output;

        public ViewManager(TextWriter output)
        {
            this.output = output;
        }

        public Func<string, string> Answer { get; set; } = question => null;

        public InputDialogResult ShowInputDialog(string title, InputDialogTypes type) =>
            int.TryParse(Answer(title), out var number) ? new NumberInputDialogResult { Number = number } : null;

        public InputDialogResult ShowExtendedKeyboardDialog(string title, string initialText, bool enableCardAndBarcode)
        {
            var answer = Answer(title);
            return string.IsNullOrEmpty(answer) ? null : new StringInputDialogResult { Result = answer };
        }

        public int ShowChooserPopup(string title, IReadOnlyList<string> buttons) =>
            int.TryParse(Answer($"{title} ({string.Join(", ", buttons.Select((b, i) => $"{i}: {b}"))})"), out var index) ? index : -1;

        public void ShowOkPopup(string title, string message) => output.WriteLine($"[popup] {title}{Environment.NewLine}{message}");

        public void ShowErrorPopup(string message) => output.WriteLine("[error popup] " + message);

        public void ChangeProgressBarMessage(string message) => output.WriteLine("[progress] " + message);
    }
}
