using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Resto.Front.Api.InMemory;
using Stubs.Bank;
using Xunit;

namespace SBPPlugin.Tests
{
    [CollectionDefinition("Plugin")]
    public class PluginCollection : ICollectionFixture<PluginFixture>
    {
    }

    /// <summary>
    /// Joins the plug-in as the host does, once per test process: the in-memory host, the bank and
    /// display stand-in on the ports of this project's App.config, and SBPPlugin constructed.
    /// </summary>
    public class PluginFixture
    {
        public PluginFixture()
        {
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            // Mono's settings provider reads no exe configuration where the AppDomain has no entry assembly,
            // as in the test host: the plug-in's settings in this project's App.config are handed to it here.
            var settings = (ApplicationSettingsBase)SettingsDefault;
            var section = (ClientSettingsSection)ConfigurationManager.GetSection("applicationSettings/" + SettingsType.FullName);
            foreach (SettingElement setting in section.Settings)
                settings[setting.Name] = TypeDescriptor.GetConverter(settings.Properties[setting.Name].PropertyType).ConvertFromInvariantString(setting.Value.ValueXml.InnerText);
            var data = Path.Combine(Environment.CurrentDirectory, "data");
            if (Directory.Exists(data))
                Directory.Delete(data, true);
            Host = new FrontHost(data, TextWriter.Null);
            Host.PaymentTypes.Add(Sbp);
            Host.PaymentTypes.Add(Cash);
            Bank = StartBank();
            try
            {
                new Resto.Front.Api.SBPPlugin.SBPPlugin();
            }
            catch (FileNotFoundException e) when (e.Message.Contains("PresentationFramework"))
            {
                // Its last step starts the WPF UI dispatcher, which does not exist under Mono.
            }
        }

        public FrontHost Host { get; }
        public BankStandIn Bank { get; set; }
        public PaymentType Sbp { get; } = new PaymentType { Name = "СБП", PaymentSystemKey = "SBP" };
        public PaymentType Cash { get; } = new PaymentType { Name = "Наличные" };

        public BankStandIn StartBank() =>
            new BankStandIn(Setting<string>("server") + "/", Setting<string>("customer_qr_url") + "/", "keys/digital_signature_key.pem", TextWriter.Null).Start();

        static readonly Type SettingsType = typeof(Resto.Front.Api.SBPPlugin.SBPPlugin).Assembly.GetType("Resto.Front.Api.SBPPlugin.Properties.Settings");
        static object SettingsDefault => SettingsType.GetProperty("Default").GetValue(null);

        /// <summary>The plug-in's own setting, as it reads it.</summary>
        public static T Setting<T>(string name) => (T)SettingsType.GetProperty(name).GetValue(SettingsDefault);

        public static void SaveUserSetting(string name, object value)
        {
            SettingsType.GetProperty(name).SetValue(SettingsDefault, value);
            SettingsType.GetMethod("Save").Invoke(SettingsDefault, null);
        }

        public static void WaitFor(Func<bool> condition, int seconds = 20)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (!Try(condition))
            {
                Assert.True(DateTime.Now < end, "timed out waiting");
                Thread.Sleep(100);
            }
        }

        static bool Try(Func<bool> condition)
        {
            try
            {
                return condition();
            }
            catch (Exception e) when (e is IOException || e is Newtonsoft.Json.JsonException || e is InvalidOperationException)
            {
                // The plug-in may be writing the file, or the poller changing the payments, at that moment.
                return false;
            }
        }

        /// <summary>The customer pays (or with status RJCT declines) the QR behind a payload URL.</summary>
        public static JObject CustomerPays(string payload, string status = null)
        {
            using (var client = new WebClient { Encoding = Encoding.UTF8 })
                return JObject.Parse(client.UploadString(payload + (status == null ? "" : "?status=" + status), ""));
        }

        /// <summary>
        /// The plug-in's data.json, read so that its own writes are not refused meanwhile: the host never reads it,
        /// and a refused write in the poller's finally would stop the poller.
        /// </summary>
        public string StoredText()
        {
            using (var file = new FileStream(Path.Combine(Host.DataStorageDirectory, "data.json"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var reader = new StreamReader(file))
                return reader.ReadToEnd();
        }

        /// <summary>The plug-in's stored entry for an order (data.json), or null.</summary>
        public JObject Stored(Guid orderId) =>
            JArray.Parse(StoredText())
                .Cast<JObject>().FirstOrDefault(d => (Guid)d["orderId"] == orderId);

        public List<JObject> BankGot(string method)
        {
            lock (Bank.Requests)
                return Bank.Requests.Where(r => r.path.EndsWith("/" + method)).Select(r => r.body).ToList();
        }
    }
}
