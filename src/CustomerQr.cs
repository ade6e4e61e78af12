/*
 * Drives a customer display over HTTP. Show posts the QR image, caption and sum as JSON to the
 * configured display service, and Hide posts an empty payload to the hide endpoint. Both use the
 * message type from settings, log each outgoing message, and log failures instead of throwing.
 */
using Newtonsoft.Json;
using Resto.Front.Api.SBPPlugin.Properties;
using System;
using System.Net;
using System.Text;

namespace Resto.Front.Api.SBPPlugin
{
    public static class CustomerQr
    {
        public static void Show(string text, decimal sum, byte[] qr)
        {
            try
            {
                // The image travels inside the JSON as a data URI whose prefix always says
                // image/gif, which matches the GIF bytes that Helper.Show produces.
                string message = JsonConvert.SerializeObject(new
                {
                    type = Settings.Default.customer_qr_type,
                    payload = new
                    {
                        text = text,
                        sum = sum,
                        ads = Settings.Default.hideAdvertise,
                        qr = $"data:image/gif;base64,{Convert.ToBase64String(qr)}"
                    }
                });
                PluginContext.Log.Info(message);
                using (var webClient = new WebClient { Encoding = Encoding.UTF8, Headers = { { "Content-Type", "application/json" } } })
                {
                    // UploadString sends a POST to the show endpoint. A non-success HTTP status
                    // raises WebException, which ends up in the catch below.
                    webClient.UploadString(Settings.Default.customer_qr_url + "/api/qr/show", message);
                }

            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
            }
        }

        public static void Hide()
        {
            try
            {
                // The payload object is empty, so only the type and the hide endpoint distinguish
                // this request.
                string message = JsonConvert.SerializeObject(new
                {
                    type = Settings.Default.customer_qr_type,
                    payload = new
                    {
                    }
                });
                PluginContext.Log.Info(message);
                using (var webClient = new WebClient { Headers = { { "Content-Type", "application/json" } } })
                {
                    webClient.UploadString(Settings.Default.customer_qr_url + "/api/qr/hide", message);
                }

            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
            }
        }
    }
}
