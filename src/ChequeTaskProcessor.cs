/*
 * Hooks into the cash register's cheque pipeline so that, after a bill prints, the QR payload
 * saved for that order appears on the configured customer display. Only AfterDoCheckAction does
 * any work. It reads the order's entry from Storage, confirms that the order still exists and is
 * not a delivery, then passes the payload and sum to Helper.Show. Every other hook is empty.
 */
using System;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Devices;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.SBPPlugin
{
    public class ChequeTaskProcessor : IChequeTaskProcessor
    {
        public bool IsPrimary => true;

        public void AfterDoCheckAction(Data.Device.Tasks.ChequeTask chequeTask, Data.Device.Results.PostResult result, ICashRegisterInfo device, IViewManager viewManager)
        {
            try
            {
                // When use_fz54 is off, this hook displays nothing.
                if(!SBPPlugin.use_fz54)
                {
                    return;
                }

                // The task is cast to BillTask to reach OrderId. Any other cheque task type throws
                // InvalidCastException, which the catch below logs, so no QR is shown for it.
                var data = Storage.GetData(((Data.Device.Tasks.BillTask)chequeTask).OrderId);
                // Without a stored entry there is no payload or sum to display.
                if(data == null)
                    return;
                var order = PluginContext.Operations.TryGetOrderById(((Data.Device.Tasks.BillTask)chequeTask).OrderId);
                if (order == null)
                    return;
                // Delivery orders are skipped. For any other order, the stored payload and sum go
                // to whichever display qr_display_type selects.
                if (!(order is IDeliveryOrder))
                    Helper.Show(data.response.data.payload, data.sum);
            }
            catch (Exception e)
            {
                // Errors are logged and swallowed, so a failed lookup or display never escapes the
                // cheque hook.
                PluginContext.Log.Error(e.ToString());
            }
        }

        public void AfterOpenSession(ICashRegisterInfo device, Data.Device.Results.PostResult result, IViewManager viewManager)
        {
        }

        public void AfterPayIn(ICashRegisterInfo device, decimal sum, Data.Device.Results.PostResult result, IViewManager viewManager)
        {
        }

        public void AfterPayOut(ICashRegisterInfo device, decimal sum, Data.Device.Results.PostResult result, IViewManager viewManager)
        {
        }

        public void AfterXReport(ICashRegisterInfo device, Data.Device.Results.PostResult result, IViewManager viewManager)
        {
        }

        public void AfterZReport(ICashRegisterInfo device, Data.Device.Results.PostResult result, Data.Security.IUser authUser, IViewManager viewManager)
        {
        }

        /// <summary>
        /// Returns null for every cheque; no action is taken before printing.
        /// </summary>
        public Data.Device.BeforeDoCheckActionResult BeforeDoCheckAction(Data.Device.Tasks.ChequeTask chequeTask, ICashRegisterInfo device, Data.Device.CashRegisterChequeExtensions chequeExtensions, IViewManager viewManager)
        {
            return null;
        }

        public void BeforeOpenSession(ICashRegisterInfo device, Data.Security.IUser authUser, IViewManager viewManager)
        {
        }

        public void BeforePayIn(ICashRegisterInfo device, decimal sumToPayIn, bool isCloseSession, Data.Security.IUser cashier, IViewManager viewManager)
        {
        }

        public void BeforePayOut(ICashRegisterInfo device, decimal availableSum, ref decimal sumToPayOut, bool isCloseSession, Data.Security.IUser cashier, IViewManager viewManager)
        {
        }

        public void BeforeXReport(ICashRegisterInfo device, Data.Security.IUser authUser, IViewManager viewManager)
        {
        }

        public void BeforeZReport(ICashRegisterInfo device, decimal cashRest, Data.Security.IUser authUser, IViewManager viewManager)
        {
        }
    }
}
