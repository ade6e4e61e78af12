/*
 * Adds payment through the SBP service to the Resto front-end by creating a QR code for an order,
 * tracking it and closing the order once the payment is confirmed. The constructor registers the
 * payment system, a cheque task processor, notification handlers and external operations, and
 * starts a polling timer and a WPF dispatcher thread. OrderBill asks SBP for a QR code, stores an
 * SBPData entry with status New and prints or shows the code. timer_callback polls SBP for every
 * New entry and, on acceptance, adds the payment item and pays or prepays the order.
 * CheckOrderAndReturn refunds or deactivates the QR once the SBP payment item is gone. The static
 * field number carries the cash link chosen in BeforeOrderBill to the next OrderBill call and is
 * cleared again in BeforeDoCheque and CheckOrderAndReturn.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reactive.Disposables;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Xml.Linq;
using Newtonsoft.Json;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Print;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Editors;
using Resto.Front.Api.SBPPlugin.Properties;
using Resto.Front.Api.SBPPlugin.Requests;
using Resto.Front.Api.UI;
using Application = System.Windows.Application;

namespace Resto.Front.Api.SBPPlugin
{
    [PluginLicenseModuleId(21036918)]
    public class SBPPlugin : IFrontPlugin, IObserver<IScreen>, IObserver<EntityChangedEventArgs<IOrder>>
    {
        #region Version 54 specifics

        /// <summary>
        /// Read once when the type is initialized. It chooses which notifications the constructor
        /// subscribes to (OrderChanged in place of BillChequePrinting and BeforeOrderBill) and
        /// whether CashChequePrinting attaches a QR code or runs the refund check.
        /// </summary>
        public static bool use_fz54 = Settings.Default.fz_54;

        /// <summary>
        /// Maps SBP response codes to operator messages for GenerateCashLinks. A code missing from
        /// the table, or a null response, is shown as an unknown error.
        /// </summary>
        private static Dictionary<string, string> _errorCodes = new Dictionary<string, string>
        {
            { "-1", "Некорректные параметры запроса" },
            { "-2", "Внутренняя ошибка системы" },
            { "-5", "Нарушена уникальность sourceId, сформируйте новый запрос" },
            { "-9", "На расчетном счете присутствуют ограничения, совершение операций невозможно, обратитесь в Банк" },
            { "-10", "Юридическое лицо или расчетный счет не зарегистрированы в СБП" },
            { "-11", "ТСП не зарегистрировано в СБП" },
            { "-45", "Деактивация не выполнена. Проверьте параметры, повторите запрос" },
            { "-58", "Значение qrcId не найдено" },
            { "-53", "Неверный формат redirectUrl" },
            { "-86", "Невозможно выполнить операцию, ошибка вызова СБП. Повторите запрос позжe" }
        };

        /// <summary>
        /// Static so that static members such as PaymentType and CheckOrderAndReturn, and the
        /// external operation handlers, can reach it. It is assigned in the constructor before
        /// anything reads it.
        /// </summary>
        public static SBPPaymentProcessor PaymentProcessor;


        public static IPaymentType PaymentType
        {
            get
            {
                // Queried again on every access rather than cached. It returns null when no active
                // payment type is bound to the processor's key, and timer_callback checks for that
                // case.
                return PluginContext.Operations.GetActivePaymentTypes(PaymentProcessor.PaymentSystemKey).FirstOrDefault();
            }
        }

        // Cash links
        public static Storage<List<CashLink>> CashLinksStorage { get; set; }


        /// <summary>
        /// Subscribed as an observer of OrderBillCancelled. A second, lambda-based handler for the
        /// same event is added next to it.
        /// </summary>
        private OrderBillCancelled orderBillCancelled;
        #endregion


        #region disposer
        /// <summary>
        /// Drives timer_callback. The callback itself reschedules the timer, so the period passed
        /// at creation is not the only one that applies.
        /// </summary>
        private Timer timer;
        /// <summary>
        /// Every registration handle is pushed here. Dispose pops them in reverse order, so the
        /// last subscription made is the first one released.
        /// </summary>
        readonly Stack<IDisposable> subscriptions;

        /// <summary>
        /// Releases subscriptions first so that no handler fires during teardown, then stops the
        /// poller, then shuts down the UI dispatcher thread.
        /// </summary>
        public void Dispose()
        {
            while (subscriptions.Count > 0)
                subscriptions.Pop().Dispose();
            timer?.Dispose();

            ShutdownUiDispatcher();
        }
        #endregion

        #region constructor
        public SBPPlugin()
        {
            subscriptions = new Stack<IDisposable>();
            PluginContext.Log.Info("SBPPlugin Initialization started.");
            PluginContext.Log.Info("UseFZ54: " + use_fz54);
            // Sets TLS 1.2 for every ServicePointManager-based HTTP connection in the process, not
            // only for the SBP calls.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            //Cash links
            CashLinksStorage = new Storage<List<CashLink>>("cashlinks.json");
            // Calling GetData here also logs how many cash links were loaded from cashlinks.json.
            PluginContext.Log.Info($"CashLinksStorage: {CashLinksStorage.GetData().Count}, use_cash_links: {Settings.Default.use_cash_links}");

            // Кнопка оплаты
            PaymentProcessor = new SBPPaymentProcessor();
            orderBillCancelled = new OrderBillCancelled();
            // Each Register/Subscribe result is an IDisposable that Dispose releases later.
            subscriptions.Push(PluginContext.Operations.RegisterPaymentSystem(PaymentProcessor));
            // Routes screen changes to OnNext(IScreen), which records CurrentScreen.
            subscriptions.Push(PluginContext.Notifications.ScreenChanged.Subscribe(this));

            //Кнопка возврата
            subscriptions.Push(PluginContext.Operations.RegisterChequeTaskProcessor(new ChequeTaskProcessor()));

            //Закрытие/открытие смены
            subscriptions.Push(PluginContext.Notifications.CafeSessionClosing.Subscribe(x => CafeSessionClosing(x.printer, x.vm)));
            // The open time saved here becomes the start of the SBP report printed at session
            // close.
            subscriptions.Push(PluginContext.Notifications.CafeSessionOpening.Subscribe(x => CafeSessionOpening(x.printer, x.vm)));


            //Печать QR
            if (!use_fz54)
                subscriptions.Push(PluginContext.Notifications.BillChequePrinting.Subscribe(OrderBill));

            // In FZ-54 mode, order updates drive OnNext(EntityChangedEventArgs<IOrder>), which
            // starts the refund check when an order is closed or deleted.
            if (use_fz54)
                subscriptions.Push(PluginContext.Notifications.OrderChanged.Subscribe(this));
            // Subscribed in both modes. It can request a cash link number before the cheque is
            // printed.
            subscriptions.Push(PluginContext.Notifications.BeforeDoCheque.Subscribe(BeforeDoCheque));

            //Печать чека о возврате
            subscriptions.Push(PluginContext.Notifications.CashChequePrinting.Subscribe(CashChequePrinting));

            // Отмена предварительного счета. При регистрации ФР предварительный чек стирается в памяти.
            // Поэтому необходимо следить за отменой и снимать QR код в симуляторе
            subscriptions.Push(PluginContext.Notifications.OrderBillCancelled.Subscribe(this.orderBillCancelled));
            // Deactivates the cash QR of the cancelled bill's order. It passes null and false as
            // the last two arguments.
            subscriptions.Push(PluginContext.Notifications.OrderBillCancelled.Subscribe(ctx =>
                PaymentProcessor.DeactivateCashQR(ctx.Item1.Id, ctx.Item1.Number, null, false)));

            // Waits up to 3 seconds for a New storage entry for the order and returns its QR
            // payload. If none appears it throws "NOT FOUND". Only orderGuid is read; the other
            // tuple fields are not used.
            subscriptions.Push(PluginContext.Operations.RegisterExternalOperation("SbpPluginOperations", "GetSbpPaymentUrl", ((
                Guid orderGuid, // Guid транзакции той платежной системы, которая вызывает обработчик.
                string operationId, // Уникальный идентификатор операции (например, идентификатор платежа из PayAPI).
                int processPaymentType, // Тип обработки платежа (1 - отмена платежа, 0 - обработка платежа).
                Guid paymentGuid // ID платежа в Front.Api
                ) context) => {
                    PluginContext.Log.Info("GetSbpPaymentUrl");
                    System.Diagnostics.Stopwatch sw = new System.Diagnostics.Stopwatch();
                    sw.Start();
                    // Checks every 100 ms, which gives about 30 attempts before the deadline.
                    while (sw.Elapsed < TimeSpan.FromSeconds(3))
                    {
                        var data = Storage.GetData(context.orderGuid, OrderStatusEnum.New);
                        if (data == null)
                        {
                            Thread.Sleep(100);
                            continue;
                        }
                        PluginContext.Log.Info("GetSbpPaymentUrl: " + data?.response.data.payload);
                        return data?.response.data.payload;
                    }
                    PluginContext.Log.Info("GetSbpPaymentUrl exception");
                    throw new Exception("NOT FOUND");
                },
                null,
                null
                ));

            // Only raises the static cancel flag on SBPPaymentProcessor and returns an empty
            // string. None of the context fields are used.
            subscriptions.Push(PluginContext.Operations.RegisterExternalOperation("SbpPluginOperations", "CancelSBPPayment", ((
                string orderGuid, // Guid транзакции той платежной системы, которая вызывает обработчик.
                string operationId, // Уникальный идентификатор операции (например, идентификатор платежа из PayAPI).
                int processPaymentType, // Тип обработки платежа (1 - отмена платежа, 0 - обработка платежа).
                Guid paymentGuid // ID платежа в Front.Api
                ) context) => {
                    PluginContext.Log.Info("CancelSBPPayment");
                    SBPPaymentProcessor.cancel = true;
                    return "";
                },
                null,
                null
                ));

            // Unlike GetSbpPaymentUrl, this creates the QR itself through OrderBill and then reads
            // the stored entry without filtering by status.
            subscriptions.Push(PluginContext.Operations.RegisterExternalOperation("SbpPluginOperations", "SmartGetSbpPaymentUrl", ((
                Guid orderGuid, // Guid транзакции той платежной системы, которая вызывает обработчик.
                string operationId, // Уникальный идентификатор операции (например, идентификатор платежа из PayAPI).
                int processPaymentType, // Тип обработки платежа (1 - отмена платежа, 0 - обработка платежа).
                Guid paymentGuid // ID платежа в Front.Api
                ) context) => {
                    PluginContext.Log.Info("SmartGetSbpPaymentUrl");
                    OrderBill(context.orderGuid);
                    var data = Storage.GetData(context.orderGuid);
                    if(data != null)
                        return data?.response?.data.payload;
                    throw new Exception("NOT FOUND");
                },
                null,
                null
                ));


            // query is a JSON QrRequest. The handler sets the SBP payment item to request.sum,
            // creates the QR and flags the entry as a prepayment, so that timer_callback takes the
            // ProcessPrepay path when the payment is accepted.
            subscriptions.Push(PluginContext.Operations.RegisterExternalOperation("SbpPluginOperations", "GetSbpPrepaymentPaymentUrl", ((
                string query, // Guid транзакции той платежной системы, которая вызывает обработчик.
                string operationId, // Уникальный идентификатор операции (например, идентификатор платежа из PayAPI).
                int processPaymentType, // Тип обработки платежа (1 - отмена платежа, 0 - обработка платежа).
                Guid paymentGuid // ID платежа в Front.Api
                ) context) => {
                    PluginContext.Log.Info("GetSbpPrepaymentPaymentUrl " + context.query);
                    var request=JsonConvert.DeserializeObject<QrRequest>(context.query);
                    // Adds a regular SBP item first so that GetSum inside OrderBill returns
                    // exactly this amount. For example, a request.sum of 500 gives an item of 500,
                    // and GetSum returns 500.
                    SetType(PaymentType, request.orderId, request.sum, request.sum, request.sum, PluginContext.Operations, false);
                    OrderBill(request.orderId);
                    var data = Storage.GetData(request.orderId);
                    if (data != null)
                    {
                        data.prepayment = true;
                        // Saved at once so the prepayment flag is kept in storage for the poller.
                        Storage.Save();
                        return data?.response?.data.payload;
                    }
                    throw new Exception("NOT FOUND");
                },
                null,
                null
                ));
            //Запускаем опрашиватель 
            timer = new Timer(timer_callback, null, Timeout.InfiniteTimeSpan, Settings.Default.interval);
            // The timer was created with an infinite due time and is started only here, once the
            // timer field is assigned, because timer_callback calls timer.Change.
            timer.Change(TimeSpan.FromSeconds(0), Settings.Default.interval);

            //Кассовые ссылки
            if (Settings.Default.use_cash_links)
            {
                // Replaces every stored cash link with a newly entered set; see GenerateCashLinks.
                subscriptions.Push(PluginContext.Operations.AddButtonToPluginsMenu("Русский стандарт: Ввести кассовые ссылки",
                    x =>
                    {
                        GenerateCashLinks(x.vm, x.printer);
                    }));

                // Sets or resets the default cash link. A value of -1 means no default.
                subscriptions.Push(PluginContext.Operations.AddButtonToPluginsMenu("Русский стандарт: Кассовая ссылка по умолчанию",
                    x =>
                    {
                        //Когда кассовая ссылка уже установлена
                        var cashLinkNumber = Settings.Default.default_cash_link;
                        if (Settings.Default.default_cash_link != (-1))
                        {
                            string createButtonText = $"Текущая ссылка: {Settings.Default.default_cash_link}\nВыберите действие";
                            var buttons = new List<string> { "Ввести новый номер", "Сбросить" };

                            var result = x.vm.ShowChooserPopup(createButtonText, buttons);
                            // A result of -1 from the chooser means the popup was dismissed, so
                            // nothing changes.
                            if (result == -1)
                                return;
                            // Cancelling the number dialog keeps the current default, because of
                            // the fallback after ??.
                            if (result == 0)
                                cashLinkNumber = ((NumberInputDialogResult)x.vm.ShowInputDialog("Введите номер кассовой ссылки", InputDialogTypes.WholePositiveNumber))?.Number ?? Settings.Default.default_cash_link;
                            if (result == 1)
                                cashLinkNumber = (-1);
                        }
                        else
                            cashLinkNumber = ((NumberInputDialogResult)x.vm.ShowInputDialog("Введите номер кассовой ссылки", InputDialogTypes.WholePositiveNumber))?.Number ?? Settings.Default.default_cash_link;
                        // Persisted so the choice survives restarts. Resetting stores -1.
                        Settings.Default.default_cash_link = cashLinkNumber;
                        Settings.Default.Save();
                    }));
                // The operator is asked for a cash link before the bill only with cash links
                // enabled and outside FZ-54 mode.
                if (!use_fz54)
                    subscriptions.Push(PluginContext.Notifications.BeforeOrderBill.Subscribe(BeforeOrderBill));
            }

            // Запускаем диспетчер потока UI
            InitializeUiDispatcher();
        }

        #endregion

        #region Касса

        /// <summary>
        /// Returns early when the cheque has no SBP payment, the order is closed, or the order is
        /// already fully paid. It also returns when the stored entry is Paid. With cash links and
        /// no stored entry, it clears number and asks for a link through BeforeOrderBill.
        /// </summary>
        private void BeforeDoCheque((IOrder order, IReadOnlyCollection<IPaymentItem> payItems, IOperationService operationService, IViewManager viewManager) context)
        {
            try
            {
                PluginContext.Log.Info("BeforeDoCheque " + context.order.Id);
                if (!context.payItems.Any(x=>x.Type.Id==PaymentType.Id)
                        || context.order.Status == OrderStatus.Closed
                        || context.order.ProcessedPaymentsSum == context.order.ResultSum)
                    return;
                var data = Storage.GetData(context.order.Id);
                if (data?.status == OrderStatusEnum.Paid)
                {
                    PluginContext.Log.Info($"Order {context.order.Id} paid");
                    return;
                }

                // With no stored entry, any number left over from an earlier bill is discarded so
                // a fresh link is chosen.
                if (Settings.Default.use_cash_links && data == null)
                    number = null;

                // The viewManager passed on lets BeforeOrderBill show the input dialog. The user
                // is null on this path.
                if (Settings.Default.use_cash_links && !number.HasValue)
                    BeforeOrderBill((context.order, null, context.operationService, context.viewManager));
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
            }
        }

        /// <summary>
        /// Asks how many links to bind, clears the stored list, then reads each link and binds it
        /// through SBP. A code of -91 triggers a rebind through ChangeCashQr. Failed links are
        /// skipped after an error popup. At the end it writes a text file, shows the list, opens
        /// the folder and prints a slip of sourceIds.
        /// </summary>
        public void GenerateCashLinks(IViewManager vm, IReceiptPrinter rp)
        {
            var answer = vm.ShowInputDialog("Введите количество кассовых ссылок", InputDialogTypes.WholePositiveNumber) as NumberInputDialogResult;
            if (answer == null)
                return;
            // The old links are removed before any dialog, so cancelling midway leaves only the
            // links bound so far in memory.
            CashLinksStorage.RemoveAllData();
            for (int i = 1; i <= answer.Number; i++)
            {
                var cl = new CashLink();
                // Stays null, so both binding calls receive no sourceId from this method.
                string sourceId = null;
                var dialogResult = vm.ShowExtendedKeyboardDialog("Введите или считайте ссылку", "", true);
                // Tries card track 2, then barcode, then typed text. If the dialog gives none of
                // these, it falls back to the qrcId of the default cash link.
                string qrcId = (dialogResult as CardInputDialogResult)?.Track2 ?? (dialogResult as BarcodeInputDialogResult)?.Barcode ?? (dialogResult as StringInputDialogResult)?.Result ?? GetQrcIdByDefaultCashLink();

                PluginContext.Log.Info($"Ввели qrcId '{qrcId}'");
                // Keeps only the part after the last slash, so a scanned value "a/b/XYZ" becomes
                // "XYZ".
                if (qrcId != null && qrcId.Contains('/'))
                {
                    qrcId = qrcId.Split('/').Last();
                }

                // A null qrcId ends the whole method at once, skipping the save, file and print
                // steps below.
                if (qrcId == null)
                    return;
                cl.response = SBP.GenerateCashLinks(sourceId, qrcId);
                // On -91 the same qrcId is bound again through ChangeCashQr. Only code "0" from
                // that call counts as success.
                if (cl.response?.code == "-91")
                {
                    cl.response = SBP.ChangeCashQr(sourceId, qrcId);
                    if (cl.response?.code != "0")
                    {
                        string text = cl.response != null && _errorCodes.ContainsKey(cl.response.code) ? _errorCodes[cl.response.code] : "Неизвестная ошибка";
                        vm.ShowErrorPopup($"Не удалось перепривязать кассовую ссылку. Ошибка {text}");
                        cl = null;
                    }
                }
                else if (cl.response?.code != "0")
                {
                    string text = cl.response != null && _errorCodes.ContainsKey(cl.response.code) ? _errorCodes[cl.response.code] : "Неизвестная ошибка";
                    vm.ShowErrorPopup($"Не удалось привязать кассовую ссылку. Ошибка {text}");
                    cl = null;
                }
                // The link takes the loop index as its number, so a failure leaves a gap. For
                // example, three links with the second failing are stored as 1 and 3.
                if (cl != null)
                {
                    cl.number = i;
                    CashLinksStorage.GetData().Add(cl);
                }
            }
            CashLinksStorage.Save();
            // The file is rewritten on each run (append is false) in the plugin's data storage
            // directory.
            string path = System.IO.Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "Кассовые ссылки.txt");
            string linksText = "";
            XElement doc = new XElement("doc");
            using (System.IO.StreamWriter streamWriter = new System.IO.StreamWriter(path, false))
            {
                foreach (var cl in CashLinksStorage.GetData())
                {
                    // The file and popup list the QR payloads, while the printed slip lists
                    // sourceIds.
                    streamWriter.WriteLine($"№{cl.number}: {cl.response.data.payload}");
                    linksText += $"№{cl.number}: {cl.response.data.payload}\r\n";
                    doc.Add(new XElement("left", $"№{cl.number}: {cl.response.sourceId}"));
                }
            }
            vm.ShowOkPopup("Кассовые ссылки сгенерированы", $"После нажатия кнопки ОК откроется папка с файлом Кассовые ссылки.txt\r\n\r\n{linksText}");
            // Opens the folder containing the file in the Windows shell.
            System.Diagnostics.Process.Start(System.IO.Path.GetDirectoryName(path));
            rp.Print(new ReceiptSlip { Doc = doc });

        }

        /// <summary>
        /// Returns null when no default is set (-1) or no stored link has that number. Otherwise it
        /// returns that link's qrcId.
        /// </summary>
        private string GetQrcIdByDefaultCashLink()
        {
            return Settings.Default.default_cash_link != (-1) ? CashLinksStorage.GetData().FirstOrDefault(a => a.number == Settings.Default.default_cash_link)?.response.data.qrcId : null;
        }

        /// <summary>
        /// The saved time is what GetOpenDate returns as the report start.
        /// </summary>
        public void CafeSessionOpening(IReceiptPrinter printer, IViewManager vm)
        {
            Settings.Default.session_open_date = DateTime.Now;
            Settings.Default.Save();
        }

        /// <summary>
        /// Clears every SBP entry first, including pending ones, so the poller stops tracking them.
        /// The report is then fetched for the span from session open until now.
        /// </summary>
        public void CafeSessionClosing(IReceiptPrinter printer, IViewManager vm)
        {
            Storage.RemoveAllData();
            Storage.Save();
            if (!Settings.Default.print_sbp_report)
                return;
            try
            {
                var begin = GetOpenDate();
                var end = DateTime.Now;
                // A null report only produces a warning. Amounts are printed as received, labelled
                // in kopecks.
                var report = SBP.GetOperationsReport(begin, end);
                if (report != null)
                {
                    var doc = new XElement("doc");
                    doc.Add(new XElement("np"));
                    doc.Add($"Отчет по операциям СБП. Смена {begin}-{end}");
                    doc.Add(new XElement("np"));
                    if (report.payments != null)
                    {
                        doc.Add(new XElement("np"));
                        doc.Add($"Количество платежей СБП");
                        doc.Add(new XElement("np"));
                        doc.Add($"Количество оплат: {report.payments.count}");
                        doc.Add(new XElement("np"));
                        doc.Add("Общая сумма оплат за период отчета (в копейках): " + report.payments.sum);
                        doc.Add(new XElement("np"));
                    }
                    if (report.refunds != null)
                    {
                        doc.Add(new XElement("np"));
                        doc.Add($"Количество возвратов СБП");
                        doc.Add(new XElement("np"));
                        doc.Add($"Количество возвратов: {report.refunds.count}");
                        doc.Add(new XElement("np"));
                        doc.Add("Общая сумма возвратов за период отчета (в копейках): " + report.refunds.sum);
                        doc.Add(new XElement("np"));
                    }
                    if (report.total != null)
                    {
                        doc.Add(new XElement("np"));
                        doc.Add($"Общее количество операций СБП и итоговая сумма");
                        doc.Add(new XElement("np"));
                        doc.Add($"Общее количество операций: {report.total.count}");
                        doc.Add(new XElement("np"));
                        doc.Add("Итоговая сумма за период отчета (в копейках): " + report.total.sum);
                        doc.Add(new XElement("np"));
                    }
                    // The report goes to the printer passed with the session-closing notification.
                    printer.Print(new ReceiptSlip { Doc = doc });
                }
                else
                    PluginContext.Operations.AddWarningMessage("Ошибка при получении данных об операциях смены", "СБП");
            }
            catch (Exception exception)
            {
                // Errors are only logged. Storage was already cleared above.
                PluginContext.Log.Error($"Caught an error while creating operation report {exception}");
            }
        }

        /// <summary>
        /// Acts only when the order has a payment whose type name matches the SBP type; names are
        /// compared, not ids. In FZ-54 mode it creates the QR through OrderBill and puts it after
        /// the cheque. Otherwise it runs the refund check, which returns null.
        /// </summary>
        public CashCheque CashChequePrinting(Guid orderId)
        {
            IOrder order = PluginContext.Operations.TryGetOrderById(orderId);
            IPaymentType sbpPayment = PaymentType;
            if (order != null && sbpPayment != null && order.Payments.Any(c => c.Type?.Name == sbpPayment.Name))
            {
                PluginContext.Log.Info("CashCheque " + orderId);
                if (use_fz54)
                {
                    return new CashCheque
                    {
                        AfterCheque = OrderBill(orderId)?.AfterFooter
                    };
                }
                return CheckOrderAndReturn(orderId);
            }
            return null;
        }

        /// <summary>
        /// Does something only when a stored entry exists and the order no longer holds an SBP
        /// payment item. With cash links it deactivates the cash QR. Otherwise, if SBP reports the
        /// QR as ACCEPTED, it refunds order.ResultSum. Code "0" marks the entry Returned at once,
        /// and code "1" starts a background status poll.
        /// </summary>
        static CashCheque CheckOrderAndReturn(Guid orderId)
        {
            try
            {
                SBPData data = Storage.GetData(orderId);
                // Called on every invocation, before the stored entry is checked.
                Helper.Hide();
                if (data != null)
                {
                    var order = PluginContext.Operations.GetOrderById(orderId);
                    // While the order still carries an SBP payment item, no refund or deactivation
                    // happens.
                    if (order.Payments.FirstOrDefault(a => a.Type.Id == PaymentType.Id) == null)
                    {
                        if (Settings.Default.use_cash_links)
                        {
                            PaymentProcessor.DeactivateCashQR(data.orderId, order?.Number, null, false);
                        }
                        else
                        {
                            var stat = SBP.GetQrdStatus(data.response.sourceId, data.response.operationId, data.response.data.qrcId);
                            if (stat != null && stat.code == "0" && stat.data?.status == "ACCEPTED")
                            {
                                var res = SBP.ReturnPayment(data.response, order.ResultSum, stat.data.trxId,
                                    Helper.GetRefundPurpose(order));
                                // refundSourceId is stored before the result is checked, so it is
                                // kept even when the refund fails.
                                data.refundSourceId = res?.sourceId;
                                Storage.Save();
                                if (res?.code == "0")
                                {
                                    Storage.SetState(order.Id, OrderStatusEnum.Returned, true);
                                    Storage.Save();
                                }
                                else if (res?.code == "1")
                                {
                                    Task.Run(() =>
                                    {
                                        // Twelve tries five seconds apart give about one minute.
                                        // If no "0" arrives in that time, the entry keeps its
                                        // state.
                                        for (int i = 0; i < 12; i++)
                                        {
                                            var s = SBP.GetRefundStatus(data.response.sourceId, res.sourceId, res.refundId);
                                            if (s?.code == "0")
                                            {
                                                Storage.SetState(order.Id, OrderStatusEnum.Returned, true);
                                                Storage.Save();
                                                return;
                                            }
                                            Thread.Sleep(5000);
                                        }
                                    });
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                PluginContext.Log.Error(exception.ToString());
            }
            finally
            {
                // Runs on every path, so the next bill starts without a chosen cash link.
                number = null;
            }
            return null;
        }

        #endregion

        #region Опрашиватель

        /// <summary>
        /// Pushes the next run an hour away before working so that a long pass is not overlapped by
        /// another callback. The finally block restores the configured interval only when a payment
        /// type exists; otherwise polling stays hourly.
        /// </summary>
        void timer_callback(object s)
        {
            try
            {
                timer.Change(TimeSpan.FromHours(1), TimeSpan.FromHours(1));
                IPaymentType sbpPaymentType = PaymentType;
                if (sbpPaymentType == null)
                {
                    PluginContext.Log.Info("Не настроен тип оплаты");
                    PluginContext.Operations.AddWarningMessage("Не настроен тип оплаты", "СБП");
                    return;
                }
                // Only New entries that hold a QR response are polled.
                var pendingChecks = Storage.GetData(OrderStatusEnum.New)
                .Where(a => a.response != null)
                .ToList();
                if (pendingChecks.Count == 0)
                    return;
                foreach (var pendingCheck in pendingChecks)
                {
                    var order = PluginContext.Operations.TryGetOrderById(pendingCheck.orderId);
                    // Entries for missing or closed orders are skipped but stay New.
                    if (order == null || order.Status == OrderStatus.Closed)
                        continue;
                    var qrd = SBP.GetQrdStatus(pendingCheck.response.sourceId, pendingCheck.response.operationId,
                    pendingCheck.response.data.qrcId);
                    // Only logged. The payment uses the stored sum, not the order's current total.
                    PluginContext.Log.Info($"Sum was {pendingCheck.sum} now is {order.ResultSum}");
                    if (qrd != null && qrd.code == "0" && qrd.data?.status == "ACCEPTED")
                    {
                        try
                        {
                            // A prepayment item cannot be made by changing an existing item,
                            // because SetType honours its prepayment flag only when adding. So the
                            // regular item is deleted (sum zero) and re-added as an external
                            // prepayment before ProcessPrepay. The order is read again so the
                            // re-added item is found.
                            if (pendingCheck.prepayment)
                            {
                                SetType(PaymentType, pendingCheck.orderId, decimal.Zero, decimal.Zero, decimal.Zero, PluginContext.Operations);
                                SetType(PaymentType, pendingCheck.orderId, pendingCheck.sum, pendingCheck.sum, pendingCheck.sum, PluginContext.Operations,true);
                                Storage.SetState(order.Id, OrderStatusEnum.Paid, true, qrd.data.trxId);
                                Storage.Save();
                                PluginContext.Log.Info("Process prepay");
                                var prepayOrder = PluginContext.Operations.GetOrderById(pendingCheck.orderId);
                                var prepayItem = PluginContext.Operations.GetOrderById(pendingCheck.orderId).Payments.FirstOrDefault(a => a.Type.Id == PaymentType.Id);
                                PluginContext.Operations.ProcessPrepay(prepayOrder,prepayItem, PluginContext.Operations.AuthenticateByPin(Settings.Default.default_pin));
                                PluginContext.Operations.AddNotificationMessage("Успешно проведена оплата СБП по заказу " + order.Number, "СБП");
                            }
                            else
                            {
                                // Regular path: sets the SBP item to the stored sum, marks the
                                // entry Paid with the transaction id, then pays the order as the
                                // default-PIN user.
                                SetType(sbpPaymentType, order.Id, pendingCheck.sum, pendingCheck.sum, pendingCheck.sum,
                                PluginContext.Operations);
                                // The entry is marked Paid before PayOrder runs. The catch below
                                // only warns, and later polls skip entries that are no longer New.
                                Storage.SetState(order.Id, OrderStatusEnum.Paid, true, qrd.data.trxId);
                                Storage.Save();
                                PluginContext.Operations.PayOrder(PluginContext.Operations.GetOrderById(order.Id), true,
                                PluginContext.Operations.AuthenticateByPin(Settings.Default.default_pin));
                                PluginContext.Operations.AddNotificationMessage("Успешно проведена оплата СБП по заказу " + order.Number, "СБП");
                            }
                        }
                        catch (Exception ex)
                        {
                            PluginContext.Operations.AddWarningMessage("Невозможно добавить оплату СБП. Возможно заказ " + order.Number + " заблокирован. Пожалуйста, выйдите из режима редактирования заказа", "СБП");
                            PluginContext.Log.Error(ex.Message);
                        }
                    }
                    // RJCT and DECLINED both map to Rejected, and STORNED maps to Returned. These
                    // checks run after the ACCEPTED branch for every entry.
                    if (qrd != null && qrd.code == "0" && qrd.data?.status == "RJCT")
                        Storage.SetState(pendingCheck.orderId, OrderStatusEnum.Rejected, true);
                    if (qrd != null && qrd.code == "0" && qrd.data?.status == "STORNED")
                        Storage.SetState(pendingCheck.orderId, OrderStatusEnum.Returned, true);
                    if (qrd != null && qrd.code == "0" && qrd.data?.status == "DECLINED")
                        Storage.SetState(pendingCheck.orderId, OrderStatusEnum.Rejected, true);
                }
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
            }
            finally
            {
                // Runs even after an exception, so state changes made by the status checks are
                // saved.
                Storage.Save();
                if (PaymentType != null)
                {
                    timer.Change(Settings.Default.interval, Settings.Default.interval);
                }
            }
        }

        #endregion

        #region Вспомогательные функции
        /// <summary>
        /// When the order already has an item of this type, a sum of zero deletes it and any other
        /// sum changes it within min and max. With no such item, a non-zero sum adds a regular or
        /// external prepayment item. Zero with no item submits nothing. Changes are submitted as
        /// the default-PIN user.
        /// </summary>
        public static void SetType(IPaymentType type, Guid orderId, decimal sum, decimal min, decimal max, IOperationService operations, bool prepayment = false)
        {
            // The order is read through PluginContext, while the edit is submitted through the
            // operations argument.
            IOrder order = PluginContext.Operations.GetOrderById(orderId);
            IEditSession editSession = operations.CreateEditSession();
            IPaymentItem paymentItem = order.Payments.FirstOrDefault(a => a.Type.Id == type.Id);
            if (paymentItem != null)
            {
                if (sum == decimal.Zero)
                {
                    PluginContext.Log.InfoFormat("Delete type {0}", paymentItem.Type.Name);
                    editSession.DeletePaymentItem(paymentItem, order);
                }
                else
                {
                    PluginContext.Log.InfoFormat("Change type {0}", paymentItem.Type.Name);
                    editSession.ChangePaymentItemSum(sum, min, max, paymentItem, order);
                }
                operations.SubmitChanges(editSession, PluginContext.Operations.AuthenticateByPin(Settings.Default.default_pin));
                return;
            }

            if (sum != decimal.Zero)
            {
                if (prepayment)
                {
                    PluginContext.Log.InfoFormat("add prepayment type {0}", type.Name);
                    editSession.AddExternalPaymentItem(sum, false, null, null, type, order, null);
                }
                else
                {
                    PluginContext.Log.InfoFormat("add type {0}", type.Name);
                    editSession.AddPaymentItem(sum, null, type, order);
                }
                    operations.SubmitChanges(editSession, operations.AuthenticateByPin(Settings.Default.default_pin));
            }
        }

        /// <summary>
        /// Cash link number for the next QR code, or null for none. BeforeOrderBill sets it,
        /// OrderBill passes it to CreateQrCode, and BeforeDoCheque and CheckOrderAndReturn clear
        /// it. It is shared across all orders.
        /// </summary>
        static int? number = null;

        /// <summary>
        /// Skips returned orders and zero sums. Otherwise it requests a QR and, on code "0", stores
        /// a New entry and builds the printable block. Printing and display happen only without
        /// cash links, and a given stored entry is printed once. A BillCheque is returned only when
        /// print_on_precheque is set; every other path returns null.
        /// </summary>
        public BillCheque OrderBill(Guid orderId)
        {
            try
            {
                PluginContext.Log.Info($"OrderBill {orderId}");
                var order = PluginContext.Operations.GetOrderById(orderId);
                var data = Storage.GetData(orderId);
                PluginContext.Log.Info($" статус заказа {data?.status} {order.Status}");
                if (data?.status == OrderStatusEnum.Returned)
                    return null;
                var sum = GetSum(order);
                if (sum == decimal.Zero)
                    return null;
                // A new GUID without hyphens, 32 hex characters, identifies each QR request, so
                // every call creates a new QR.
                var qr = SBP.CreateQrCode(Guid.NewGuid().ToString().Replace("-", ""), sum, number, Helper.GetPaymentPurpose(order));
                if (qr != null && qr.code == "0")
                {
                    Storage.AddData(new SBPData
                    {
                        orderId = orderId,
                        response = qr,
                        status = OrderStatusEnum.New,
                        sum = sum,
                    });
                    Storage.Save();
                    data = Storage.GetData(orderId);
                    var afterCheque = new XElement("doc");
                    var qrcode = new XElement("qrcode", $"{qr.data.payload}");
                    // Each configured qr_text line is centred in f2 above the QR code.
                    foreach (var txt in Settings.Default.qr_text)
                    {
                        var s = new XElement("center", $"{txt}");
                        var res = new XElement("f2");
                        res.Add(s);
                        afterCheque.Add(res);
                    }
                    afterCheque.Add(new XElement("np"));
                    afterCheque.Add(qrcode);
                    if (Settings.Default.use_cash_links == false)
                    {
                        // The QR is shown on screen only outside FZ-54 mode and not for delivery
                        // orders.
                        if (!use_fz54 
                            && !(order is IDeliveryOrder))
                        {
                            Helper.Show($"{qr.data.payload}", sum);
                        }

                        // The printed flag on the stored entry stops a second print of the same
                        // QR.
                        if (data.printed)
                            return null;
                        data.printed = true;
                        if (Settings.Default.print_on_precheque)
                        {
                            PluginContext.Log.Info("Printing on precheque" + qr.data.payload);
                            return new BillCheque
                            {
                                AfterFooter = afterCheque
                            };
                        }
                        else if (Settings.Default.print_on_receipt_printer)
                            PluginContext.Operations.Print(PluginContext.Operations.GetReportPrinter(), afterCheque);
                        else return null;

                    }
                    else
                        return null;
                }
                return null;
            }
            catch (Exception exception)
            {
                PluginContext.Log.Error(exception.ToString());
                return null;
            }
        }

        /// <summary>
        /// Walks the payments in order. It returns the first SBP item's sum, or subtracts every
        /// other payment seen before it. For ResultSum 1000 with cash 300 then SBP 700 it returns
        /// 700; with only cash 300 it returns the remaining 700.
        /// </summary>
        private decimal GetSum(IOrder order)
        {
            var sum = order.ResultSum;
            foreach (var srcPayment in order.Payments)
            {
                if (srcPayment.Type.Id == PaymentType.Id)
                    return srcPayment.Sum;
                sum -= srcPayment.Sum;
            }
            return sum;
        }

        /// <summary>
        /// DateTime.MinValue means no open time was saved. It then falls back to the first cash
        /// register's session open time, and then to today's midnight.
        /// </summary>
        private DateTime GetOpenDate()
        {
            var openDate = Settings.Default.session_open_date;
            if (openDate != DateTime.MinValue)
                return openDate;

            var cashRegister = PluginContext.Operations.GetCashRegisterInfos().FirstOrDefault();
            if (cashRegister != null)
            {
                var cafeSession = PluginContext.Operations.TryGetCafeSessionByCashRegister(cashRegister);
                if (cafeSession != null)
                    return cafeSession.OpenTime;
            }
            return DateTime.Now.Date;
        }

        #endregion

        #region Скрытие оболочки
        /// <summary>
        /// Updated by ScreenChanged through OnNext(IScreen).
        /// </summary>
        public static IScreen CurrentScreen { get; set; }
        public void OnNext(IScreen value)
        {
            CurrentScreen = value;
        }
        #endregion

        #region Версия 54

        /// <summary>
        /// Both observer interfaces share these empty handlers.
        /// </summary>
        public void OnError(Exception error) { }
        public void OnCompleted() { }

        /// <summary>
        /// Only updates that leave the order Closed or Deleted trigger the refund check.
        /// </summary>
        public void OnNext(EntityChangedEventArgs<IOrder> value)
        {
            if (value.EventType == EntityEventType.Updated && (value.Entity.Status == OrderStatus.Closed || value.Entity.Status == OrderStatus.Deleted))
                CheckOrderAndReturn(value.Entity.Id);
        }

        /// <summary>
        /// Runs only for orders with an SBP payment, matched by type name. It resets number, then
        /// with cash links and a view manager takes the default link or asks for one. Cancelling
        /// the dialog leaves number null, so OrderBill creates the QR without a cash link.
        /// </summary>
        private void BeforeOrderBill((IOrder order, IUser user, IOperationService operationService, IViewManager viewManager) context)
        {
            try
            {
                IPaymentType sbpPaymentType = PaymentType;
                if (sbpPaymentType != null && context.order.Payments.Any(c => c.Type?.Name == sbpPaymentType.Name))
                {
                    number = null;
                    PluginContext.Log.Info("SubscribeOnBeforeOrderBill, default: " + Settings.Default.default_cash_link);
                    if (Settings.Default.use_cash_links && context.viewManager != null)
                    {
                        // Any non-negative default is used without asking. The "no default" value
                        // is -1.
                        if (Settings.Default.default_cash_link >= 0)
                        {
                            number = Settings.Default.default_cash_link;
                        }
                        else
                        {
                            number = ((context.viewManager.ShowInputDialog("Введите номер кассовой ссылки", InputDialogTypes.WholePositiveNumber) as NumberInputDialogResult)?.Number);
                            if (!number.HasValue)
                                return;
                        }
                    }
                    PluginContext.Log.Info($"Number: { number}");
                }
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
            }
        }

        #endregion

        #region Диспетчер потока UI

        /// <summary>
        /// Reuses an existing WPF Application. Otherwise it runs a new one on its own thread and
        /// blocks until its Startup event fires, so Application.Current is ready when the
        /// constructor returns.
        /// </summary>
        static void InitializeUiDispatcher()
        {
            if (Application.Current != null)
                return;

            using (var uiThreadStartedSignal = new ManualResetEvent(false))
            {
                var uiThread = new Thread(() =>
                {
                    // Explicit shutdown keeps the dispatcher alive with no windows open. It ends
                    // through InvokeShutdown in ShutdownUiDispatcher.
                    var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
                    // Подписка на событие запуска приложения,
                    // т.к. в момент вызова Application.Run свойство Current еще пустое
                    StartupEventHandler startupHandler = null;
                    startupHandler = (s, e) =>
                    {
                        // Сигнализация, что поток с UI Диспетчером запущен
                        uiThreadStartedSignal.Set();
                        // The handler removes itself after the first Startup event.
                        app.Startup -= startupHandler;
                    };

                    // Подписка на событие
                    app.Startup += startupHandler;

                    // Запуск Application - бесконечный цикл обработки сообщений Windows
                    app.Run();
                });

                // WPF requires a single-threaded apartment for its UI thread.
                uiThread.SetApartmentState(ApartmentState.STA);
                uiThread.Start();

                // Waits for the Startup signal set inside the thread. The using block disposes the
                // event only after that signal arrives.
                uiThreadStartedSignal.WaitOne();
            }
        }

        // Shutting down UI Dispatcher
        static void ShutdownUiDispatcher()
        {
            // In case of plugin shutting down BEFORE front-end
            Application.Current.Dispatcher.InvokeShutdown();

            // If you want to guarantee that second thread is completed,
            // you should explicitely Join it.
            Application.Current.Dispatcher.Thread.Join();
        }
        #endregion
    }
}
