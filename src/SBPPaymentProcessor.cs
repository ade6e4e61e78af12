/*
 * Takes payments through SBP QR codes and refunds them, keeping one record per order in Storage.
 * Pay reuses a stored QR when its sum and state still fit, or requests a new one. It shows or
 * prints the QR unless cash links are on, then polls the payment status until the bank answers or
 * the cashier closes the wait window. The static cancel flag and the wait_window field link that
 * window's Closing event to the polling loop. Every Pay ends in DeactivateCashQR. ReturnPayment
 * reads the record's state to start a refund or to keep polling one already pending.
 */
using Newtonsoft.Json;
using QRCoder;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.SBPPlugin.Properties;
using Resto.Front.Api.UI;
using System;
using System.Linq;
using System.Windows;
using System.Xml.Linq;

namespace Resto.Front.Api.SBPPlugin
{
    /// <summary>
    /// Derives from MarshalByRefObject so the host can call it across an application domain
    /// boundary; a proxy is used rather than a copy.
    /// </summary>
    public class SBPPaymentProcessor: MarshalByRefObject, IPaymentProcessor
    {
        // Kept in an object field so that the class loads where WPF is missing; only the methods that show the window need it.
        object waitWindow;
        /// <summary>
        /// The cast runs on every access, so a value that is not a WaitWindow would throw here and
        /// not at assignment.
        /// </summary>
        WaitWindow wait_window { get => (WaitWindow)waitWindow; set => waitWindow = value; }

        /// <summary>
        /// A null lease from InitializeLifetimeService gives the remoting object an unlimited
        /// lifetime, so the host's proxy stays valid as long as the plugin is loaded.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }
        public string PaymentSystemKey
        {
            get
            {
                return "SBP";
            }
        }

        public string PaymentSystemName
        {
            get
            {
                return "Система быстрых платежей";
            }
        }

        /// <summary>
        /// Silent payment is refused on the order pay screen. It is allowed when a record already
        /// exists for the order, or when cash links are on with a fixed link number. The second
        /// case matters because PaySilently passes no view manager, so Pay could not ask for a link
        /// number.
        /// </summary>
        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
        {
            PluginContext.Log.Info("CanPaySilently");
            if (SBPPlugin.CurrentScreen is IOrderPayScreen)
            {
                PluginContext.Log.Info("CurrentScreen is IOrderPayScreen");
                return false;
            }
            // A stored record means a QR was already created for this order, so payment can go on
            // without any prompt.
            if (orderId.HasValue && Storage.GetData(orderId.Value) != null)
            {
                PluginContext.Log.Info("data is not null");
                return true;
            }
            // Example: use_cash_links true and default_cash_link -1 gives false, because Pay would
            // need the input dialog to get a link number.
            if (Settings.Default.use_cash_links && Settings.Default.default_cash_link >= 0)
            {
                PluginContext.Log.Info("TRUE");
                return true;
            }
            
            PluginContext.Log.Info("FALSE");
            return false;
        }

        /// <summary>
        /// Runs before the payment is added and throws if the order already has a payment of this
        /// type. Storage keeps one record per order, and a second payment would have to share it.
        /// </summary>
        public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            if(PluginContext.Operations.GetOrderById(orderId).Payments.Any(x=>x.Type.Id == paymentTypeId))
            {
                throw new PaymentActionCancelledException("Нельзя добавлять больше одной оплаты", showStackTrace: false);   
            }
        }

        public void Dispose()
        {
            
        }

        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // An emergency cancel is handled as a full refund, with the same state checks and
            // polling.
            ReturnPayment(sum, orderId, paymentTypeId, transactionId, pointOfSale, cashier, printer, viewManager, context);
        }

        /// <summary>
        /// Sets the new payment item's sum to the amount of the stored QR, or to the whole order
        /// total if there is no record. It authenticates with the configured default PIN, not the
        /// cashier.
        /// </summary>
        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            SBPData data = Storage.GetData(orderId: order.Id);

            // Example: order ResultSum 1000 with a stored QR for 600 sets the item to 600.
            if (data != null)
                operationService.ChangePaymentItemSum(data.sum, 0, order.ResultSum, paymentItem, order, operationService.AuthenticateByPin(Settings.Default.default_pin));
            else
            {
                operationService.ChangePaymentItemSum(order.ResultSum, 0, order.ResultSum, paymentItem, order, operationService.AuthenticateByPin(Settings.Default.default_pin));
			}

        }

        public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            return false;
        }

        /// <summary>
        /// Static, so one flag serves every instance. Pay resets it to false, the wait window's
        /// Closing handler sets it to true, and the polling loop stops on it.
        /// </summary>
        public static bool cancel { get; set; }

        /// <summary>
        /// Runs on the calling thread and blocks it until the bank reports a final status or the
        /// wait window is closed; there is no timeout.
        /// </summary>
        public void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            PluginContext.Log.Info($"Pay order {order.Id} sum {sum}");

            cancel = false;
            try
            {
                SBPData data = Storage.GetData(order.Id);
                PluginContext.Log.Info(JsonConvert.SerializeObject(data));
                if (data != null)
                {
                    // A stored QR is dropped if its payment was returned, rejected or is being
                    // refunded, or if the sum changed. Example: stored sum 500, new sum 450, so
                    // the old cash QR is deactivated and a new one for 450 is requested.
                    if (data.status == OrderStatusEnum.Returned || data.status == OrderStatusEnum.Rejected || data.status == OrderStatusEnum.ReturnInProgress || data.sum != sum)
                    {
                        if (data.sum != sum)
                        {
                            DeactivateCashQR(order.Id, order.Number, context);
                        }
                        data = null;
                    }
                }
                if (data == null)
                {
                    PluginContext.Log.Info("попали сюда потому что data null");
                    viewManager?.ChangeProgressBarMessage("Пожалуйста, дождитесь печати QR кода и произведите оплату");
                    int? cashlink = null;

                    // With cash links the fixed link number is used when it is 0 or more.
                    // Otherwise the cashier is asked for it. A cancelled dialog or a null
                    // viewManager leaves cashlink null.
                    if (Settings.Default.use_cash_links)
                    {
                        if (Settings.Default.default_cash_link >= 0)
                        {
                            cashlink = Settings.Default.default_cash_link;
                        }
                        else
                        {
                            cashlink = (viewManager?.ShowInputDialog("Введите номер кассовой ссылки", InputDialogTypes.Number) as NumberInputDialogResult)?.Number;
                        }
                    }

                    

                    // The request id is a fresh Guid without dashes, 32 hex digits, so each
                    // attempt gets a new id.
                    var res = SBP.CreateQrCode(Guid.NewGuid().ToString().Replace("-", ""), sum, cashlink, Helper.GetPaymentPurpose(order));

                    
                        // Only code "0" counts as success; a null response or any other code fails
                        // the payment.
                        if (res != null && res.code == "0")
                        {
                            if(data==null) {

                                data = new SBPData { orderId = order.Id, status = OrderStatusEnum.New, sum = sum, fastfood = true };
                                Storage.AddData(data);
                           }

                            // The response is saved on the record because status polling,
                            // deactivation and refund all read its sourceId, operationId and qrcId
                            // later.
                            data.response = res;
                            Storage.Save();

                            // These display steps run only when cash links are off. The printed
                            // flag stops a second receipt for the same record when Pay runs again.
                            if (!Settings.Default.use_cash_links)
                            {
                                if (!data.printed)
                                {
                                    if (Settings.Default.print_on_receipt_printer)
                                    {
                                        data.printed = true;
                                        // The slip document has the form
                                        // <doc><qrcode>payload</qrcode></doc>, with the raw QR
                                        // payload as text.
                                        XElement doc = new XElement("doc");
                                        doc.Add(new XElement("qrcode", res.data.payload));

                                        PluginContext.Log.Info("Print receipt: " + JsonConvert.SerializeObject(doc));
                                        printer.Print(new ReceiptSlip() { Doc = doc });
                                    }
                                }

                                Helper.Show(res.data.payload, sum);

                                // Blocks for 5 seconds after showing the QR before status polling
                                // starts.
                                System.Threading.Thread.Sleep(5000);
                            }


                        }
                        else
                        {
                            throw new PaymentActionFailedException("Не удалось сформировать QR код", showStackTrace: false);
                        }

                    
                }

                // Reads the record again from Storage, so the loop polls whatever Storage now
                // holds for the order, whether reused or newly created.
                data = Storage.GetData(order.Id);

                if (data != null)
                {

                    // WPF windows must be created and shown on the dispatcher thread, so this
                    // block is marshalled there from the payment thread.
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        if (wait_window != null) {
                                wait_window.Close();
                        }

                        wait_window = new WaitWindow("Пожалуйста, подождите");
                        // Any close raises Closing and sets cancel, including the close in the
                        // finally block. By then the loop has already ended.
                        wait_window.Closing += (object o, System.ComponentModel.CancelEventArgs e) =>
                        {
                            cancel = true;
                        };

                        
                        wait_window.Show();

                    }
                    );

                    // Polls every 3 seconds. ACCEPTED marks the record Paid with the transaction
                    // id and returns. RJCT or DECLINED marks it Rejected and fails. A null
                    // response, a non-zero code or any other status keeps waiting.
                    while (!cancel)
                    {

                        var res = SBP.GetQrdStatus(data.response.sourceId, data.response.operationId, data.response.data?.qrcId);

                        if (res != null)
                        {
                            if (res.code == "0")
                            {
                                if(res.data?.status == "ACCEPTED")
                                {
                                    // The status response is stored as rollback data for the
                                    // payment so it can be read back at refund time.
                                    context.SetRollbackData(res);
                                    PluginContext.Operations.AddNotificationMessage("Успешно проведена оплата СБП по заказу " + order.Number, "СБП");
                                    Storage.SetState(order.Id, OrderStatusEnum.Paid, true, res.data.trxId);
                                    Storage.Save();
                                    return;
                                }

                            }

                            if (res.code == "0")
                            {
                                if (res.data?.status == "RJCT")
                                {
                                    Storage.SetState(data.orderId, OrderStatusEnum.Rejected, true, null);
                                    throw new PaymentActionFailedException("Заказ не оплачен", false);
                                }
                            }

                            if(res.code == "0")
                            {
                                if(res.data?.status == "DECLINED")
                                {
                                    Storage.SetState(data.orderId, OrderStatusEnum.Rejected, true, null);
                                    throw new PaymentActionFailedException("Заказ не оплачен", false);
                                }
                            }
                        }

                        System.Threading.Thread.Sleep(3000);

                    }

                    if (cancel)
                    {
                        throw new PaymentActionCancelledException("Операция отменена", false );
                    }
                }
                else
                {
                    throw new PaymentActionFailedException("Ошибка при оплате", false);
                }

            }
            catch (PaymentActionFailedException ex)
            {
                // Failures are logged and rethrown as they are. Cancellations pass through without
                // logging, so the host sees a cancel and not an error.
                PluginContext.Log.Error(ex.Message);
                throw;
            }
            catch (PaymentActionCancelledException)
            {
                throw;

            }
            catch (Exception ex)
            {
                // Any other exception, including WPF or network errors, is logged in full and
                // turned into a payment failure carrying only its message.
                PluginContext.Log.Error(ex.ToString());
                throw new PaymentActionFailedException(ex.Message, false);
            }
            finally
            {

                // Always runs, even on success. It closes the wait window, hides the QR display
                // and deactivates the cash QR. After a success DeactivateCashQR finds the record
                // Paid and leaves it alone.
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    if (wait_window != null)
                    {
                        wait_window.Close();
                    }
                }
                    );

                Helper.Hide();

                //закрыть qr код кассы
                DeactivateCashQR(order.Id, order.Number, context);

                PluginContext.Log.Info("Pay finally");
            }
        }

        /// <summary>
        /// Exceptions are logged and swallowed, so a call from Pay's finally block never replaces
        /// the payment's own result or exception.
        /// </summary>
        public void DeactivateCashQR(Guid orderId, int? orderNum = null, IPaymentDataContext context = null, bool deleteOrder = false)
        {
            try
            {
                // Without cash links there is nothing to deactivate. The record is removed only
                // when deleteOrder asks for it.
                if (!Settings.Default.use_cash_links)
                {
                    if (deleteOrder)
                    {
                        PluginContext.Log.Info("use_cash_links " + Settings.Default.use_cash_links.ToString() +" удаляем хранимую информацию по orderId " + orderId.ToString());
                        Storage.RemoveData(orderId);
                    }

                    return;
                }
                SBPData data = Storage.GetData(orderId);
                if (data == null)
                {
                    PluginContext.Log.Info($"DeactivateCashQR {orderId}: data not found");
                    return;
                }

                if(data.status == OrderStatusEnum.Paid)
                {
                    PluginContext.Log.Info($"Order {orderId} paid");
                    return;
                }

                if(data.status == OrderStatusEnum.Returned)
                {
                    PluginContext.Log.Info($"Order {orderId} cashQr already deactivated");
                    return;
                }

                // A non-null reply with a non-zero code may mean the QR was paid before
                // deactivation. The status is checked again, and ACCEPTED records the payment as
                // Paid.
                var deactivationResult = SBP.DeactivateCashQR(data?.response);
                if (deactivationResult != null)
                {
                    
                    data.status = OrderStatusEnum.Returned;
                    if (deactivationResult.code != "0")
                    {
                        PluginContext.Log.Info($"Deactivation is not succeeded {orderId}. Check state");
                        var getQrStatusResponse = SBP.GetQrdStatus(data.response.sourceId, data.response.operationId, data.response.data?.qrcId);
                        if(getQrStatusResponse?.code == "0")
                        {
                            if(getQrStatusResponse.data?.status == "ACCEPTED")
                            {
                                if (context != null)
                                {
                                    context.SetRollbackData(getQrStatusResponse);
                                }
                                PluginContext.Operations.AddNotificationMessage("Успешно проведена оплата СБП по заказу " + orderNum, "СБП");
                                Storage.SetState(orderId, OrderStatusEnum.Paid, true, getQrStatusResponse.data.trxId);
                            }
                        }
                    }
                    else {
                        PluginContext.Log.Info($"выставляем data null");
                        Storage.RemoveData(orderId);
                        data = null;
                        }

                    Storage.Save();

					// After saving, a record is kept only if it is Paid; any other record left for
					// the order is removed.
					if(Storage.GetData(orderId) == null) { PluginContext.Log.Info($"удалили"); }
                    else if (Storage.GetData(orderId).status == OrderStatusEnum.Paid) { PluginContext.Log.Info($"Order {orderId} paid"); }
                    else { PluginContext.Log.Info($"удалили"); Storage.RemoveData(orderId); Storage.Save(); }
				}
                else
                {
                    PluginContext.Log.Info($"deactivationResult is null for {orderId}");
                    // With no reply the record is kept but marked Rejected, so the next Pay
                    // discards it and requests a new QR.
                    Storage.SetState(orderId, OrderStatusEnum.Rejected, true, null);
                    Storage.Save();
                }

            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"Try deactivate CashQR: {ex}");
            }
        }


        /// <summary>
        /// A null orderId makes .Value throw, and the general catch turns that into a payment
        /// failure. A record in any state other than Paid or ReturnInProgress makes the method
        /// return normally without a refund request.
        /// </summary>
        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            try
            {
                PluginContext.Log.Info("ReturnPayment");
                var data = Storage.GetData(orderId.Value);
                if(data == null)
                {
                    PluginContext.Log.Info("Не найдена информация по заказу " + orderId);
                    throw new PaymentActionFailedException("Невозможно произвести возврат", false);
                }
                var order = PluginContext.Operations.GetOrderById(orderId.Value);
                if (data.status == OrderStatusEnum.Paid)
                {

                    var getQrStatusResponse = context.GetRollbackData<GetQrStatusResponse>();

                    // The refund is tied to the transaction id saved when the payment was marked
                    // Paid.
                    var refundRes = SBP.ReturnPayment(data.response, sum, data.trxId, Helper.GetRefundPurpose(order));
                    // refundSourceId is saved before the result is checked, so a later call in the
                    // ReturnInProgress state can poll the same refund.
                    data.refundSourceId = refundRes?.sourceId;
                    Storage.Save();

                    if (refundRes != null)
                    {
                        if(refundRes.code == "0")
                        {
                            Storage.SetState(order.Id, OrderStatusEnum.Returned, true, null);
                            Storage.Save();
                            return;

                        } else if(refundRes.code=="1")
                        {
                            Storage.SetState(order.Id, OrderStatusEnum.ReturnInProgress, true, null);

                            // 12 attempts 5 seconds apart give about one minute of waiting before
                            // the cashier is told to try again.
                            for(int i = 0; i < 12; i ++)
                            {
                                var refStatus = SBP.GetRefundStatus(data.response.sourceId, refundRes.sourceId, refundRes.refundId);
                                if(refStatus?.code == "0")
                                {
                                    Storage.SetState(order.Id, OrderStatusEnum.Returned, true, null);
                                    Storage.Save();
                                    return;
                                }
                                
                                System.Threading.Thread.Sleep(5000);
                            }
                            throw new PaymentActionFailedException("Возврат еще не подтвержден, пожалуйста, повторите попытку позднее", false);
                        } else
                        {
                            // Any other code fails with the server's message, or a generic text if
                            // there is none.
                            throw new PaymentActionFailedException(refundRes?.message ?? "Ошибка при возврате", false);
                        }
                    } else
                    {
                        throw new PaymentActionFailedException("Ошибка при возврате", false);
                    }
                    
                } else if (data.status == OrderStatusEnum.ReturnInProgress)
                {

                    for (int i = 0; i <12; i++)
                    {
                        // This retry polls by the saved refundSourceId only, since a refund id is
                        // not kept on the record.
                        var getRefStatusResponse = SBP.GetRefundStatus(data.response.sourceId, data.refundSourceId);
                        if (getRefStatusResponse?.code == "0")
                        {

                            Storage.SetState(order.Id, OrderStatusEnum.Returned, true, null);
                            Storage.Save();
                            return;
                        }
                        
                        System.Threading.Thread.Sleep(5000);
                    }

                    throw new PaymentActionFailedException("Возврат еще не подтвержден, пожалуйста, повторите попытку позднее", false);

                }
                
            }
            catch (PaymentActionFailedException ex)
            {
                PluginContext.Log.Error(ex.Message);
                throw;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
                throw new PaymentActionFailedException(ex.Message, false);
            }
            
        }

        /// <summary>
        /// Does nothing and returns normally.
        /// </summary>
        public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager)
        {
            
        }

        /// <summary>
        /// Skips work if the order is already Paid. Otherwise it runs Pay with no view manager, so
        /// progress messages and the link number prompt are skipped, but the wait window is still
        /// shown.
        /// </summary>
        public void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            PluginContext.Log.Info("PaySilently");

            if(Storage.GetData(order.Id)?.status == OrderStatusEnum.Paid)
            { 
                PluginContext.Log.Info("PaySilently PAID");
               return; 
            }

            Pay(sum, order, paymentItem, transactionId, pointOfSale, cashier, PluginContext.Operations, printer, viewManager: null, context: context); 
        }
        /// <summary>
        /// Does nothing and returns normally, unlike the non-silent emergency cancel, which
        /// refunds.
        /// </summary>
        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            
        }

        /// <summary>
        /// Same refund path as ReturnPayment; it passes no view manager.
        /// </summary>
        public void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            ReturnPayment(sum, orderId, paymentTypeId, transactionId, pointOfSale, cashier, printer, null, context);
        }

        public void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {           
        }

        /// <summary>
        /// The same steps as the dispatcher block in Pay, but run on the calling thread, so the
        /// caller must already be on the WPF UI thread.
        /// </summary>
        private void OpenWaitWindow()
        {
            if (wait_window != null)
            {
                wait_window.Close();
            }

            wait_window = new WaitWindow("Пожалуйста, подождите");
            wait_window.Closing += (object o, System.ComponentModel.CancelEventArgs e) =>
            {
                cancel = true;
            };


            wait_window.Show();

        }

        /// <summary>
        /// Closing the window raises Closing, which sets cancel. The field keeps the closed window,
        /// so a later close call reaches it again.
        /// </summary>
        private void CloseWaitWindow()
        {
            if (wait_window != null)
            {
                wait_window.Close();
            }
        }
    }
}
