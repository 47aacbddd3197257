/*
 * Runs the updater window as the app's main form on an STA thread.
 */
using System;
using System.Windows.Forms;

namespace GardaTra;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();

        Application.Run(
            new UpdaterForm());
    }
}
