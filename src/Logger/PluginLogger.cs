/*
 * Writes plugin log lines to the host's PluginContext.Log at info, warn and error level, each
 * prefixed with "[className:caller]". The class name is fixed per instance, and the caller name is
 * filled in by the compiler from the calling member. Overloads accept a plain message, an order, a
 * kitchen order or an order id, and pass it through private builders that add a short order tag in
 * parentheses. The overloads without an exception forward to their exception-taking counterparts
 * with null. Order ids are shortened by ToTrimString(4), so a tag reads like "O #15-1a2b..9f0e".
 */
using System;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.SBPPlugin.Extensions;

namespace Resto.Front.Api.SBPPlugin.Logger
{
    /// <summary>
    /// The only state is the readonly class name, which goes into every line this instance writes.
    /// </summary>
    public class PluginLogger
    {
        private readonly string _className;

        /// <summary>
        /// The name is stored as given; a null name prints as empty text, which yields a prefix
        /// like "[:Pay]".
        /// </summary>
        public PluginLogger(string className) => _className = className;

        /// <summary>
        /// When caller is left out, the compiler supplies the name of the calling method or
        /// property, so a call from Pay() on a logger named "Payments" writes "[Payments:Pay]
        /// text".
        /// </summary>
        public void Info(string message, [System.Runtime.CompilerServices.CallerMemberName] string caller = "")
            => PluginContext.Log.Info($"[{_className}:{caller}] {message}");

        /// <summary>
        /// Writes the message followed by the order tag. For example, the message "paid" with id
        /// 1a2b3c4d-5e6f-7a8b-9c0d-1e2f3a4b9f0e gives "paid (O-1a2b..9f0e)".
        /// </summary>
        public void InfoOrder(string message, Guid orderId, [System.Runtime.CompilerServices.CallerMemberName] string caller = "")
            => PluginContext.Log.Info($"[{_className}:{caller}] {BuildMessageWithOrderId(message, orderId)}");

        /// <summary>
        /// A null id writes the message alone, without any tag.
        /// </summary>
        public void InfoOrder(string message, Guid? orderId, [System.Runtime.CompilerServices.CallerMemberName] string caller = "")
            => PluginContext.Log.Info($"[{_className}:{caller}] {BuildMessageWithOrderId(message, orderId)}");

        /// <summary>
        /// A null order writes the message alone, and an empty message writes only "O #Number-id".
        /// </summary>
        public void InfoOrder(string message, IOrder order, [System.Runtime.CompilerServices.CallerMemberName] string caller = "")
            => PluginContext.Log.Info($"[{_className}:{caller}] {BuildMessageWithOrder(message, order)}");

        /// <summary>
        /// An empty message with no order makes the builder return "", so the line is just the
        /// prefix followed by a trailing space.
        /// </summary>
        public void InfoCallerOnly([System.Runtime.CompilerServices.CallerMemberName] string caller = "")
            => PluginContext.Log.Info($"[{_className}:{caller}] {BuildMessageWithOrder("", null)}");

        /// <summary>
        /// Writes only the order tag after the prefix; a null order leaves the prefix alone.
        /// </summary>
        public void InfoOrderCallerOnly(IOrder order, [System.Runtime.CompilerServices.CallerMemberName] string caller = "")
            => PluginContext.Log.Info($"[{_className}:{caller}] {BuildMessageWithOrder("", order)}");

        public void InfoOrderIdCallerOnly(Guid orderId, [System.Runtime.CompilerServices.CallerMemberName] string caller = "")
            => PluginContext.Log.Info($"[{_className}:{caller}] {BuildMessageWithOrderId("", orderId)}");

        /// <summary>
        /// The kitchen-order overloads tag with "KO" instead of "O", so kitchen orders and regular
        /// orders can be told apart in the log.
        /// </summary>
        public void InfoKOrder(string message, IKitchenOrder order, [System.Runtime.CompilerServices.CallerMemberName] string caller = "")
            => PluginContext.Log.Info($"[{_className}:{caller}] {BuildMessageWithKitchenOrder(message, order)}");

        public void InfoKOrderCallerOnly(IKitchenOrder order, [System.Runtime.CompilerServices.CallerMemberName] string caller = "")
            => PluginContext.Log.Info($"[{_className}:{caller}] {BuildMessageWithKitchenOrder("", order)}");

        public void InfoKOrderId(string message, Guid orderId, [System.Runtime.CompilerServices.CallerMemberName] string caller = "")
            => PluginContext.Log.Info($"[{_className}:{caller}] {BuildMessageWithKitchenOrderId(message, orderId)}");

        public void InfoKOrderIdCallerOnly(Guid orderId, [System.Runtime.CompilerServices.CallerMemberName] string caller = "")
            => PluginContext.Log.Info($"[{_className}:{caller}] {BuildMessageWithKitchenOrderId("", orderId)}");

        /// <summary>
        /// At warn level the exception is flattened into the text as ". Ex: " followed by
        /// ex.ToString(), which includes the type, the message and the stack trace; with no
        /// exception nothing is appended.
        /// </summary>
        public void Warn(string message, Exception ex = null, [System.Runtime.CompilerServices.CallerMemberName] string caller = "")
            => PluginContext.Log.Warn($"[{_className}:{caller}] {message}{(ex == null ? "" : $". Ex: {ex}")}");


        /// <summary>
        /// The caller is passed on explicitly because, if it were omitted, the compiler would fill
        /// it with "WarnOrder", the name of this forwarding method, instead of the original
        /// caller's name.
        /// </summary>
        public void WarnOrder(string message, IOrder order, [System.Runtime.CompilerServices.CallerMemberName] string caller = "")
            => WarnOrder(message, order, null, caller);

        public void WarnOrder(string message, Guid orderId, [System.Runtime.CompilerServices.CallerMemberName] string caller = "")
            => WarnOrder(message, orderId, null, caller);

        public void WarnOrder(string message, Guid? orderId, [System.Runtime.CompilerServices.CallerMemberName] string caller = "")
            => WarnOrder(message, orderId, null, caller);

        public void WarnKOrder(string message, IKitchenOrder order, [System.Runtime.CompilerServices.CallerMemberName] string caller = "")
            => WarnKOrder(message, order, null, caller);

        public void WarnKOrder(string message, Guid orderId, [System.Runtime.CompilerServices.CallerMemberName] string caller = "")
            => WarnKOrder(message, orderId, null, caller);

        /// <summary>
        /// The shorter overloads reach this form with ex set to null, and it then writes the same
        /// line as a plain order warning.
        /// </summary>
        public void WarnOrder(string message, IOrder order, Exception ex, [System.Runtime.CompilerServices.CallerMemberName] string caller = "")
            => PluginContext.Log.Warn($"[{_className}:{caller}] {BuildMessageWithOrder(message, order)}{(ex == null ? "" : $". Ex: {ex}")}");

        public void WarnOrder(string message, Guid orderId, Exception ex, [System.Runtime.CompilerServices.CallerMemberName] string caller = "")
            => PluginContext.Log.Warn($"[{_className}:{caller}] {BuildMessageWithOrderId(message, orderId)}{(ex == null ? "" : $". Ex: {ex}")}");

        public void WarnOrder(string message, Guid? orderId, Exception ex, [System.Runtime.CompilerServices.CallerMemberName] string caller = "")
            => PluginContext.Log.Warn($"[{_className}:{caller}] {BuildMessageWithOrderId(message, orderId)}{(ex == null ? "" : $". Ex: {ex}")}");

        public void WarnKOrder(string message, IKitchenOrder order, Exception ex, [System.Runtime.CompilerServices.CallerMemberName] string caller = "")
            => PluginContext.Log.Warn($"[{_className}:{caller}] {BuildMessageWithKitchenOrder(message, order)}{(ex == null ? "" : $". Ex: {ex}")}");

        public void WarnKOrder(string message, Guid orderId, Exception ex, [System.Runtime.CompilerServices.CallerMemberName] string caller = "")
            => PluginContext.Log.Warn($"[{_className}:{caller}] {BuildMessageWithKitchenOrderId(message, orderId)}{(ex == null ? "" : $". Ex: {ex}")}");

        /// <summary>
        /// Unlike the warn methods, the exception is handed to the host log as a separate argument
        /// rather than added to the text, so its formatting is left to the log; a null exception
        /// uses the single-argument Error.
        /// </summary>
        public void Error(string message, Exception ex = null, [System.Runtime.CompilerServices.CallerMemberName] string caller = "")
        {
            if (ex == null)
                PluginContext.Log.Error($"[{_className}:{caller}] {message}");
            else
                PluginContext.Log.Error($"[{_className}:{caller}] {message}", ex);
        }

        /// <summary>
        /// Forwards with a null exception and the original caller name, which leads to the
        /// single-argument Error call in the exception-taking overload.
        /// </summary>
        public void ErrorOrder(string message, IOrder order, [System.Runtime.CompilerServices.CallerMemberName] string caller = "")
            => ErrorOrder(message, order, null, caller);

        public void ErrorKOrder(string message, IKitchenOrder order, [System.Runtime.CompilerServices.CallerMemberName] string caller = "")
            => ErrorKOrder(message, order, null, caller);

        public void ErrorOrder(string message, Guid orderId, [System.Runtime.CompilerServices.CallerMemberName] string caller = "")
            => ErrorOrder(message, orderId, null, caller);

        public void ErrorOrder(string message, Guid? orderId, [System.Runtime.CompilerServices.CallerMemberName] string caller = "")
            => ErrorOrder(message, orderId, null, caller);

        public void ErrorKOrder(string message, Guid orderId, [System.Runtime.CompilerServices.CallerMemberName] string caller = "")
            => ErrorKOrder(message, orderId, null, caller);

        public void ErrorOrder(string message, IOrder order, Exception ex, [System.Runtime.CompilerServices.CallerMemberName] string caller = "")
        {
            if (ex == null)
                PluginContext.Log.Error($"[{_className}:{caller}] {BuildMessageWithOrder(message, order)}");
            else
                PluginContext.Log.Error($"[{_className}:{caller}] {BuildMessageWithOrder(message, order)}", ex);
        }

        public void ErrorOrder(string message, Guid orderId, Exception ex, [System.Runtime.CompilerServices.CallerMemberName] string caller = "")
        {
            if (ex == null)
                PluginContext.Log.Error($"[{_className}:{caller}] {BuildMessageWithOrderId(message, orderId)}");
            else
                PluginContext.Log.Error($"[{_className}:{caller}] {BuildMessageWithOrderId(message, orderId)}", ex);
        }

        public void ErrorKOrder(string message, IKitchenOrder order, Exception ex, [System.Runtime.CompilerServices.CallerMemberName] string caller = "")
        {
            if (ex == null)
                PluginContext.Log.Error($"[{_className}:{caller}] {BuildMessageWithKitchenOrder(message, order)}");
            else
                PluginContext.Log.Error($"[{_className}:{caller}] {BuildMessageWithKitchenOrder(message, order)}", ex);
        }

        public void ErrorKOrder(string message, Guid orderId, Exception ex, [System.Runtime.CompilerServices.CallerMemberName] string caller = "")
        {
            if (ex == null)
                PluginContext.Log.Error($"[{_className}:{caller}] {BuildMessageWithKitchenOrderId(message, orderId)}");
            else
                PluginContext.Log.Error($"[{_className}:{caller}] {BuildMessageWithKitchenOrderId(message, orderId)}", ex);
        }

        /// <summary>
        /// With no id the message is logged alone; with an id the line is tagged the same way as in
        /// the Guid overload.
        /// </summary>
        public void ErrorOrder(string message, Guid? orderId, Exception ex, [System.Runtime.CompilerServices.CallerMemberName] string caller = "")
        {
            if (ex == null)
                PluginContext.Log.Error($"[{_className}:{caller}] {BuildMessageWithOrderId(message, orderId)}");
            else
                PluginContext.Log.Error($"[{_className}:{caller}] {BuildMessageWithOrderId(message, orderId)}", ex);
        }

        /// <summary>
        /// Combines the message and the order tag. A null order returns the message unchanged,
        /// possibly empty. An empty message returns only the tag, and otherwise the tag is appended
        /// in parentheses, for example "closed (O #7-1a2b..9f0e)".
        /// </summary>
        private string BuildMessageWithOrder(string message, IOrder order = null)
        {
            if (order == null) return message;

            var orderMessage = BuildOrderMessage(order);

            if (string.IsNullOrEmpty(message))
                return orderMessage;

            if (string.IsNullOrEmpty(orderMessage))
                return message;

            return $"{message} ({orderMessage})";
        }

        /// <summary>
        /// No empty-tag check is needed here because BuildOrderIdMessage always returns text that
        /// starts with "O-".
        /// </summary>
        private string BuildMessageWithOrderId(string message, Guid orderId)
        {
            var orderMessage = BuildOrderIdMessage(orderId);

            if (string.IsNullOrEmpty(message))
                return orderMessage;

            return $"{message} ({orderMessage})";
        }

        /// <summary>
        /// Bridges nullable ids to the Guid overload; when HasValue is false the message is
        /// returned as is, so a null message stays null and prints as empty text.
        /// </summary>
        private string BuildMessageWithOrderId(string message, Guid? orderId)
        {
            if (!orderId.HasValue)
                return message;

            return BuildMessageWithOrderId(message, orderId.Value);
        }

        /// <summary>
        /// Follows the same rules as BuildMessageWithOrder but tags with "KO #Number-id".
        /// </summary>
        private string BuildMessageWithKitchenOrder(string message, IKitchenOrder order = null)
        {
            if (order == null) return message;

            var order_message = BuildKitchenOrderMessage(order);

            if (string.IsNullOrEmpty(message))
                return order_message;

            if (string.IsNullOrEmpty(order_message))
                return message;

            return $"{message} ({order_message})";
        }

        private string BuildMessageWithKitchenOrderId(string message, Guid orderId)
        {
            var orderMessage = BuildKitchenOrderIdMessage(orderId);

            if (string.IsNullOrEmpty(message))
                return orderMessage;

            return $"{message} ({orderMessage})";
        }

        /// <summary>
        /// The order number is used as is, and the id is cut to its first and last four characters.
        /// A Guid string has 36 characters and 4 is below half of that (18), so ToTrimString
        /// shortens 1a2b3c4d-5e6f-7a8b-9c0d-1e2f3a4b9f0e to "1a2b..9f0e".
        /// </summary>
        private string BuildOrderMessage(IOrder order = null) => order == null ? "" : $"O #{order.Number}-{order.Id.ToTrimString(4)}";

        /// <summary>
        /// Id-only tags carry no order number and use a hyphen instead of " #", for example
        /// "O-1a2b..9f0e".
        /// </summary>
        private string BuildOrderIdMessage(Guid orderId) => $"O-{orderId.ToTrimString(4)}";

        /// <summary>
        /// The kitchen variants differ from the order builders only in their "KO" prefix.
        /// </summary>
        private string BuildKitchenOrderMessage(IKitchenOrder order = null) => order == null ? "" : $"KO #{order.Number}-{order.Id.ToTrimString(4)}";

        private string BuildKitchenOrderIdMessage(Guid orderId) => $"KO-{orderId.ToTrimString(4)}";
    }

}
