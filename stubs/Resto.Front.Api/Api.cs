/*
 * Stand-in for the point-of-sale host's plug-in API (namespace Resto.Front.Api), which no registry
 * serves. It holds exactly the types and members that the plug-in in src/ uses, with the
 * signatures it calls them with. Host.cs beside it is the in-memory host behind PluginContext.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Print;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Devices;
using Resto.Front.Api.Editors;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    public interface IFrontPlugin : IDisposable
    {
    }

    public interface ILog
    {
        void Info(string message);
        void InfoFormat(string format, params object[] args);
        void Warn(string message);
        void Error(string message);
        void Error(string message, Exception exception);
    }

    public interface IIntegrationService
    {
        string GetDataStorageDirectoryPath();
    }

    public static class PluginContext
    {
        public static ILog Log { get; set; }
        public static IOperationService Operations { get; set; }
        public static INotificationService Notifications { get; set; }
        public static IIntegrationService Integration { get; set; }
    }

    public interface IOperationService
    {
        IEnumerable<IPaymentType> GetActivePaymentTypes(string paymentSystemKey);
        IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor);
        IDisposable RegisterChequeTaskProcessor(IChequeTaskProcessor chequeTaskProcessor);
        IDisposable RegisterExternalOperation<TRequest, TResponse>(string pluginName, string operationName, Func<TRequest, TResponse> handler,
            Func<string, TRequest> requestDeserializer, Func<TResponse, string> responseSerializer);
        IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager vm, IReceiptPrinter printer)> callback);
        IOrder GetOrderById(Guid orderId);
        IOrder TryGetOrderById(Guid orderId);
        IEditSession CreateEditSession();
        void SubmitChanges(IEditSession editSession, ICredentials credentials);
        ICredentials AuthenticateByPin(string pin);
        ICredentials AuthenticateByUser(IUser user, Guid sessionId);
        void PayOrder(IOrder order, bool printCheque, ICredentials credentials);
        void ProcessPrepay(IOrder order, IPaymentItem paymentItem, ICredentials credentials);
        void AddNotificationMessage(string message, string source);
        void AddWarningMessage(string message, string source);
        IPrinterRef GetReportPrinter();
        void Print(IPrinterRef printer, XElement document);
        IEnumerable<ICashRegisterInfo> GetCashRegisterInfos();
        ICafeSession TryGetCafeSessionByCashRegister(ICashRegisterInfo cashRegister);
    }

    public interface IChequePrinting<TCheque>
    {
        IDisposable Subscribe(Func<Guid, TCheque> handler);
    }

    public interface INotificationService
    {
        IObservable<IScreen> ScreenChanged { get; }
        IObservable<EntityChangedEventArgs<IOrder>> OrderChanged { get; }
        IObservable<(IOrder order, IUser user)> OrderBillCancelled { get; }
        IObservable<(IOrder order, IUser user, IOperationService operationService, IViewManager viewManager)> BeforeOrderBill { get; }
        IObservable<(IOrder order, IReadOnlyCollection<IPaymentItem> payItems, IOperationService operationService, IViewManager viewManager)> BeforeDoCheque { get; }
        IObservable<(IReceiptPrinter printer, IViewManager vm)> CafeSessionOpening { get; }
        IObservable<(IReceiptPrinter printer, IViewManager vm)> CafeSessionClosing { get; }
        IChequePrinting<BillCheque> BillChequePrinting { get; }
        IChequePrinting<CashCheque> CashChequePrinting { get; }
    }

    public interface IPaymentDataContext
    {
        void SetRollbackData<T>(T data);
        T GetRollbackData<T>();
    }

    public interface IPaymentProcessor : IDisposable
    {
        string PaymentSystemKey { get; }
        string PaymentSystemName { get; }
        bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context);
        void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);
        void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);
        void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);
        void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager);
    }
}

namespace Resto.Front.Api.Attributes
{
    /// <summary>Metadata only: licensing is the host's and stays outside this stand-in.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId)
        {
        }
    }
}

namespace Resto.Front.Api.Exceptions
{
    public class PaymentActionCancelledException : Exception
    {
        public PaymentActionCancelledException(string message, bool showStackTrace) : base(message)
        {
        }
    }

    public class PaymentActionFailedException : Exception
    {
        public PaymentActionFailedException(string message, bool showStackTrace) : base(message)
        {
        }
    }
}

namespace Resto.Front.Api.Extensions
{
    public static class OperationServiceExtensions
    {
        /// <summary>Changes the payment item's sum in an edit session that is submitted at once.</summary>
        public static void ChangePaymentItemSum(this IOperationService operationService, decimal sum, decimal minSum, decimal maxSum,
            IPaymentItem paymentItem, IOrder order, ICredentials credentials)
        {
            var editSession = operationService.CreateEditSession();
            editSession.ChangePaymentItemSum(sum, minSum, maxSum, paymentItem, order);
            operationService.SubmitChanges(editSession, credentials);
        }
    }
}

namespace Resto.Front.Api.Editors
{
    public interface IEditSession
    {
        void AddPaymentItem(decimal sum, string additionalData, IPaymentType paymentType, IOrder order);
        void AddExternalPaymentItem(decimal sum, bool isProcessed, string additionalData, string externalId, IPaymentType paymentType, IOrder order, IUser cashier);
        void ChangePaymentItemSum(decimal sum, decimal minSum, decimal maxSum, IPaymentItem paymentItem, IOrder order);
        void DeletePaymentItem(IPaymentItem paymentItem, IOrder order);
    }
}

namespace Resto.Front.Api.Data.Common
{
    public enum EntityEventType
    {
        Updated
    }

    public class EntityChangedEventArgs<T>
    {
        public EntityChangedEventArgs(T entity, EntityEventType eventType)
        {
            Entity = entity;
            EventType = eventType;
        }

        public T Entity { get; }
        public EntityEventType EventType { get; }
    }
}

namespace Resto.Front.Api.Data.Orders
{
    public enum OrderStatus
    {
        New,
        Closed,
        Deleted
    }

    public interface IOrder
    {
        Guid Id { get; }
        int Number { get; }
        OrderStatus Status { get; }
        decimal ResultSum { get; }
        decimal ProcessedPaymentsSum { get; }
        DateTime OpenTime { get; }
        DateTime? CloseTime { get; }
        IReadOnlyList<IPaymentItem> Payments { get; }
    }

    public interface IDeliveryOrder : IOrder
    {
    }

    public interface IPaymentItem
    {
        IPaymentType Type { get; }
        decimal Sum { get; }
    }
}

namespace Resto.Front.Api.Data.Payments
{
    public interface IPaymentType
    {
        Guid Id { get; }
        string Name { get; }
    }
}

namespace Resto.Front.Api.Data.Kitchen
{
    public interface IKitchenOrder
    {
        Guid Id { get; }
        int Number { get; }
    }
}

namespace Resto.Front.Api.Data.Security
{
    public interface IUser
    {
    }

    public interface ICredentials
    {
    }
}

namespace Resto.Front.Api.Data.Screens
{
    public interface IScreen
    {
    }

    public interface IOrderPayScreen : IScreen
    {
    }
}

namespace Resto.Front.Api.Data.Organization
{
    public interface IPointOfSale
    {
    }

    public interface ICafeSession
    {
        DateTime OpenTime { get; }
    }
}

namespace Resto.Front.Api.Data.Print
{
    public interface IPrinterRef
    {
    }
}

namespace Resto.Front.Api.Data.Cheques
{
    public interface IReceiptPrinter
    {
        void Print(ReceiptSlip slip);
    }

    public class ReceiptSlip
    {
        public XElement Doc { get; set; }
    }

    public class BillCheque
    {
        public XElement AfterFooter { get; set; }
    }

    public class CashCheque
    {
        public XElement AfterCheque { get; set; }
    }
}

namespace Resto.Front.Api.Data.View
{
    public enum InputDialogTypes
    {
        Number,
        WholePositiveNumber
    }

    public abstract class InputDialogResult
    {
    }

    public class NumberInputDialogResult : InputDialogResult
    {
        public int Number { get; set; }
    }

    public class StringInputDialogResult : InputDialogResult
    {
        public string Result { get; set; }
    }

    public class BarcodeInputDialogResult : InputDialogResult
    {
        public string Barcode { get; set; }
    }

    public class CardInputDialogResult : InputDialogResult
    {
        public string Track2 { get; set; }
    }
}

namespace Resto.Front.Api.UI
{
    public interface IViewManager
    {
        Data.View.InputDialogResult ShowInputDialog(string title, Data.View.InputDialogTypes type);
        Data.View.InputDialogResult ShowExtendedKeyboardDialog(string title, string initialText, bool enableCardAndBarcode);
        int ShowChooserPopup(string title, IReadOnlyList<string> buttons);
        void ShowOkPopup(string title, string message);
        void ShowErrorPopup(string message);
        void ChangeProgressBarMessage(string message);
    }
}

namespace Resto.Front.Api.Data.Device
{
    public interface ICashRegisterInfo
    {
    }

    public class BeforeDoCheckActionResult
    {
    }

    public class CashRegisterChequeExtensions
    {
    }
}

namespace Resto.Front.Api.Data.Device.Tasks
{
    public abstract class ChequeTask
    {
    }

    public class BillTask : ChequeTask
    {
        public Guid OrderId { get; set; }
    }
}

namespace Resto.Front.Api.Data.Device.Results
{
    public class PostResult
    {
    }
}

namespace Resto.Front.Api.Devices
{
    using Resto.Front.Api.Data.Device.Results;
    using Resto.Front.Api.Data.Device.Tasks;

    public interface IChequeTaskProcessor
    {
        bool IsPrimary { get; }
        BeforeDoCheckActionResult BeforeDoCheckAction(ChequeTask chequeTask, ICashRegisterInfo device, CashRegisterChequeExtensions chequeExtensions, IViewManager viewManager);
        void AfterDoCheckAction(ChequeTask chequeTask, PostResult result, ICashRegisterInfo device, IViewManager viewManager);
        void BeforeOpenSession(ICashRegisterInfo device, IUser authUser, IViewManager viewManager);
        void AfterOpenSession(ICashRegisterInfo device, PostResult result, IViewManager viewManager);
        void BeforePayIn(ICashRegisterInfo device, decimal sumToPayIn, bool isCloseSession, IUser cashier, IViewManager viewManager);
        void AfterPayIn(ICashRegisterInfo device, decimal sum, PostResult result, IViewManager viewManager);
        void BeforePayOut(ICashRegisterInfo device, decimal availableSum, ref decimal sumToPayOut, bool isCloseSession, IUser cashier, IViewManager viewManager);
        void AfterPayOut(ICashRegisterInfo device, decimal sum, PostResult result, IViewManager viewManager);
        void BeforeXReport(ICashRegisterInfo device, IUser authUser, IViewManager viewManager);
        void AfterXReport(ICashRegisterInfo device, PostResult result, IViewManager viewManager);
        void BeforeZReport(ICashRegisterInfo device, decimal cashRest, IUser authUser, IViewManager viewManager);
        void AfterZReport(ICashRegisterInfo device, PostResult result, IUser authUser, IViewManager viewManager);
    }
}
