/*
 * Client for the bank's QR payment API. Each call builds a JSON body, posts it through SendRequest
 * to a path under the configured server, and deserializes the reply into a Response subtype. With
 * use_cash_links on, payments reuse stored cash-register QR codes that are activated per order and
 * queried by source id; otherwise a one-time QR is requested for each payment. Refunds carry an
 * RSA signature over the JSON of the fields being sent. Callers must handle a null result, which
 * means no reply could be read.
 */
using Newtonsoft.Json;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.SBPPlugin.Properties;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Xml.XPath;
using static Resto.Front.Api.SBPPlugin.SBP;

namespace Resto.Front.Api.SBPPlugin
{
    public static class SBP
    {
        public static GetQrCodeResponse CreateQrCode(string transaction, decimal amount, int? number, string payment_purpose)
        {
            // In cash-link mode the stored cash link with the matching number is activated for
            // this amount. A null number is looked up as 0.
            if (Settings.Default.use_cash_links)
            {
                CashLink cashlink = SBPPlugin.CashLinksStorage.GetData().FirstOrDefault(a => a.number == number.GetValueOrDefault());

                if (cashlink == null)
                {
                    PluginContext.Log.Info($"Cash link with number '{number}' is not found");
                    // Returning null lets the caller treat a missing cash link the same way as a
                    // failed request.
                    return null;
                }

                // Amounts are sent in minor units and truncated, so 12.345 × 100 = 1234.5 is sent
                // as 1234. The activation reuses the cash link's qrcId, with the order's
                // transaction as sourceId.
                var response = SBP.SendRequest<GetQrCodeResponse>(new
                {
                    sourceId = transaction,
                    account = Settings.Default.account,
                    terminalId = Settings.Default.terminalId,
                    merchantId = Settings.Default.merchantId,
                    amount = (int)(amount * 100),
                    qrcId = cashlink.response.data.qrcId,
                    currency = Settings.Default.currency,
                    paymentPurpose = payment_purpose,
                    ttl = 20
                }, "/eis-app/eis-rs/businessPaymentService/activateCashQR");

                if (response != null)
                {
                    // The reply's data is replaced by the cash link's own data, so callers see the
                    // reusable QR's payload and qrcId. The cash link is also attached, which
                    // ReturnPayment and DeactivateCashQR later read.
                    response.data = cashlink.response.data;
                    response.cashlink = cashlink;
                }

                return response;
            }

            // Without cash links a one-time QR is requested; any fields not set here come from
            // GetQrCodeRequest itself.
            return SBP.SendRequest<GetQrCodeResponse>(new GetQrCodeRequest
            {
                sourceId = transaction,
                amount = (int)(amount * 100),
                paymentPurpose = payment_purpose
            }, "/eis-app/eis-rs/businessPaymentService/getQrCode");
        }

        /// <summary>
        /// Rebinds an existing qrcId, optionally with a redirect URL. A null sourceId is replaced
        /// by a freshly generated one.
        /// </summary>
        public static GetQrCodeResponse ChangeCashQr(string sourceId, string qrcId, string redirectUrl = null)
        {
            PluginContext.Log.InfoFormat("Перепривязка sourceId {0} qrcId {1} redirectUrl {2}", sourceId, qrcId, redirectUrl);
            return SendRequest<GetQrCodeResponse>(new
            {
                sourceId = sourceId ?? GenerateSourceId(),
                terminalId = Settings.Default.terminalId,
                merchantId = Settings.Default.merchantId,
                account = Settings.Default.account,
                qrcId,
                redirectUrl
            }, "/eis-app/eis-rs/businessPaymentService/changeCashQR");
        }

        public static GetQrStatusResponse GetQrdStatus(string transaction, string operationId, string qrcId)
        {
            // In cash-link mode the status is looked up by sourceId alone, and operationId and
            // qrcId are ignored.
            if (Settings.Default.use_cash_links)
            {
                return SBP.SendRequest<GetQrStatusResponse>(new
                {
                    sourceId = transaction,
                    terminalId = Settings.Default.terminalId,
                    merchantId = Settings.Default.merchantId,
                }, "/eis-app/eis-rs/businessPaymentService/getCashQrStatus");
            }
            return SBP.SendRequest<GetQrStatusResponse>(new GetQrStatusRequest
            {
                sourceId = transaction,
                operationId = operationId,
                qrcId = qrcId
            }, "/eis-app/eis-rs/businessPaymentService/getQrdStatus");
        }

        internal static Response GetRefundStatus(string originalId, string sourceId, string refundId = null)
        {
            return SendRequest<Response>(new
            {
                sourceId = sourceId,
                originalId = originalId,
                refundId = refundId
            }, "/eis-app/eis-rs/businessPaymentService/getRefundStatus");
        }

        /// <summary>
        /// Takes the GUID's 32 hex digits without dashes and keeps the first eight.
        /// </summary>
        static string GenerateSourceId()
        {
            return Guid.NewGuid().ToString().Replace("-", "").Substring(0, 8);
        }

        internal static RefundResponse ReturnPayment(GetQrCodeResponse response, decimal amount, string trxId = null, string refundPurpose = null)
        {
            // Without cash links the refund goes through BaseReturnPayment, keyed by the
            // payment's own sourceId.
            if (!Settings.Default.use_cash_links)
                return BaseReturnPayment(response, amount, trxId, refundPurpose);

            string originalId = response.sourceId;
            string old_transaction = response.sourceId;

            if (Settings.Default.use_cash_links)
            {
                // In this branch originalId feeds only the RefundRequest object. Both the signed
                // body and the sent body name the payment through transaction, which is the
                // payment's sourceId.
                originalId = response.cashlink?.response.sourceId;
            }

            var request = new RefundRequest
            {
                sourceId = GenerateSourceId(),
                originalId = originalId,
                amount = (int)(amount * 100)
            };
            // The signature covers the same fields, in the same order, as the body sent below. Two
            // differences apply: spaces are removed from the purpose in the signed copy, and Sign
            // drops null fields that SendRequest keeps.
            request.msgSign = Sign(new
            {
                request.sourceId,
                transaction = old_transaction,
                request.amount,
                request.currency,
                paymentPurpose = refundPurpose?.Replace(" ", ""),
                request.terminalId,
                request.merchantId
            });

            return SendRequest<RefundResponse>(new
            {
                request.sourceId,
                transaction = old_transaction,
                request.amount,
                request.currency,
                paymentPurpose = refundPurpose,
                request.terminalId,
                request.merchantId,
                request.msgSign
            }, "/eis-app/eis-rs/businessPaymentService/qrRefund");
        }

        static RefundResponse BaseReturnPayment(GetQrCodeResponse response, decimal amount, string trxId = null, string refundPurpose = null)
        {
            var request = new RefundRequest
            {
                sourceId = GenerateSourceId(),
                originalId = response.sourceId,
                amount = (int)(amount * 100)
            };
            // Here the payment is named by originalId plus the optional trxId. A null trxId is
            // absent from the signed JSON but sent as null in the body.
            request.msgSign = Sign(new
            {
                request.sourceId,
                request.originalId,
                trxId,
                request.amount,
                request.currency,
                paymentPurpose = refundPurpose?.Replace(" ", ""),
                request.terminalId,
                request.merchantId
            });

            return SendRequest<RefundResponse>(new
            {
                request.sourceId,
                request.originalId,
                trxId,
                request.amount,
                request.currency,
                paymentPurpose = refundPurpose,
                request.terminalId,
                request.merchantId,
                request.msgSign
            }, "/eis-app/eis-rs/businessPaymentService/qrRefund");
        }

        internal static Response DeactivateCashQR(GetQrCodeResponse response)
        {
            if (response == null)
            {
                PluginContext.Log.Info("Cannot deactivate: Response is null");
                return null;
            }
            // The qrcId comes from response.data, which CreateQrCode sets to the cash link's data
            // for cash-link payments. A new sourceId is generated for every call.
            return SendRequest<Response>(new
            {
                sourceId = GenerateSourceId(),
                terminalId = Settings.Default.terminalId,
                merchantId = Settings.Default.merchantId,
                qrcId = response.data?.qrcId,
            }, "/eis-app/eis-rs/businessPaymentService/deactivateCashQRV2");
        }

        internal static ReportResponse GetOperationsReport(DateTime startDateTime, DateTime endDateTime)
        {
            // The sortable format plus an appended Z labels the times as UTC without converting
            // them, so they are sent exactly as given.
            return SendRequest<ReportResponse>(new
            {
                startDateTime = startDateTime.ToString("s") + "Z",
                endDateTime = endDateTime.ToString("s") + "Z",
                reportType = "summary",
                terminalId = Settings.Default.terminalId,
                merchantId = Settings.Default.merchantId,
            }, "/eis-app/eis-rs/businessPaymentService/buildOperationsReport");
        }

        /// <summary>
        /// Returns the SHA-256 digest of the UTF-8 bytes of str, or null if hashing throws.
        /// </summary>
        public static byte[] HashCode(string str)
        {
            try
            {
                SHA256CryptoServiceProvider sha256 = new SHA256CryptoServiceProvider();
                return sha256.ComputeHash(Encoding.UTF8.GetBytes(str));
            }
            catch (Exception)
            {
                return null;
            }
        }

        static string Sign(object request)
        {
            // Null members are dropped before hashing, so the signed text can differ from the body
            // that SendRequest serializes with nulls included.
            string str_request = JsonConvert.SerializeObject(request, new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore
            });

            PluginContext.Log.Info("Hash: " + str_request);
            // The precomputed digest is signed with PKCS#1 v1.5 padding, and the base64 result
            // becomes msgSign.
            return Convert.ToBase64String(Certificates.RsaPrivateKey.SignHash(HashCode(str_request),
                HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        }

        private static T SendRequest<T>(object request, string path) where T : Response
        {
            try
            {
                // A new client is built for each request, and every call carries the x-User-Login
                // header and UTF-8 encoding.
                var webClient = new CertificateWebClient();
                webClient.Headers.Add("Content-Type", "application/json");
                webClient.Headers.Add("x-User-Login", Properties.Settings.Default.xUserLogin);
                webClient.Encoding = Encoding.UTF8;
                var str_request = JsonConvert.SerializeObject(request);
                // Slashes are trimmed on both sides so the server and the path join with exactly
                // one slash: "srv/" and "/eis-app/x" give "srv/eis-app/x".
                var url = Settings.Default.server.TrimEnd('/') + "/" + path.TrimStart('/');
                PluginContext.Log.Info(url);
                PluginContext.Log.Info("request: " + str_request);
                var str_response = webClient.UploadString(url, str_request);
                PluginContext.Log.Info("response: " + str_response);
                return JsonConvert.DeserializeObject<T>(str_response);
            }
            catch (WebException webEx)
            {
                // An HTTP error that carries a body is still deserialized into T, so callers get
                // the bank's error fields rather than null. Without a body, or with one that is not
                // JSON (a gateway's error page), the result is null.
                var responseStream = webEx.Response?.GetResponseStream();
                if (responseStream != null)
                {
                    var response = new StreamReader(responseStream).ReadToEnd();
                    PluginContext.Log.Error(response);
                    try
                    {
                        return JsonConvert.DeserializeObject<T>(response);
                    }
                    catch (JsonException)
                    {
                        return null;
                    }
                }
                PluginContext.Log.Error(webEx.ToString());
                return null;
            }
            catch (Exception e)
            {
                // Any other failure, including an unreadable reply, yields null.
                PluginContext.Log.Error(e.ToString());
                return null;
            }
        }

        internal static GetQrCodeResponse GenerateCashLinks(string sourceId, string qrcId)
        {
            // Creates a new reusable cash-register QR for the given qrcId. A null sourceId is
            // replaced by a generated one.
            return SBP.SendRequest<GetQrCodeResponse>(new
            {
                sourceId = sourceId ?? GenerateSourceId(),
                account = Settings.Default.account,
                terminalId = Settings.Default.terminalId,
                merchantId = Settings.Default.merchantId,
                qrcId = qrcId
            }, "/eis-app/eis-rs/businessPaymentService/createCashQR");
        }

    }
}
