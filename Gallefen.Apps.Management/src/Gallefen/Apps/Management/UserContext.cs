/*
 * Holds account state (username, password, balance and a logged-in flag) and talks to the server
 * to log in, refresh the balance and check out, raising Changed after each balance update.
 * Credentials can be cached in user.txt in the data directory as DES-encrypted Base64 of the
 * username and password joined by "----", and they are read back when the class is first used.
 * UILogin runs Login on a worker thread behind a modal progress form, the same way LicenseContext
 * does.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace Gallefen.Apps.Management
{
    public static class UserContext
    {
        static UserContext()
        {
            // Relies on AppContext's static constructor having set DataDirectory, which touching
            // it here ensures.
            _UserFile = AppContext.DataDirectory + "user.txt";
            _CacheKey = "KEY_HERE";
            _ReadCacheUser();
        }

        private static string _UserFile;
        private static string _CacheKey;

        #region user

        public static string Username { get; set; }
        public static string Password { get; set; }
        public static bool IsAutoCache { get; set; }
        public static decimal Balance { get; private set; }
        public static bool IsLogged { get; private set; }

        public static event EventHandler Changed;

        static void _Changed()
        {
            // Sender is null because the class is static; handlers run on whichever thread updated
            // the balance, including the UI worker thread.
            if (Changed != null) Changed(null, EventArgs.Empty);
        }

        public static void Login()
        {
            // Refresh throws on bad credentials, so the cache write and IsLogged happen only after
            // a successful check.
            Refresh();
            if (IsAutoCache) _WriteCacheUser();
            IsLogged = true;
        }

        public static void Logout()
        {
            IsLogged = false;
            Username = null;
            Password = null;
            Balance = 0;
            // The cache file is removed whether or not IsAutoCache is set.
            _ClearCacheUser();
        }

        public static void Refresh()
        {
            LoginRequest req = new LoginRequest();
            req.App = AppContext.AppCode;
            req.MID = AppContext.MachineID;
            req.Username = Username;
            req.Password = Password;
            string reqData = req.Serialize();
            string ret = AppContext.SendRequest(200, reqData, 2, 3000);
            LoginResponse rsp = new LoginResponse(ret);
            // A non-negative value is the balance; a negative one is a status code, with -2
            // meaning wrong credentials and any other shown as its integer, so -5.0 gives "(-5)".
            if (rsp.Balance >= 0)
            {
                Balance = rsp.Balance;
                _Changed();
                return;
            }
            if (rsp.Balance == -2) throw new Exception("帐号密码错误");
            throw new Exception("操作失败(" + (int)rsp.Balance + ")");
        }

        /// <summary>
        /// Returns the new balance after the charge; -3 reports an insufficient balance, and other
        /// negative codes are handled as in Refresh.
        /// </summary>
        public static decimal Checkout(string name, decimal money, string desc, int retryCount = 2, int retryInterval = 3000)
        {
            CheckoutRequest req = new CheckoutRequest();
            req.App = AppContext.AppCode;
            req.MID = AppContext.MachineID;
            req.Username = Username;
            req.Password = Password;
            req.Amount = money;
            req.Name = name;
            req.Desc = desc;
            string reqData = req.Serialize();
            string ret = AppContext.SendRequest(201, reqData, retryCount, retryInterval);
            CheckoutResponse rsp = new CheckoutResponse(ret);
            if (rsp.Balance >= 0)
            {
                Balance = rsp.Balance;
                _Changed();
                return rsp.Balance;
            }
            if (rsp.Balance == -2) throw new Exception("帐号密码错误");
            if (rsp.Balance == -3) throw new Exception("余额不足");
            throw new Exception("操作失败(" + (int)rsp.Balance + ")");
        }

        static void _ReadCacheUser()
        {
            try
            {
                using (StreamReader sr = new StreamReader(_UserFile))
                {
                    // A missing file or a failed decryption throws and is caught, leaving the
                    // properties as they were. Empty parts are dropped, so "user----" sets only
                    // Username and then fails on the missing index, and a password containing
                    // "----" keeps only its first part.
                    string[] sLst = AppContext.DesDecryptFromBase64(_CacheKey, sr.ReadToEnd()).Split(new string[] { "----" }, StringSplitOptions.RemoveEmptyEntries);
                    Username = sLst[0]; Password = sLst[1];
                }
            }
            catch { }
        }
        static void _WriteCacheUser()
        {
            try
            {
                // The data folder may not exist yet on first save.
                if (!Directory.Exists(Path.GetDirectoryName(_UserFile))) Directory.CreateDirectory(Path.GetDirectoryName(_UserFile));
                using (StreamWriter sw = new StreamWriter(_UserFile))
                {
                    // If encryption fails, the null text writes nothing and leaves an empty file.
                    sw.Write(AppContext.DesEncryptToBase64(_CacheKey, Username + "----" + Password));
                }
            }
            catch { }
        }
        static void _ClearCacheUser()
        {
            try
            {
                if (File.Exists(_UserFile)) File.Delete(_UserFile);
            }
            catch { }
        }

        #endregion

        #region UI

        public static bool UILogin(bool isShowError = false)
        {
            return _UIProcess(1, "", isShowError);
        }

        static bool _UIProcess(int nType, string name, bool isShowError)
        {
            // Both credentials are needed; otherwise it returns false without showing the form.
            if (string.IsNullOrEmpty(Username) || string.IsNullOrEmpty(Password)) return false;
            Thread thrd = new Thread(_Process);
            frmProcessing frm = new frmProcessing();
            object[] objPms = new object[] { frm, nType, isShowError, null };
            frm.SetMessage(name);
            thrd.Start(objPms);
            frm.ShowDialog();
            thrd.Abort();
            // Falls back to false if slot 3 was never written.
            return (bool)(objPms[3] ?? false);
        }
        static void _Process(object state)
        {
            object[] objPms = (object[])state;
            frmProcessing frm = (frmProcessing)objPms[0];
            bool isShowError = (bool)objPms[2];
            bool rValue = false;
            try
            {
                while (!frm.IsReady()) Thread.Sleep(0); // wait for load finished
                // Login runs on this worker thread, so Changed handlers fire here and not on the
                // UI thread.
                Login();
                rValue = true;
            }
            catch (ThreadAbortException) { }
            catch (Exception e)
            {
                if (isShowError) MessageBox.Show(e.Message, "七侠客帐号", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                objPms[3] = rValue;
                // Marshals Close to the form's thread, which ends ShowDialog in _UIProcess.
                frm.BeginInvoke(new Action(() => { frm.Close(); }));
            }
        }

        #endregion
    }
}
