/*
 * Hosts a WPF Application on its own STA thread so plugin windows can be shown from any thread.
 * The static constructor starts that thread and waits until the application has started.
 * DispatcherCallback then runs work on it synchronously.
 */
using System;
using System.Threading;
using System.Windows;
using JetBrains.Annotations;

namespace LormeDor.Plugin.Front.UDS
{
    [PublicAPI]
    public class UiDispatcher
    {
        static UiDispatcher()
        {
            Initialize();
        }

        /// <summary>
        /// Runs the callback on the application's dispatcher and blocks until it finishes. With no
        /// Application present, the callback is not run.
        /// </summary>
        public static void DispatcherCallback(Action Callback)
        {
            if (Application.Current?.Dispatcher != null)
            {
                Application.Current.Dispatcher.Invoke(Callback);
            }
        }
        /// <summary>
        /// Same as the overload above but returns the callback's value, or default(T) (null or 0)
        /// when there is no Application.
        /// </summary>
        public static T DispatcherCallback<T>(Func<T> Callback)
        {
            return Application.Current?.Dispatcher != null
                ? Application.Current.Dispatcher.Invoke(Callback)
                : default(T);
        }

        private static void Initialize()
        {
            using (var uiThreadStartedSignal = new ManualResetEvent(false))
            {
                var uiThread = new Thread(() =>
                {
                    // Creation of Application NECESSARY
                    var app = new Application
                    {
                        ShutdownMode = ShutdownMode.OnExplicitShutdown
                    };

                    // The handler detaches itself after signalling, so it reacts only to this
                    // first startup.
                    StartupEventHandler startupHandler = null;
                    startupHandler = (s, e) =>
                    {
                        uiThreadStartedSignal.Set();

                        app.Startup -= startupHandler;
                    };
                    app.Startup += startupHandler;

                    // Run blocks this thread in the dispatcher loop. Explicit shutdown mode keeps
                    // the loop running after dialogs close.
                    app.Run();
                });

                uiThread.SetApartmentState(ApartmentState.STA);
                uiThread.Start();

                // Holds type initialization until Startup fires, so Application.Current is set
                // before any DispatcherCallback runs.
                uiThreadStartedSignal.WaitOne();
            }
        }
    }
}
