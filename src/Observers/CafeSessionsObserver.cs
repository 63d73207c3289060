/*
 * Listens for the front API's cafe-session opening and closing notifications and reports each
 * change as a GetTerminalStatus request over the shared WebSocket client. Each request carries the
 * open flag and whether this host is the main terminal. Opening also refreshes the plugin's
 * cooking place types after the status is sent. Both subscriptions sit in one composite container,
 * so a single Dispose detaches them together.
 */
using LormeDor.Plugins.Front.JoinLeader.ProcessingRequests.DTOs;
using Resto.Front.Api;
using Resto.Front.Api.UI;
using System;
using System.Reactive.Disposables;

namespace LormeDor.Plugins.Front.JoinLeader.Observers
{
    internal class CafeSessionsObserver : IDisposable
    {
        private readonly CompositeDisposable _subscriptions;

        public CafeSessionsObserver()
        {
            _subscriptions = new CompositeDisposable();

            // Handlers attach in the constructor, so notifications arrive as soon as the object
            // exists.
            _subscriptions.Add(PluginContext.Notifications.CafeSessionClosing.Subscribe(CafeSessionClosing));
            _subscriptions.Add(PluginContext.Notifications.CafeSessionOpening.Subscribe(CafeSessionOpening));

            PluginContext.Log.Info("CafeSessionsObserver started");
        }

        private void CafeSessionOpening((IReceiptPrinter ReceiptPrinter, IViewManager ViewManager) obj)
        {
            SendCafeSessionStatus(true);
            JoinLeaderPlugin.UpdateCookingPlaceTypes();
        }

        private void CafeSessionClosing((IReceiptPrinter ReceiptPrinter, IViewManager ViewManager) obj)
        {
            SendCafeSessionStatus(false);
        }

        private void SendCafeSessionStatus(bool isOpen)
        {
            // IsMain is read from host terminal settings at each send rather than cached.
            var terminalStatus = new TerminalStatus()
            {
                IsCafeSessionOpen = isOpen,
                IsMain = PluginContext.Operations.GetHostTerminalSettings().IsMainTerminal
            };

            var terminalStatusRequest = new RpcRequestConstructor<TerminalStatus>("GetTerminalStatus", terminalStatus);

            WebSocketClient.GetInstance().SendAndLog("GetTerminalStatus", terminalStatusRequest.ResultRequest);
        }

        public void Dispose()
        {
            PluginContext.Log.Info("CafeSessionsObserver Disposed");
            _subscriptions.Dispose();
        }
    }
}
