/*
 * Contract for records kept by ListStorage, which finds and removes them by order id.
 */
using System;

namespace Resto.Front.Api.SBPPlugin
{
    public interface IStorageItem
    {
        Guid orderId { get; set; }
    }
}
