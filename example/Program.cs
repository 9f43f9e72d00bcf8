/*
 * Runs the steps an embedding app takes. It sets the app code and an optional store address, then
 * stops if another copy is running. Next it offers an update and tries a login, opening the
 * authorization dialog when the login fails. Finally it prints the login, balance and licence
 * state.
 */
using System;
using System.Windows.Forms;
using Gallefen.Apps.Management;
using Gallefen.Apps.Management.Views;
using AppContext = Gallefen.Apps.Management.AppContext;

namespace Example
{
    /// <summary>
    /// Does what an app embedding the library does: update, sign in, then report.
    /// Usage: Example.exe [store url]
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            AppContext.AppCode = "Example";
            if (args.Length > 0) AppContext.StoreUrl = args[0];
            // This check comes before any store call, so a second copy prints one line and exits;
            // a test reads that line.
            if (AppContext.IsStartedApplication("Example"))
            {
                Console.WriteLine("Example is already running.");
                return;
            }
            UpdateContext.UIUpdate();
            if (!UserContext.UILogin(true))
            {
                new AuthorizeView("Example", 0).ShowDialog();
            }
            Console.WriteLine("IsLogged: " + UserContext.IsLogged);
            Console.WriteLine("Balance: " + UserContext.Balance);
            Console.WriteLine("IsAuthorized: " + LicenseContext.IsAuthorized);
        }
    }
}
