// Stand-in of the AustinHarris.JsonRpc library, written from the plug-in's calls: a small JSON-RPC
// 2.0 dispatcher. Creating a JsonRpcService registers its [JsonRpcMethod] methods, static ones too,
// under the attribute's name or, when that is empty, the method's own name.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AustinHarris.JsonRpc
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class JsonRpcMethodAttribute : Attribute
    {
        public JsonRpcMethodAttribute(string jsonMethodName = "") { JsonMethodName = jsonMethodName; }
        public string JsonMethodName { get; }
    }

    public class JsonRpcException : Exception
    {
        public JsonRpcException(int code, string message, object data) : base(message)
        {
            Code = code;
            Data = data;
        }

        public int Code { get; }

        public new object Data { get; }
    }

    public abstract class JsonRpcService
    {
        internal static readonly Dictionary<string, (object Target, MethodInfo Method)> Handlers = new Dictionary<string, (object, MethodInfo)>();

        protected JsonRpcService()
        {
            const BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
            foreach (var method in GetType().GetMethods(flags))
            {
                var attribute = method.GetCustomAttribute<JsonRpcMethodAttribute>();
                if (attribute == null) continue;
                var name = string.IsNullOrEmpty(attribute.JsonMethodName) ? method.Name : attribute.JsonMethodName;
                lock (Handlers) Handlers[name] = (method.IsStatic ? null : this, method);
            }
        }
    }

    public static class JsonRpcProcessor
    {
        /// <summary>
        /// The context argument is ignored in this stub, unlike the library, which makes it
        /// available to the handler during the call.
        /// </summary>
        public static Task<string> Process(string jsonRpc, object context = null) => Task.Run(() => Handle(jsonRpc));

        private static string Handle(string jsonRpc)
        {
            JObject request;
            try
            {
                // The library also accepts a batch array of requests; here JObject.Parse fails on
                // an array, so a batch gets the -32700 parse error.
                request = JObject.Parse(jsonRpc);
            }
            catch (JsonException)
            {
                return Reply(null, null, new JsonRpcException(-32700, "Parse error", null));
            }
            var id = request["id"];
            var name = (string)request["method"];
            (object Target, MethodInfo Method) handler = default;
            bool found;
            lock (JsonRpcService.Handlers) found = name != null && JsonRpcService.Handlers.TryGetValue(name, out handler);
            if (!found)
                return Reply(id, null, new JsonRpcException(-32601, "Method not found", name));

            object[] arguments;
            try
            {
                arguments = Arguments(handler.Method.GetParameters(), request["params"]);
            }
            catch (Exception ex) when (ex is JsonException || ex is ArgumentException || ex is FormatException || ex is InvalidCastException)
            {
                return Reply(id, null, new JsonRpcException(-32602, "Invalid params", ex.Message));
            }

            try
            {
                return Reply(id, handler.Method.Invoke(handler.Target, arguments), null);
            }
            catch (TargetInvocationException ex) when (ex.InnerException is JsonRpcException error)
            {
                return Reply(id, null, error);
            }
            catch (TargetInvocationException ex)
            {
                return Reply(id, null, new JsonRpcException(-32603, "Internal error", ex.InnerException?.Message));
            }
        }

        private static object[] Arguments(ParameterInfo[] parameters, JToken given)
        {
            var arguments = new object[parameters.Length];
            for (var i = 0; i < parameters.Length; i++)
            {
                var token = given is JObject byName ? byName[parameters[i].Name]
                    : given is JArray byPosition && i < byPosition.Count ? byPosition[i] : null;
                if (token != null)
                    arguments[i] = token.ToObject(parameters[i].ParameterType);
                else if (parameters[i].IsOptional)
                    arguments[i] = parameters[i].DefaultValue;
                else
                    throw new ArgumentException($"Missing parameter {parameters[i].Name}");
            }
            return arguments;
        }

        private static string Reply(JToken id, object result, JsonRpcException error)
        {
            var reply = new JObject { ["jsonrpc"] = "2.0" };
            if (error != null)
                reply["error"] = new JObject { ["code"] = error.Code, ["message"] = error.Message, ["data"] = error.Data == null ? null : JToken.FromObject(error.Data) };
            else
                reply["result"] = result == null ? JValue.CreateNull() : JToken.FromObject(result);
            reply["id"] = id ?? JValue.CreateNull();
            return reply.ToString(Formatting.None);
        }
    }
}
