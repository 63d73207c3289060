/*
 * Formats plugin log lines and writes them through PluginContext.Log, each prefixed with
 * "[className:caller]", where the class name comes from the constructor and the compiler fills in
 * caller through CallerMemberName. Info, Warn and Error overloads accept an order, a kitchen
 * order, an order Guid or a nullable Guid, and pass it to the private Build helpers, which add a
 * short tag after the message. Overloads without an exception forward to the ones that take one
 * and hand caller on explicitly. Warn writes exception text into the message, while Error passes
 * the exception to the log as a separate argument.
 */
using System;
using System.Runtime.CompilerServices;
using LormeDor.Plugins.Front.JoinLeader.Extensions;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;

namespace LormeDor.Plugins.Front.JoinLeader.Logger
{
    public class PluginLogger
    {
        /// <summary>
        /// Set once in the constructor and used as the first half of every prefix;
        /// CredentialsHelper, for example, passes nameof(CredentialsHelper).
        /// </summary>
        private readonly string _className;

        public PluginLogger(string className)
        {
            _className = className;
        }

        /// <summary>
        /// Plain message with the prefix only; a call from a member named Start logs "[Name:Start]
        /// text".
        /// </summary>
        public void Info(string message, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Info($"[{_className}:{caller}] {message}");
        }

        #region Order with OrderId Info

        /// <summary>
        /// Appends the trimmed id as "(O-xxxx..xxxx)"; an empty message leaves the tag alone,
        /// without parentheses.
        /// </summary>
        public void InfoOrder(string message, Guid orderId, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Info($"[{_className}:{caller}] {BuildMessageWithOrderId(message, orderId)}");
        }

        /// <summary>
        /// A null id logs the message with no tag at all.
        /// </summary>
        public void InfoOrder(string message, Guid? orderId, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Info($"[{_className}:{caller}] {BuildMessageWithOrderId(message, orderId)}");
        }

        #endregion Order with OrderId Info

        #region Order Info

        /// <summary>
        /// Tags with the order's number and trimmed id: order number 15 gives "text (O
        /// #15-xxxx..xxxx)". A null order logs the message untagged.
        /// </summary>
        public void InfoOrder(string message, IOrder order, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Info($"[{_className}:{caller}] {BuildMessageWithOrder(message, order)}");
        }

        #endregion Order Info

        #region Caller only

        /// <summary>
        /// Logs only the prefix and a trailing space, because BuildMessageWithOrder with no order
        /// returns the empty message unchanged.
        /// </summary>
        public void InfoCallerOnly([CallerMemberName] string caller = "")
        {
            PluginContext.Log.Info($"[{_className}:{caller}] {BuildMessageWithOrder("")}");
        }

        /// <summary>
        /// An empty message makes the Build helper return just the order tag, so the line is the
        /// prefix and "O #n-…" without parentheses; a null order leaves only the prefix.
        /// </summary>
        public void InfoOrderCallerOnly(IOrder order, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Info($"[{_className}:{caller}] {BuildMessageWithOrder("", order)}");
        }

        /// <summary>
        /// Logs the prefix followed by "O-" and the trimmed id, without parentheses.
        /// </summary>
        public void InfoOrderIdCallerOnly(Guid orderId, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Info($"[{_className}:{caller}] {BuildMessageWithOrderId("", orderId)}");
        }

        #endregion Caller only

        #region KOrder Info

        /// <summary>
        /// Same pattern as InfoOrder, but the tag starts with "KO" and is built from the kitchen
        /// order.
        /// </summary>
        public void InfoKOrder(string message, IKitchenOrder order, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Info($"[{_className}:{caller}] {BuildMessageWithKitchenOrder(message, order)}");
        }

        #region Caller only

        public void InfoKOrderCallerOnly(IKitchenOrder order, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Info($"[{_className}:{caller}] {BuildMessageWithKitchenOrder("", order)}");
        }

        #endregion Caller only

        /// <summary>
        /// Id-only kitchen tag, giving "text (KO-xxxx..xxxx)".
        /// </summary>
        public void InfoKOrderId(string message, Guid orderId, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Info($"[{_className}:{caller}] {BuildMessageWithKitchenOrderId(message, orderId)}");
        }

        #region Caller only

        public void InfoKOrderIdCallerOnly(Guid orderId, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Info($"[{_className}:{caller}] {BuildMessageWithKitchenOrderId("", orderId)}");
        }
        #endregion Caller only

        #endregion KOrder Info

        #region Warning

        /// <summary>
        /// Exception text from ToString, which includes the stack trace, is joined into the message
        /// after ". Ex: "; a null ex adds nothing.
        /// </summary>
        public void Warn(string message, Exception ex = null, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Warn($"[{_className}:{caller}] {message}{(ex == null ? "" : $". Ex: {ex.ToString()}")}");
        }

        #region Order with OrderId Warn

        #region Order Warn

        /// <summary>
        /// Passing caller on is required, because otherwise CallerMemberName would record this
        /// wrapper's own name. The named ex: null selects the overload that takes an Exception;
        /// without it the call would bind back to this same method.
        /// </summary>
        public void WarnOrder(string message, IOrder order, [CallerMemberName] string caller = "")
        {
            WarnOrder(message: message, order: order, ex: null, caller: caller);
        }

        public void WarnOrder(string message, Guid orderId, [CallerMemberName] string caller = "")
        {
            WarnOrder(message: message, orderId: orderId, ex: null, caller: caller);
        }

        /// <summary>
        /// orderId keeps its Guid? type here, so the nullable overload is chosen and a null id
        /// still logs the bare message.
        /// </summary>
        public void WarnOrder(string message, Guid? orderId, [CallerMemberName] string caller = "")
        {
            WarnOrder(message: message, orderId: orderId, ex: null, caller: caller);
        }

        #endregion Order Warn
        #region KOrder Warn

        /// <summary>
        /// Forwards to the kitchen-order overload with ex set to null, keeping the original caller.
        /// </summary>
        public void WarnKOrder(string message, IKitchenOrder order, [CallerMemberName] string caller = "")
        {
            WarnKOrder(message: message, order: order, ex: null, caller: caller);
        }

        public void WarnKOrder(string message, Guid orderId, [CallerMemberName] string caller = "")
        {
            WarnKOrder(message: message, orderId: orderId, ex: null, caller: caller);
        }
        #endregion KOrder Warn

        #endregion Order with OrderId Warn

        /// <summary>
        /// Warn level with an order tag; a null order leaves the message untagged, and ex is added
        /// as text rather than passed to the log.
        /// </summary>
        public void WarnOrder(string message, IOrder order, Exception ex, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Warn($"[{_className}:{caller}] {BuildMessageWithOrder(message, order)}{(ex == null ? "" : $". Ex: {ex.ToString()}")}");
        }

        public void WarnOrder(string message, Guid orderId, Exception ex, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Warn($"[{_className}:{caller}] {BuildMessageWithOrderId(message, orderId)}{(ex == null ? "" : $". Ex: {ex.ToString()}")}");
        }

        public void WarnOrder(string message, Guid? orderId, Exception ex, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Warn($"[{_className}:{caller}] {BuildMessageWithOrderId(message, orderId)}{(ex == null ? "" : $". Ex: {ex.ToString()}")}");
        }
        /// <summary>
        /// Kitchen-order variant: the tag begins with "KO #", and exception text is appended the
        /// same way.
        /// </summary>
        public void WarnKOrder(string message, IKitchenOrder order, Exception ex, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Warn($"[{_className}:{caller}] {BuildMessageWithKitchenOrder(message, order)}{(ex == null ? "" : $". Ex: {ex.ToString()}")}");
        }

        public void WarnKOrder(string message, Guid orderId, Exception ex, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Warn($"[{_className}:{caller}] {BuildMessageWithKitchenOrderId(message, orderId)}{(ex == null ? "" : $". Ex: {ex.ToString()}")}");
        }
        #endregion Warning

        #region Error

        /// <summary>
        /// With an exception, the two-argument Log.Error is used so the log receives the exception
        /// object itself; without one, only the text is written.
        /// </summary>
        public void Error(string message, Exception ex = null, [CallerMemberName] string caller = "")
        {
            if (ex == null)
            {
                PluginContext.Log.Error($"[{_className}:{caller}] {message}");
            }
            else
            {
                PluginContext.Log.Error($"[{_className}:{caller}] {message}", ex);
            }
        }

        #region Order Error

        /// <summary>
        /// Forwards with ex: null and the caller name, so it ends in the ex == null branch of the
        /// full overload.
        /// </summary>
        public void ErrorOrder(string message, IOrder order, [CallerMemberName] string caller = "")
        {
            ErrorOrder(message: message, order: order, ex: null, caller: caller);
        }

        public void ErrorKOrder(string message, IKitchenOrder order, [CallerMemberName] string caller = "")
        {
            ErrorKOrder(message: message, order: order, ex: null, caller: caller);
        }

        public void ErrorOrder(string message, Guid orderId, [CallerMemberName] string caller = "")
        {
            ErrorOrder(message: message, orderId: orderId, ex: null, caller: caller);
        }

        public void ErrorOrder(string message, Guid? orderId, [CallerMemberName] string caller = "")
        {
            ErrorOrder(message: message, orderId: orderId, ex: null, caller: caller);
        }

        public void ErrorKOrder(string message, Guid orderId, [CallerMemberName] string caller = "")
        {
            ErrorKOrder(message: message, orderId: orderId, ex: null, caller: caller);
        }

        /// <summary>
        /// Both branches build the same text; the only difference is whether ex is passed to
        /// Log.Error.
        /// </summary>
        public void ErrorOrder(string message, IOrder order, Exception ex, [CallerMemberName] string caller = "")
        {
            if (ex == null)
            {
                PluginContext.Log.Error($"[{_className}:{caller}] {BuildMessageWithOrder(message, order)}");
            }
            else
            {
                PluginContext.Log.Error($"[{_className}:{caller}] {BuildMessageWithOrder(message, order)}", ex);
            }
        }

        public void ErrorOrder(string message, Guid orderId, Exception ex, [CallerMemberName] string caller = "")
        {
            if (ex == null)
            {
                PluginContext.Log.Error($"[{_className}:{caller}] {BuildMessageWithOrderId(message, orderId)}");
            }
            else
            {
                PluginContext.Log.Error($"[{_className}:{caller}] {BuildMessageWithOrderId(message, orderId)}", ex);
            }
        }

        public void ErrorKOrder(string message, IKitchenOrder order, Exception ex, [CallerMemberName] string caller = "")
        {
            if (ex == null)
            {
                PluginContext.Log.Error($"[{_className}:{caller}] {BuildMessageWithKitchenOrder(message, order)}");
            }
            else
            {
                PluginContext.Log.Error($"[{_className}:{caller}] {BuildMessageWithKitchenOrder(message, order)}", ex);
            }
        }

        /// <summary>
        /// Kitchen id variant: the tag is "KO-" plus the trimmed id, with the same split on ex.
        /// </summary>
        public void ErrorKOrder(string message, Guid orderId, Exception ex, [CallerMemberName] string caller = "")
        {
            if (ex == null)
            {
                PluginContext.Log.Error($"[{_className}:{caller}] {BuildMessageWithKitchenOrderId(message, orderId)}");
            }
            else
            {
                PluginContext.Log.Error($"[{_className}:{caller}] {BuildMessageWithKitchenOrderId(message, orderId)}", ex);
            }
        }

        /// <summary>
        /// A null orderId reduces the line to the prefixed message alone.
        /// </summary>
        public void ErrorOrder(string message, Guid? orderId, Exception ex, [CallerMemberName] string caller = "")
        {
            if (ex == null)
            {
                PluginContext.Log.Error($"[{_className}:{caller}] {BuildMessageWithOrderId(message, orderId)}");
            }
            else
            {
                PluginContext.Log.Error($"[{_className}:{caller}] {BuildMessageWithOrderId(message, orderId)}", ex);
            }
        }

        #endregion Order Error
        #endregion Error

        #region Utils
        /// <summary>
        /// A null order returns message as is, even if it is empty. An empty or null message
        /// returns the tag alone. Otherwise the result is "message (tag)".
        /// </summary>
        private string BuildMessageWithOrder(string message, IOrder order = null)
        {
            if (order == null)
                return message;

            var orderMessage = BuildOrderMessage(order);

            if (string.IsNullOrEmpty(message))
            {
                return orderMessage;
            }


            if (string.IsNullOrEmpty(orderMessage))
            {
                return message;
            }

            return $"{message} ({orderMessage})";
        }

        /// <summary>
        /// Always adds a tag, since a Guid always formats; message "Closed" gives "Closed
        /// (O-xxxx..xxxx)".
        /// </summary>
        private string BuildMessageWithOrderId(string message, Guid orderId)
        {
            var orderMessage = BuildOrderIdMessage(orderId);

            if (string.IsNullOrEmpty(message))
            {
                return orderMessage;
            }

            return $"{message} ({orderMessage})";
        }

        /// <summary>
        /// Unwraps the nullable id; orderId.Value binds to the non-nullable overload, so an id that
        /// is present is tagged the same way.
        /// </summary>
        private string BuildMessageWithOrderId(string message, Guid? orderId)
        {
            if (!orderId.HasValue)
                return message;

            return BuildMessageWithOrderId(message: message, orderId: orderId.Value);
        }

        /// <summary>
        /// Same rules as BuildMessageWithOrder, using the kitchen order tag.
        /// </summary>
        private string BuildMessageWithKitchenOrder(string message, IKitchenOrder order = null)
        {
            if (order == null)
                return message;

            var orderMessage = BuildKitchenOrderMessage(order);

            if (string.IsNullOrEmpty(message))
            {
                return orderMessage;
            }


            if (string.IsNullOrEmpty(orderMessage))
            {
                return message;
            }

            return $"{message} ({orderMessage})";
        }

        /// <summary>
        /// Same as BuildMessageWithOrderId, but the tag is prefixed with "KO-".
        /// </summary>
        private string BuildMessageWithKitchenOrderId(string message, Guid orderId)
        {
            var orderMessage = BuildKitchenOrderIdMessage(orderId);

            if (string.IsNullOrEmpty(message))
            {
                return orderMessage;
            }

            return $"{message} ({orderMessage})";
        }

        /// <summary>
        /// The number is printed as the order exposes it. ToTrimString cuts the id to its first and
        /// last four characters, so number 15 yields "O #15-" followed by ten characters.
        /// </summary>
        private string BuildOrderMessage(IOrder order = null)
        {
            if (order == null)
                return "";

            return $"O #{order.Number}-{order.Id.ToTrimString()}";
        }

        /// <summary>
        /// The id-only tag has no number, so it reads "O-" instead of "O #n-".
        /// </summary>
        private string BuildOrderIdMessage(Guid orderId)
        {
            return $"O-{orderId.ToTrimString()}";
        }

        /// <summary>
        /// Returns an empty string for a null order; otherwise "KO #" plus the number and trimmed
        /// id.
        /// </summary>
        private string BuildKitchenOrderMessage(IKitchenOrder order = null)
        {
            if (order == null)
                return "";

            return $"KO #{order.Number}-{order.Id.ToTrimString()}";
        }

        private string BuildKitchenOrderIdMessage(Guid orderId)
        {
            return $"KO-{orderId.ToTrimString()}";
        }
        #endregion Utils
    }
}
