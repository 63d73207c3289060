/*
 * Gathers every user known to the front API into Users records holding the id as a string and the
 * name. It wraps the array in a GetUsers request and writes the request text to the plugin log.
 */
using AustinHarris.JsonRpc;
using LormeDor.Plugins.Front.JoinLeader.ProcessingRequests.DTOs;
using Resto.Front.Api;
using System.Collections.Generic;
using System;

namespace LormeDor.Plugins.Front.JoinLeader.ProcessingRequests.RPCMethods;

internal class SetUsers
{
    public void SetUsersMethod()
    {
        try
        {
            var users = new List<Users>();
            foreach (var user in PluginContext.Operations.GetUsers())
            {
                users.Add(new Users()
                {
                    guid = user.Id.ToString(),
                    name = user.Name
                });
            }
            var usersRequest = new RpcRequestConstructor<Users[]>("GetUsers", users.ToArray());
            // A null request text is logged as an empty string.
            PluginContext.Log.Info(usersRequest.ResultRequest ?? "");

        }
        catch (JsonRpcException ex)
        {
            // An RPC error is logged and passed on unchanged.
            PluginContext.Log.Error($"Error in GetUsers method {ex}");
            throw ex;
        }
        catch (Exception ex)
        {
            // Any other failure is logged and rethrown as a JsonRpcException with code -27000.
            PluginContext.Log.Error($"Error in GetUsers method {ex}");
            throw new JsonRpcException(-27000, $"Error in GetPayments method {ex}", null);
        }
    }
}
