/*
 * Payment states of an order, stored in SBPData.status and used by Storage lookups.
 */
namespace Resto.Front.Api.SBPPlugin
{
    public enum OrderStatusEnum
    {
        New = 0,
        Paid = 1,
        Rejected = 2,
        Returned = 3,
        ReturnInProgress = 4,
    }
}
