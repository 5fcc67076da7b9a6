using System;
using System.Windows;

namespace FlexNetWatcher
{
    static class GTDispatcherHelper
    {
        /// <summary>
        /// Runs the action at once where there is no application dispatcher or it belongs to this
        /// thread. Otherwise it is queued on the UI thread.
        /// </summary>
        public static void CheckBeginInvokeOnUI(Action action)
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.CheckAccess())
                action();
            else
                dispatcher.BeginInvoke(action);
        }
    }
}
