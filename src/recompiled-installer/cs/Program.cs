/*
 * Entry point: lets Uninstaller.Handle act on the arguments, otherwise runs Uninstaller on the
 * folder FindInstalled reports.
 */
using System;

namespace Juiced2Setup
{
    internal static class Program
    {
        [STAThread]
        internal static void Main(string[] args)
        {
            if (Uninstaller.Handle(args)) return;
            Uninstaller.Run(null, Uninstaller.FindInstalled());
        }
    }
}
