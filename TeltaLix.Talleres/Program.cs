/*
 * Lets Velopack handle its hook arguments first, returns UpdateCheck.Run's exit code when the
 * update-check flag is present, and otherwise starts the WinUI application with a
 * dispatcher-backed synchronization context.
 */
using System;
using System.Linq;
using System.Threading;
using TeltaLix.Talleres.Core;
using TeltaLix.Talleres.Views;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using WinRT;

namespace TeltaLix.Talleres;

public static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        // Velopack handles its own install/update hook arguments before anything else starts.
        Velopack.VelopackApp.Build().Run();
        if (args.Contains(UpdateCheck.Flag)) return UpdateCheck.Run(args);

        WinRT.ComWrappersSupport.InitializeComWrappers();
        Application.Start(_ =>
        {
            // Set before App is created, so awaits on this UI thread resume on its dispatcher
            // queue.
            SynchronizationContext.SetSynchronizationContext(new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));
            new App();
        });
        return 0;
    }
}
