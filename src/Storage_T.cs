/*
 * Persists one object of type T as JSON in a named file in the plugin's data folder. The
 * constructor loads it, or uses a new T when the file is missing or holds null. It then writes it
 * back at once. ListStorage wraps a list of IStorageItem records in such a storage and saves after
 * each add or remove. GetData hands out the live object, so changes made through it reach disk
 * only on the next Save.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Resto.Front.Api.SBPPlugin
{
    public class Storage<T> where T : class, new()
    {

        private string filename;
        private T data { get; set; }

        /// <summary>
        /// Held only around the file write in Save.
        /// </summary>
        private object lock_obj = new object();


        public Storage(string filename)
        {
            this.filename = filename;
            var path = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), filename);

            if (!File.Exists(path))            
                data = new T();            
            else
                data = JsonConvert.DeserializeObject<T>(File.ReadAllText(path)) ?? new T();

            // Writing back immediately creates the file on first use, or rewrites it in normalized
            // form.
            Save();
        }

        public void Save()
        {
            lock (lock_obj)
            {
                File.WriteAllText(Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), filename), JsonConvert.SerializeObject(data));
            }
        }

        public void RemoveAllData()
        {
            data = new T();
            Save();
        }

        public T GetData()
        {
            return data;
        }
    }

    public class ListStorage<T> where T : IStorageItem
    {

        private Storage<List<T>> storage;

        public ListStorage(string filename)
        {
            storage = new Storage<List<T>>(filename);
        }

        /// <summary>
        /// Appends without checking for an existing record of the same order, so one order can have
        /// several entries.
        /// </summary>
        public void AddData(T item)
        {
            storage.GetData().Add(item);
            storage.Save();
            
        }

        public void RemoveData(Guid orderId)
        {
            storage.GetData().RemoveAll(a => a.orderId == orderId);
            storage.Save();
        }

        internal T GetData(Guid orderId)
        {
            // With several entries for one order, the one added last is returned.
            return storage.GetData().LastOrDefault(a => a.orderId == orderId);
        }

        internal List<T> GetAllData()
        {
            return storage.GetData();
        }

        internal void Save()
        {
            storage.Save();
        }

        /// <summary>
        /// Replaces the list with an empty one and saves, so the file is cleared too.
        /// </summary>
        internal void RemoveAllData()
        {
            storage.RemoveAllData();
        }
    }
}
