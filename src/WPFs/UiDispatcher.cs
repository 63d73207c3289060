using System;
using System.Threading;

namespace LormeDor.Plugins.Front.JoinLeader.WPFs
{
    /// <summary>
    /// Runs the plug-in's windows on a thread of their own.
    /// </summary>
    public static class UiDispatcher
    {
        /// <summary>
        /// Runs the callback on an STA thread, as WPF windows need, and returns when it has
        /// finished, so the caller can read the dialog's result right after.
        /// </summary>
        public static void DispatcherCallback(Action callback)
        {
            var thread = new Thread(() => callback());
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
        }
    }
}
