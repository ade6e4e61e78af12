/*
 * Stand-in for the bank's QR payment API (paths under /eis-app/eis-rs/businessPaymentService/)
 * and for the HTTP customer display (/api/qr/show and /api/qr/hide), neither of which can be had
 * here. One HttpListener on loopback serves both, keeps its state in memory and does the work
 * from what the plug-in sends: QR codes, cash-register QR codes and their activations, payments
 * made by a customer's POST to a QR's payload URL, signed refunds and the operations report.
 * Replies echo the request's sourceId, with code "0" on success or an error code and a message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;

namespace Stubs.Bank
{
    public class BankStandIn : IDisposable
    {
        const string ServicePath = "/eis-app/eis-rs/businessPaymentService/";

        /// <summary>A one-time QR or one activation of a cash-register QR: what a customer pays.</summary>
        public class Operation
        {
            public string SourceId, QrcId, OperationId, TrxId, Status = "PENDING";
            public int Amount;
            public DateTime PaidAt;
        }

        public class Refund
        {
            public string SourceId, RefundId;
            public int Amount;
            public DateTime Time, DoneAt;
            public Operation Payment;
        }

        public class DisplayContent
        {
            public string Type, Text;
            public decimal Sum;
            public int ImageSize;
        }

        readonly HttpListener listener = new HttpListener();
        readonly string bankPrefix;
        readonly RSA signatureKey;
        readonly TextWriter log;
        readonly HashSet<string> sourceIds = new HashSet<string>();
        readonly Dictionary<string, Operation> operations = new Dictionary<string, Operation>();
        readonly Dictionary<string, Operation> oneTimeQrs = new Dictionary<string, Operation>();
        readonly Dictionary<string, Operation> cashQrs = new Dictionary<string, Operation>();
        readonly List<Refund> refunds = new List<Refund>();

        /// <summary>Serves the bank on bankPrefix and the display on displayPrefix; signatureKeyPath is the plug-in's digital_signature_key.</summary>
        public BankStandIn(string bankPrefix, string displayPrefix, string signatureKeyPath, TextWriter log)
        {
            this.bankPrefix = bankPrefix;
            this.log = log;
            var keyPair = (AsymmetricCipherKeyPair)new PemReader(new StringReader(File.ReadAllText(signatureKeyPath))).ReadObject();
            signatureKey = DotNetUtilities.ToRSA((RsaKeyParameters)keyPair.Public);
            listener.Prefixes.Add(bankPrefix);
            listener.Prefixes.Add(displayPrefix);
        }

        /// <summary>For how long a refund stays pending (code "1").</summary>
        public TimeSpan RefundDelay { get; set; } = TimeSpan.Zero;

        /// <summary>What the customer display shows; null when hidden.</summary>
        public DisplayContent Showing { get; private set; }

        public string DisplayImagePath { get; set; } = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "display-qr.gif");

        /// <summary>Every request body received, by path; it is also the lock of the stand-in's state.</summary>
        public List<(string path, JObject body)> Requests { get; } = new List<(string path, JObject body)>();

        public BankStandIn Start()
        {
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
            return this;
        }

        public void Dispose() => listener.Close();

        void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception) when (!listener.IsListening)
                {
                    return;
                }
                catch (HttpListenerException)
                {
                    continue;
                }
                Handle(context);
            }
        }

        void Handle(HttpListenerContext context)
        {
            string reply;
            var path = context.Request.Url.AbsolutePath;
            try
            {
                var text = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                log.WriteLine($"{DateTime.Now:HH:mm:ss} -> {context.Request.HttpMethod} {context.Request.Url} {text}");
                var body = string.IsNullOrEmpty(text) ? new JObject() : JsonConvert.DeserializeObject<JObject>(text, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
                lock (Requests)
                {
                    Requests.Add((path, body));
                    reply = Route(path, body, context.Request.QueryString["status"]).ToString(Formatting.None);
                }
            }
            catch (Exception e)
            {
                context.Response.StatusCode = 400;
                reply = new JObject { ["code"] = "-1", ["message"] = e.Message }.ToString(Formatting.None);
            }
            log.WriteLine($"{DateTime.Now:HH:mm:ss} <- {reply}");
            try
            {
                var bytes = Encoding.UTF8.GetBytes(reply);
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
            catch (ObjectDisposedException)
            {
                log.WriteLine("(the listener had already answered this request)");
            }
        }

        JObject Route(string path, JObject body, string customerStatus)
        {
            if (path == "/api/qr/show")
                return Show(body);
            if (path == "/api/qr/hide")
            {
                Showing = null;
                log.WriteLine("display: hidden");
                return new JObject { ["code"] = "0" };
            }
            if (path.StartsWith("/qr/"))
                return CustomerPays(path.Substring(4), customerStatus);
            if (!path.StartsWith(ServicePath))
                throw new InvalidOperationException("Unknown path " + path);

            var sourceId = (string)body["sourceId"];
            var method = path.Substring(ServicePath.Length);
            if ((method == "getQrCode" || method == "activateCashQR" || method == "qrRefund") && !sourceIds.Add(sourceId ?? ""))
                return Error(sourceId, "-5", "Нарушена уникальность sourceId, сформируйте новый запрос");
            switch (method)
            {
                case "getQrCode": return GetQrCode(sourceId, body);
                case "getQrdStatus": return Status(sourceId, oneTimeQrs, (string)body["qrcId"], (string)body["operationId"]);
                case "createCashQR": return BindCashQr(sourceId, (string)body["qrcId"], false);
                case "changeCashQR": return BindCashQr(sourceId, (string)body["qrcId"], true);
                case "activateCashQR": return ActivateCashQr(sourceId, body);
                case "getCashQrStatus": return Status(sourceId, operations, sourceId, null);
                case "deactivateCashQRV2": return DeactivateCashQr(sourceId, (string)body["qrcId"]);
                case "qrRefund": return QrRefund(sourceId, body);
                case "getRefundStatus": return RefundStatus(sourceId, (string)body["refundId"]);
                case "buildOperationsReport": return Report(sourceId, (string)body["startDateTime"], (string)body["endDateTime"]);
                default: throw new InvalidOperationException("Unknown method " + method);
            }
        }

        static JObject Error(string sourceId, string code, string message) =>
            new JObject { ["sourceId"] = sourceId, ["code"] = code, ["message"] = message };

        static JObject Success(string sourceId) => new JObject { ["sourceId"] = sourceId, ["code"] = "0", ["message"] = "OK" };

        static string NewId() => Guid.NewGuid().ToString("N").ToUpperInvariant();

        JObject QrData(string qrcId) => new JObject { ["qrcId"] = qrcId, ["payload"] = bankPrefix + "qr/" + qrcId };

        JObject GetQrCode(string sourceId, JObject body)
        {
            var amount = (int?)body["amount"] ?? 0;
            if (amount <= 0)
                return Error(sourceId, "-1", "Некорректные параметры запроса: amount");
            var operation = new Operation { SourceId = sourceId, QrcId = NewId(), OperationId = NewId(), Amount = amount };
            oneTimeQrs[operation.QrcId] = operation;
            operations[sourceId] = operation;
            var reply = Success(sourceId);
            reply["operationId"] = operation.OperationId;
            reply["data"] = QrData(operation.QrcId);
            return reply;
        }

        JObject Status(string sourceId, Dictionary<string, Operation> index, string key, string operationId)
        {
            if (key == null || !index.TryGetValue(key, out var operation) || (operationId != null && operation.OperationId != operationId))
                return Error(sourceId, "-58", "Значение qrcId не найдено");
            var refunded = refunds.Where(r => r.Payment == operation && r.DoneAt <= DateTime.Now).Sum(r => r.Amount);
            var reply = Success(sourceId);
            reply["data"] = new JObject
            {
                ["qrcId"] = operation.QrcId,
                ["status"] = operation.TrxId != null && refunded >= operation.Amount ? "STORNED" : operation.Status,
                ["trxId"] = operation.TrxId
            };
            return reply;
        }

        JObject BindCashQr(string sourceId, string qrcId, bool rebind)
        {
            if (string.IsNullOrEmpty(qrcId))
                return Error(sourceId, "-1", "Некорректные параметры запроса: qrcId");
            if (!rebind && cashQrs.ContainsKey(qrcId))
                return Error(sourceId, "-91", "Кассовая ссылка уже зарегистрирована");
            if (rebind && !cashQrs.ContainsKey(qrcId))
                return Error(sourceId, "-58", "Значение qrcId не найдено");
            cashQrs[qrcId] = null;
            var reply = Success(sourceId);
            reply["data"] = QrData(qrcId);
            return reply;
        }

        JObject ActivateCashQr(string sourceId, JObject body)
        {
            var qrcId = (string)body["qrcId"];
            var amount = (int?)body["amount"] ?? 0;
            if (qrcId == null || !cashQrs.ContainsKey(qrcId))
                return Error(sourceId, "-58", "Значение qrcId не найдено");
            if (amount <= 0)
                return Error(sourceId, "-1", "Некорректные параметры запроса: amount");
            var operation = new Operation { SourceId = sourceId, QrcId = qrcId, OperationId = NewId(), Amount = amount };
            cashQrs[qrcId] = operation;
            operations[sourceId] = operation;
            var reply = Success(sourceId);
            reply["operationId"] = operation.OperationId;
            reply["data"] = QrData(qrcId);
            return reply;
        }

        JObject DeactivateCashQr(string sourceId, string qrcId)
        {
            if (qrcId == null || !cashQrs.TryGetValue(qrcId, out var operation))
                return Error(sourceId, "-58", "Значение qrcId не найдено");
            if (operation?.TrxId != null)
                return Error(sourceId, "-45", "Деактивация не выполнена: активация уже оплачена");
            cashQrs[qrcId] = null;
            return Success(sourceId);
        }

        /// <summary>The customer's bank app: pays what the QR is waiting for, or declines it with status=RJCT.</summary>
        JObject CustomerPays(string qrcId, string status)
        {
            oneTimeQrs.TryGetValue(qrcId, out var operation);
            if (operation == null)
                cashQrs.TryGetValue(qrcId, out operation);
            if (operation == null || operation.Status != "PENDING")
                return Error(null, "-58", "Нет операции, ожидающей оплаты по QR " + qrcId);
            if (status == "RJCT")
            {
                operation.Status = "RJCT";
                return new JObject { ["code"] = "0", ["status"] = "RJCT" };
            }
            operation.Status = "ACCEPTED";
            operation.TrxId = NewId();
            operation.PaidAt = DateTime.Now;
            return new JObject { ["code"] = "0", ["status"] = "ACCEPTED", ["amount"] = operation.Amount, ["trxId"] = operation.TrxId };
        }

        JObject QrRefund(string sourceId, JObject body)
        {
            Operation payment;
            var transaction = (string)body["transaction"];
            var trxId = (string)body["trxId"];
            if (transaction != null)
                operations.TryGetValue(transaction, out payment);
            else if (operations.TryGetValue((string)body["originalId"] ?? "", out payment) && trxId != null && payment.TrxId != trxId)
                payment = null;
            if (payment?.TrxId == null)
                return Error(sourceId, "-1", "Платёж для возврата не найден");
            if (!SignatureIsValid(body))
                return Error(sourceId, "-1", "Неверная подпись msgSign");
            var amount = (int?)body["amount"] ?? 0;
            var left = payment.Amount - refunds.Where(r => r.Payment == payment).Sum(r => r.Amount);
            if (amount <= 0 || amount > left)
                return Error(sourceId, "-1", $"Сумма возврата {amount} больше доступной {left}");
            var refund = new Refund { SourceId = sourceId, RefundId = NewId(), Amount = amount, Payment = payment, Time = DateTime.Now };
            refund.DoneAt = refund.Time + RefundDelay;
            refunds.Add(refund);
            var reply = Success(sourceId);
            reply["refundId"] = refund.RefundId;
            if (RefundDelay > TimeSpan.Zero)
                reply["code"] = "1";
            return reply;
        }

        /// <summary>msgSign: RSA PKCS#1 SHA-256 over the compact JSON of the fields sent, nulls and msgSign left out, no spaces in paymentPurpose.</summary>
        bool SignatureIsValid(JObject body)
        {
            var signed = new JObject(body.Properties().Where(p => p.Name != "msgSign" && p.Value.Type != JTokenType.Null).Select(p => new JProperty(p)));
            if (signed["paymentPurpose"] != null)
                signed["paymentPurpose"] = ((string)signed["paymentPurpose"]).Replace(" ", "");
            try
            {
                return signatureKey.VerifyData(Encoding.UTF8.GetBytes(signed.ToString(Formatting.None)), Convert.FromBase64String((string)body["msgSign"] ?? ""),
                    HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
            catch (FormatException)
            {
                return false;
            }
        }

        JObject RefundStatus(string sourceId, string refundId)
        {
            var refund = refunds.FirstOrDefault(r => refundId != null ? r.RefundId == refundId : r.SourceId == sourceId);
            if (refund == null)
                return Error(sourceId, "-1", "Возврат не найден");
            var reply = Success(sourceId);
            reply["refundId"] = refund.RefundId;
            if (refund.DoneAt > DateTime.Now)
                reply["code"] = "1";
            return reply;
        }

        /// <summary>The plug-in sends its local times with a Z appended, so they are read as this machine's local time.</summary>
        JObject Report(string sourceId, string start, string end)
        {
            var from = DateTime.ParseExact(start.TrimEnd('Z'), "s", CultureInfo.InvariantCulture);
            // Times are sent to the second, so the whole last second belongs to the period.
            var to = DateTime.ParseExact(end.TrimEnd('Z'), "s", CultureInfo.InvariantCulture).AddSeconds(1);
            var payments = operations.Values.Where(o => o.TrxId != null && o.PaidAt >= from && o.PaidAt < to).Select(o => o.Amount).ToList();
            var refunded = refunds.Where(r => r.Time >= from && r.Time < to).Select(r => r.Amount).ToList();
            var reply = Success(sourceId);
            reply["payments"] = new JObject { ["count"] = payments.Count, ["sum"] = payments.Sum().ToString() };
            reply["refunds"] = new JObject { ["count"] = refunded.Count, ["sum"] = refunded.Sum().ToString() };
            reply["total"] = new JObject { ["count"] = payments.Count + refunded.Count, ["sum"] = (payments.Sum() - refunded.Sum()).ToString() };
            return reply;
        }

        JObject Show(JObject body)
        {
            var payload = (JObject)body["payload"];
            var image = Convert.FromBase64String(((string)payload["qr"]).Split(',').Last());
            File.WriteAllBytes(DisplayImagePath, image);
            Showing = new DisplayContent { Type = (string)body["type"], Text = (string)payload["text"], Sum = (decimal)payload["sum"], ImageSize = image.Length };
            log.WriteLine($"display: shows {Showing.Type} '{Showing.Text}' sum {Showing.Sum}, image {image.Length} bytes in {DisplayImagePath}");
            return new JObject { ["code"] = "0" };
        }

        /// <summary>BankStandIn [bank prefix] [display prefix] [digital signature key] [refund delay, seconds]</summary>
        public static void Main(string[] args)
        {
            var bank = args.Length > 0 ? args[0] : "http://127.0.0.1:7603/";
            var display = args.Length > 1 ? args[1] : "http://127.0.0.1:9150/";
            var key = args.Length > 2 ? args[2] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "keys", "digital_signature_key.pem");
            var standIn = new BankStandIn(bank, display, key, Console.Out)
            {
                RefundDelay = TimeSpan.FromSeconds(args.Length > 3 ? int.Parse(args[3]) : 0)
            };
            standIn.Start();
            Console.WriteLine($"Bank stand-in on {bank}, customer display on {display}; Ctrl+C stops it.");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
