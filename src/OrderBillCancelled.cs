/*
 * Observer of bill-cancellation events. For each event it logs, then asks the payment processor to
 * deactivate the cash QR for that order's id and number. Completion and error signals are ignored.
 */
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using System;

namespace Resto.Front.Api.SBPPlugin
{
    public class OrderBillCancelled : IObserver<(IOrder, IUser)>
    {
        public void OnCompleted()
        {
        }

        public void OnError(Exception error)
        {
        }

        public void OnNext((IOrder, IUser) value)
        {
            PluginContext.Log.Info("OrderBillCancelled");
            SBPPlugin.PaymentProcessor.DeactivateCashQR(value.Item1.Id, value.Item1.Number, null, true);
        }
    }
}
