/*
 * Gets front API credentials by authenticating with the fixed Pin constant through
 * PluginContext.Operations. On failure it logs the exception and rethrows it, so callers still
 * receive the original error and its stack trace.
 */
using System;
using LormeDor.Plugins.Front.JoinLeader.Logger;
using Resto.Front.Api;
using Resto.Front.Api.Data.Security;

namespace LormeDor.Plugins.Front.JoinLeader.Helpers
{
    public static class CredentialsHelper
    {
        private static readonly PluginLogger _logger = new PluginLogger(nameof(CredentialsHelper));
        private const string Pin = "YOUR_PIN_CODE";

        public static ICredentials GetCredentials()
        {
            try
            {
                return PluginContext.Operations.AuthenticateByPin(Pin);
            }
            catch (Exception e)
            {
                _logger.Error("Failed to get iikoFront credentials: authentication by pin code failed", e);
                throw;
            }
        }

    }
}
