/*
 * Starts the WinUI process. It initializes WinRT COM wrappers, then starts the XAML application,
 * and in the start callback installs a dispatcher-queue synchronization context on the UI thread
 * before constructing App. It also declares a P/Invoke into Microsoft.WindowsAppRuntime.dll.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.UI.Xaml;
using WinRT;
using XamlApp = Microsoft.UI.Xaml.Application;

namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS
{
    internal static class NativeMethods
    {
        [DllImport("Microsoft.WindowsAppRuntime.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        internal static extern int WindowsAppRuntime_EnsureIsLoaded();
    }
}

namespace BelraRel.WinUI
{
    public static class Program
    {
        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2509")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.STAThreadAttribute]
        static void Main(string[] args)
        {
            // This runs before any WinRT object is created, so the interop wrappers exist when
            // Application.Start and App need them.
            WinRT.ComWrappersSupport.InitializeComWrappers();
            global::Microsoft.UI.Xaml.Application.Start((p) => {
                // With this context installed, await continuations inside App and MAUI startup
                // resume on the UI thread's dispatcher queue.
                var context = new global::Microsoft.UI.Dispatching.DispatcherQueueSynchronizationContext(global::Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread());
                global::System.Threading.SynchronizationContext.SetSynchronizationContext(context);
                new global::BelraRel.WinUI.App();
            });
        }

    }
}
