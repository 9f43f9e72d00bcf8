/*
 * Drives the store dialogs against the StoreServer that the other part of this class starts afresh
 * for each test. WhileModal starts a 200 ms WinForms timer and then runs a step that opens a modal
 * window. Because the modal loop pumps this thread's messages, each tick hands every open form to
 * a callback that fills, clicks or closes it. Find looks up a control by name at any depth and
 * fails unless exactly one matches.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Gallefen.Apps.Management;
using Gallefen.Apps.Management.Views;
using Xunit;
using AppContext = Gallefen.Apps.Management.AppContext;

namespace Gallefen.Tests
{
    /// <summary>
    /// The dialogs, run under Xvfb against the stand-in. A WinForms timer on the test thread answers
    /// the modal windows, since their loops run on this thread.
    /// </summary>
    public partial class StoreTests
    {
        private static T Find<T>(Control parent, string name) where T : Control
        {
            return (T)parent.Controls.Find(name, true).Single();
        }

        private static void WhileModal(Action<Form> onForm, Action run)
        {
            using (Timer timer = new Timer { Interval = 200 })
            {
                // The open forms are copied to an array first, because closing one inside the loop
                // would change OpenForms while it is being enumerated.
                timer.Tick += (sender, e) => { foreach (Form form in Application.OpenForms.Cast<Form>().ToArray()) onForm(form); };
                timer.Start();
                run();
            }
        }

        [Fact]
        public void AuthorizeView_Views1And2KeepOneTab()
        {
            // Views 1 and 2 each keep a single tab, the user tab and the key tab respectively.
            Assert.Equal("tabUSER", Find<TabControl>(new AuthorizeView("T", 1), "tabControl1").TabPages.Cast<TabPage>().Single().Name);
            Assert.Equal("tabKEY", Find<TabControl>(new AuthorizeView("T", 2), "tabControl1").TabPages.Cast<TabPage>().Single().Name);
        }

        [Fact]
        public void AuthorizeView_LogsInAndClosesWithOk()
        {
            AuthorizeView view = new AuthorizeView("T", 0);
            // Shown fires after the modal loop starts, so the click happens inside ShowDialog and
            // decides the result it returns.
            view.Shown += (sender, e) =>
            {
                // The surrounding spaces show that the name is trimmed before login, since the
                // check below expects plain demo.
                Find<TextBox>(view, "txtUsername").Text = " demo ";
                Find<TextBox>(view, "txtPassword").Text = "demo123";
                Find<Button>(view, "btnOK").PerformClick();
            };
            Assert.Equal(DialogResult.OK, view.ShowDialog());
            Assert.True(UserContext.IsLogged);
            Assert.Equal("demo", UserContext.Username);
            UserContext.Logout();
        }

        [Fact]
        public void AuthorizeView_EmptyUserNameIsAnsweredAndStaysOpen()
        {
            // Cleared first, so the null check at the end proves the failed attempt stored no
            // name.
            UserContext.Username = null;
            AuthorizeView view = new AuthorizeView("T", 0);
            bool answered = false, openAfter = false;
            view.Shown += (sender, e) =>
            {
                Find<TextBox>(view, "txtPassword").Text = "demo123";
                // The message about the empty name is any form other than the view. Closing it
                // lets the click return, so the view's state can then be read.
                WhileModal(form => { if (form != view) { answered = true; form.Close(); } }, () => Find<Button>(view, "btnOK").PerformClick());
                openAfter = view.Visible && view.DialogResult == DialogResult.None;
                view.Close();
            };
            view.ShowDialog();
            Assert.True(answered);
            Assert.True(openAfter);
            Assert.Null(UserContext.Username);
        }

        [Fact]
        public void UIUpdate_CancelledDownloadsAndReplacesNothing()
        {
            string name = "ui-update-" + Guid.NewGuid().ToString("N") + ".txt";
            // The server offers this release only when 99.0 is greater than the version the client
            // sends; the prompt check below confirms it did.
            File.WriteAllText(Path.Combine(release, "release.txt"), "99.0\nfalse\nnotes");
            File.WriteAllText(Path.Combine(release, name), "new");
            bool prompted = false;
            // Cancelling at the prompt must leave the new file neither in the program folder nor
            // in the download folder.
            WhileModal(form => { if (form.Name == "UpdateView") { prompted = true; Find<Button>(form, "btnCancel").PerformClick(); } }, UpdateContext.UIUpdate);
            Assert.True(prompted);
            Assert.False(File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name)));
            Assert.False(File.Exists(AppContext.DataDirectory + "Release\\download\\" + name));
        }

        [Fact]
        public void UIProcesses_RefuseTheLicenceAndLogIn()
        {
            LicenseContext.License = "ABCD-1234";
            Assert.False(LicenseContext.RegisterWithUI(false));
            UserContext.Username = "demo";
            UserContext.Password = "demo123";
            Assert.True(UserContext.UILogin());
            Assert.True(UserContext.IsLogged);
            UserContext.Logout();

            // The progress window closed while the store has not answered yet.
            System.Net.Sockets.TcpListener silent = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            // The listener accepts connections but never answers, so the login waits until the
            // progress window is closed.
            silent.Start();
            AppContext.StoreUrl = "http://" + silent.LocalEndpoint + "/";
            UserContext.Username = "demo";
            UserContext.Password = "demo123";
            // Closing the progress window makes UILogin return false instead of waiting on the
            // store.
            WhileModal(form => { if (form.Name == "frmProcessing") form.Close(); }, () => Assert.False(UserContext.UILogin()));
            silent.Stop();
        }

        [Fact]
        public void IsStartedApplication_SeesASecondCopy()
        {
            Assert.False(AppContext.IsStartedApplication(Process.GetCurrentProcess().ProcessName));
            ProcessStartInfo start = new ProcessStartInfo("mono", "Example.exe " + AppContext.StoreUrl) { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory };
            using (Process first = Process.Start(start))
            {
                try
                {
                    // The pause gives the first copy time to start before the second one checks
                    // for it.
                    System.Threading.Thread.Sleep(2000);
                    using (Process second = Process.Start(start))
                    {
                        Assert.True(second.WaitForExit(20000));
                        Assert.Equal("Example is already running.", second.StandardOutput.ReadToEnd().Trim());
                    }
                }
                finally
                {
                    if (!first.HasExited) first.Kill();
                }
            }
        }

        [Fact]
        public void OpenUrl_HandsTheAddressToTheSystem()
        {
            // Mono 6.8 here opens no web address at all, so a script stands for the page.
            string script = Path.Combine(dir, "open.sh");
            File.WriteAllText(script, "#!/bin/sh\ntouch \"$0.opened\"\n");
            Process.Start("chmod", "+x " + script).WaitForExit();
            AppContext.OpenUrl(script);
            // Polls up to 50 times at 100 ms, about five seconds, because the script runs in its
            // own process.
            for (int i = 0; i < 50 && !File.Exists(script + ".opened"); i++) System.Threading.Thread.Sleep(100);
            Assert.True(File.Exists(script + ".opened"));
        }
    }
}
