/*
 * Runs the store client's jobs against a StoreServer started in-process: licence, login and
 * checkout, app messages and updates. xUnit builds a new instance for each test. The constructor
 * makes a temp folder holding a users file and a release folder, points AppContext at a free
 * loopback port and starts the server there. Dispose stops the server and deletes the folder, and
 * the dialog tests in the other part of this class share this setup.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Gallefen.Apps.Management;
using Gallefen.Stubs;
using Xunit;
using AppContext = Gallefen.Apps.Management.AppContext;

namespace Gallefen.Tests
{
    /// <summary>
    /// The store jobs against the stand-in, started in-process on 127.0.0.1 for each test.
    /// </summary>
    public partial class StoreTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        private readonly string release;
        private readonly StoreServer server;

        public StoreTests()
        {
            release = Path.Combine(dir, "release");
            Directory.CreateDirectory(release);
            File.WriteAllText(Path.Combine(dir, "users.txt"), "demo demo123\n");
            AppContext.AppCode = "TestApp";
            AppContext.StoreUrl = "http://127.0.0.1:" + EchoServer.FreePort() + "/";
            server = new StoreServer(AppContext.StoreUrl, Path.Combine(dir, "users.txt"), release);
            server.Start();
        }

        public void Dispose()
        {
            server.Dispose();
            Directory.Delete(dir, true);
        }

        [Fact]
        public void License_NeedsACodeAndIsRefused()
        {
            LicenseContext.License = "";
            // An empty licence code is rejected with ArgumentNullException.
            Assert.Throws<ArgumentNullException>(() => LicenseContext.Register());
            LicenseContext.License = "ABCD-1234";
            // The server answers every licence request with error -2, which the client reports as
            // this licence-not-found message.
            Assert.Equal("许可不存在", Assert.Throws<Exception>(() => LicenseContext.Register()).Message);
            Assert.False(LicenseContext.IsAuthorized);
        }

        [Fact]
        public void Account_LogsInCachesAndLogsOut()
        {
            int changed = 0;
            EventHandler onChanged = (sender, e) => changed++;
            UserContext.Changed += onChanged;
            string userFile = AppContext.DataDirectory + "user.txt";
            try
            {
                UserContext.Username = "demo";
                UserContext.Password = "wrong";
                // A wrong password makes the server answer -2, which the client reports as the
                // wrong-account-or-password message.
                Assert.Equal("帐号密码错误", Assert.Throws<Exception>(() => UserContext.Login()).Message);
                UserContext.Password = "demo123";
                UserContext.IsAutoCache = true;
                UserContext.Login();
                Assert.True(UserContext.IsLogged);
                // Balances start at 0 on the server, so a successful login reports 0, and Changed
                // fires once for it.
                Assert.Equal(0m, UserContext.Balance);
                Assert.Equal(1, changed);
                // With auto cache on, login writes user.txt to the data folder, but the password
                // does not appear there as plain text.
                Assert.DoesNotContain("demo123", File.ReadAllText(userFile));
                UserContext.Logout();
                Assert.False(UserContext.IsLogged);
                Assert.Null(UserContext.Username);
                Assert.False(File.Exists(userFile));
            }
            finally
            {
                // UserContext is static, so the handler and the cache flag are reset here to keep
                // them out of later tests.
                UserContext.Changed -= onChanged;
                UserContext.IsAutoCache = false;
            }
        }

        [Fact]
        public void Checkout_IsUnpaidUntilTheTestSetsABalance()
        {
            UserContext.Username = "demo";
            UserContext.Password = "demo123";
            // With the starting balance of 0, a payment of 30 exceeds it, so the server answers
            // -3, reported as the insufficient-balance message.
            Assert.Equal("余额不足", Assert.Throws<Exception>(() => UserContext.Checkout("item", 30m, "desc")).Message);
            server.SetBalance("demo", 100m);
            // After the balance is set to 100, paying 30 leaves 70, which the server returns as
            // the new balance.
            Assert.Equal(70m, UserContext.Checkout("item", 30m, "desc"));
        }

        [Fact]
        public void AppMsg_AnswersFromTheMessageOrEmpty()
        {
            Assert.Equal("feedback: hello", AppMsg.Send("feedback", "hello"));
            // The message carries the machine ID as MID, and the server has kept exactly one
            // message.
            Assert.Equal(AppContext.MachineID, (string)server.Messages.Single()["MID"]);
            AppContext.StoreUrl = "http://127.0.0.1:" + EchoServer.FreePort() + "/";
            // Nothing listens on the new port, so the send fails and AppMsg.Send returns an empty
            // string.
            Assert.Equal("", AppMsg.Send("feedback", "hello", 0, 0));
        }

        [Fact]
        public void Update_DetectsListsDownloadsAndReplaces()
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string name = "update-" + Guid.NewGuid().ToString("N");
            File.WriteAllText(Path.Combine(release, "release.txt"), "99.0\nfalse\nline 1\nline 2");
            // The .same file matches the copy already in the program folder, so only the .new file
            // is listed for download.
            File.WriteAllText(Path.Combine(release, name + ".same"), "same");
            File.WriteAllText(Path.Combine(baseDir, name + ".same"), "same");
            File.WriteAllText(Path.Combine(release, name + ".new"), "new content");
            // The running program's own file, which this update does not list, stays where it is.
            string running = Path.Combine(baseDir, Path.GetFileName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName));
            bool made = !File.Exists(running);
            if (made) File.WriteAllText(running, "app");
            try
            {
                Assert.True(UpdateContext.Detect());
                Assert.Equal("99.0", UpdateContext.Information.Version);
                Assert.Equal("line 1\nline 2", UpdateContext.Information.Description);
                UpdateContext.GetFiles();
                Assert.Equal(new[] { name + ".new" }, UpdateContext.Files.Select(f => f.FilePath));
                UpdateContext.Download(UpdateContext.Files[0]);
                UpdateContext.Update();
                Assert.Equal("new content", File.ReadAllText(Path.Combine(baseDir, name + ".new")));
                Assert.True(File.Exists(running));

                // A store answer whose file path leaves the folder.
                typeof(UpdateContext).GetField("updateResponse", BindingFlags.NonPublic | BindingFlags.Static)
                    .SetValue(null, new UpdateResponse("{\"Update\":{\"Files\":[{\"Path\":\"..\\\\x\"}]}}"));
                // A listed path containing .. would leave the program folder, so GetFiles throws.
                // The server lists only files under the release folder, which is why the answer is
                // put straight into the private static field.
                Assert.Throws<InvalidOperationException>(() => UpdateContext.GetFiles());
            }
            finally
            {
                // Deletes every file carrying this test's unique prefix from the program folder,
                // whatever the update left there.
                foreach (string file in Directory.GetFiles(baseDir, name + "*")) File.Delete(file);
                if (made) File.Delete(running);
            }
        }
    }
}
