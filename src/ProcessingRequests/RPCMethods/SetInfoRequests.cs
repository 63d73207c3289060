using System.Linq;
using LormeDor.Plugins.Front.JoinLeader.ProcessingRequests.DTOs;
using Newtonsoft.Json.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;

namespace LormeDor.Plugins.Front.JoinLeader.ProcessingRequests.RPCMethods;

// Each class builds the JSON-RPC request named after the matching RPCMethods Get method from the
// data that method returns; SetTables and SetHalls send it through the websocket client, the others
// write it to the log as SetUsers does.

internal class SetPayments
{
    public void SetPaymentsMethod() =>
        PluginContext.Log.Info(new RpcRequestConstructor<object>("GetPayments", new RPCMethods().GetPayments()).ResultRequest);
}

internal class SetAllProducts
{
    public void SetAllProductsMethod() =>
        PluginContext.Log.Info(new RpcRequestConstructor<object>("GetAllProducts", new RPCMethods().GetAllProducts()).ResultRequest);
}

internal class SetActiveTables
{
    public void SetActiveTablesMethod() =>
        PluginContext.Log.Info(new RpcRequestConstructor<object>("GetActiveTables", new RPCMethods().GetActiveTables()).ResultRequest);
}

internal class SetTables
{
    private readonly WebSocketClient _webSocket;

    public SetTables(WebSocketClient webSocket)
    {
        _webSocket = webSocket;
    }

    public void SetTablesMethod() =>
        _webSocket.SendAndLog("GetTables", new RpcRequestConstructor<object>("GetTables", new RPCMethods().GetTables()).ResultRequest);
}

internal class SetHalls
{
    private readonly WebSocketClient _webSocket;

    public SetHalls(WebSocketClient webSocket)
    {
        _webSocket = webSocket;
    }

    public void SetHallsMethod() =>
        _webSocket.SendAndLog("GetHalls", new RpcRequestConstructor<object>("GetHalls", new RPCMethods().GetHalls()).ResultRequest);
}

/// <summary>
/// Pushes every open order in the shape GetOrders returns for one.
/// </summary>
internal class SetOrder
{
    public void SetOrderMethod()
    {
        var methods = new RPCMethods();
        var orders = PluginContext.Operations.GetOrders(false, false).Where(o => o.Status < OrderStatus.Closed)
            .Select(o => methods.GetOrders(o.Id.ToString())).OfType<JObject>().SelectMany(r => r["orders"]);
        PluginContext.Log.Info(new RpcRequestConstructor<object>("GetOrders", new JObject { ["orders"] = new JArray(orders) }).ResultRequest);
    }
}
