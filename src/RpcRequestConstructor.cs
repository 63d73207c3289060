/*
 * Serializes a JSON-RPC 2.0 call, made of the method name, the params and a new GUID as its id, to
 * a JSON string with Newtonsoft.
 */
using Newtonsoft.Json;
using System;

namespace LormeDor.Plugins.Front.JoinLeader
{
    internal class RpcRequestConstructor<T>
    {
        public string ResultRequest { get; set; }
        
        public RpcRequestConstructor(string _method, T _params)
        {

            var methodCall = new JsonRpcStruct<T>
            {
                jsonrpc = "2.0",
                method = _method,
                _params = _params,
                id = Guid.NewGuid().ToString(),
            };

            // Newtonsoft writes these internal properties because they carry JsonProperty, giving
            // {"jsonrpc":"2.0","method":…,"params":…,"id":…}.
            ResultRequest = JsonConvert.SerializeObject(methodCall);
        }

    }
    internal class JsonRpcStruct<T>
    {
        [JsonProperty("jsonrpc")]
        internal string jsonrpc { get; set; }

        [JsonProperty("method")]
        internal string method { get; set; }

        /// <summary>
        /// The C# name _params is written as "params".
        /// </summary>
        [JsonProperty("params")]
        internal T _params { get; set; }

        [JsonProperty("id")]
        internal string id { get; set; }
    }
}
