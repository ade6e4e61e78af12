/*
 * Keeps SBPData records in a static in-memory list. The list is filled from data.json in the
 * plugin's data folder the first time the class is used. Save writes the whole list back; every
 * other change stays in memory until then. Records are found by order id, by order id and status,
 * or by status alone.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Resto.Front.Api.SBPPlugin
{
    public static class Storage
    {
        static Storage()
        {
            var path = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "data.json");
            // A missing file starts an empty list and nothing is written until Save.
            if (!File.Exists(path))
            {
                data = new List<SBPData>();
                return;
            }

            var json = File.ReadAllText(path);
            // An empty file logs a warning with the empty text and starts empty; JSON that
            // deserializes to null also becomes an empty list.
            if (!string.IsNullOrEmpty(json))
                data = JsonConvert.DeserializeObject<List < SBPData>>(json) ?? new List<SBPData>();
            else
            {
                PluginContext.Log.Warn(json);
                data = new List<SBPData>();
            }
            
        }

        private static List<SBPData> data { get; set; }

        public static void AddData(SBPData item)
        {
            // Any record with the same order id is dropped first, so AddData keeps at most one
            // record per order and puts the new one at the end.
            data.RemoveAll(a => a.orderId == item.orderId);
            data.Add(item);
        }

        public static void RemoveData(Guid orderId)
        {
            data.RemoveAll(a => a.orderId == orderId);
        }

        public static void Save()
        {
            File.WriteAllText(Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "data.json"), JsonConvert.SerializeObject(data));
        }

        internal static SBPData GetData(Guid orderId)
        {
            return data.FirstOrDefault(a => a.orderId == orderId);
        }
        internal static SBPData GetData(Guid orderId, OrderStatusEnum status)
        {
            return data.FirstOrDefault(a => a.orderId == orderId && a.status == status);
        }
        internal static List<SBPData> GetData(OrderStatusEnum status)
        {
            // The null checks make this return an empty list rather than null.
            return data?.Where(a => a.status == status)?.ToList() ?? new List<SBPData>();
        }
        internal static void RemoveAllData()
        {
            // Clears memory only; data.json keeps the old records until Save runs.
            data = new List<SBPData>();
        }

        /// <summary>
        /// Does nothing if no record has this id; otherwise it overwrites status, processed and
        /// trxId, so calling without trxId resets it to null.
        /// </summary>
        internal static void SetState(Guid id, OrderStatusEnum status, bool processed = true, string trxId = null)
        {
            if (data.FirstOrDefault(a => a.orderId == id) != null)
            {
                data.FirstOrDefault(a => a.orderId == id).status = status;
                data.FirstOrDefault(a => a.orderId == id).processed = processed;
                data.FirstOrDefault(a => a.orderId == id).trxId = trxId;
            }
        }
    }
}
