/*
 * Keeps license state for the app: the license code, cached in the registry under a key named
 * after AppCode, plus the role, expiry and check time the server returns. Register, Unregister and
 * Verification each send the license with the machine ID and a mode letter, turn a nonzero error
 * code into an exception, and only then update the state. IsAuthorized combines the success flag
 * with two expiry checks, one on the local clock and one on the server check time plus locally
 * elapsed ticks. The UI methods run one of these calls on a worker thread while a modal progress
 * form blocks the caller.
 */
using System;
using System.Windows.Forms;
using System.Threading;

using Gallefen.Helper;

namespace Gallefen.Apps.Management
{
    public static class LicenseContext
    {
        static LicenseContext()
        {
            // AppCode must be set before the first use of this class; otherwise the key is built
            // from a null code and ends at the trailing backslash.
            _RegKey = @"HKEY_CURRENT_USER\Software\sytabex\" + AppContext.AppCode;
            _ReadCacheLicense();
        }

        private static string _RegKey;
        /// <summary>
        /// Starts false, so a cached license alone does not authorize; only a successful Register
        /// or Verification sets it, and Unregister clears it.
        /// </summary>
        private static bool _Authorized;

        #region Appication Support

        /// <summary>
        /// 许可
        /// </summary>
        public static string License { get; set; }

        /// <summary>
        /// 授权角色
        /// </summary>
        public static string Role { get; private set; }

        /// <summary>
        /// 授权过期时间
        /// </summary>
        public static DateTime? ExpireTime { get; private set; }

        /// <summary>
        /// 授权校验时间(本地)
        /// </summary>
        public static DateTime CheckTime { get; private set; }

        /// <summary>
        /// 校验计数(本地)
        /// </summary>
        public static int CheckTick { get; private set; }

        /// <summary>
        /// 距离授权校验的时长(毫秒)
        /// </summary>
        public static long TickCount
        {
            get
            {
                // Environment.TickCount is a signed int that wraps, so the difference can come out
                // negative after a wrap.
                long nPrev = CheckTick;
                long nNow = Environment.TickCount;
                long nRound = nNow - nPrev;
                // Traced: CheckTick 2,147,483,000 and a wrapped now of -2,147,483,000 give
                // -4,294,966,000, plus uint.MaxValue gives 1,295 ms.
                if (nRound < 0) nRound = uint.MaxValue + nRound;
                return nRound;
            }
        }

        /// <summary>
        /// 软件是否已授权
        /// </summary>
        public static bool IsAuthorized
        {
            get
            {
                if (!_Authorized) return false;
                // Expired by the local clock.
                if (ExpireTime != null && DateTime.Now > ExpireTime.Value) return false;
                // Also expired when server check time plus ticks elapsed since that check passes
                // the expiry, so setting the local clock back does not extend the license.
                if (ExpireTime != null && CheckTime.AddMilliseconds(TickCount) > ExpireTime.Value) return false;
                return true;
            }
        }

        public static void Register()
        {
            if (string.IsNullOrEmpty(License)) throw new ArgumentNullException("License");
            LicenseRequest req = new LicenseRequest();
            req.MID = AppContext.MachineID;
            req.App = AppContext.AppCode;
            req.Code = License;
            req.Mode = "R";
            string reqData = req.Serialize();
            string ret = AppContext.SendRequest(101, reqData, 2, 3000);
            LicenseResponse rsp = new LicenseResponse(ret);
            // The registry cache is written only on success, before _CheckError can throw.
            if (rsp.Error == 0) _WriteCacheLicense();
            _CheckError(rsp.Error);
            // Reached only after _CheckError passes, so a failed call leaves the previous state
            // untouched.
            _Authorized = true;
            Role = rsp.GetLicenseData().Role;
            ExpireTime = rsp.GetLicenseData().Expire;
            CheckTime = rsp.GetLicenseData().CheckTime;
            // Pairs the local tick with the server CheckTime so TickCount can later measure
            // elapsed time without the wall clock.
            CheckTick = Environment.TickCount;
        }

        public static void Unregister()
        {
            if (string.IsNullOrEmpty(License)) throw new ArgumentNullException("License");
            LicenseRequest req = new LicenseRequest();
            req.MID = AppContext.MachineID;
            req.App = AppContext.AppCode;
            req.Code = License;
            req.Mode = "U";
            string reqData = req.Serialize();
            string ret = AppContext.SendRequest(101, reqData, 2, 3000);
            LicenseResponse rsp = new LicenseResponse(ret);
            // The cache is cleared only on success; on an error code the state and cache stay as
            // they were.
            if (rsp.Error == 0) _ClearCacheLicense();
            _CheckError(rsp.Error);
            _Authorized = false;
            Role = null;
            ExpireTime = null;
        }

        public static void Verification()
        {
            if (string.IsNullOrEmpty(License)) throw new ArgumentNullException("License");
            LicenseRequest req = new LicenseRequest();
            req.MID = AppContext.MachineID;
            req.App = AppContext.AppCode;
            req.Code = License;
            req.Mode = "C";
            string reqData = req.Serialize();
            string ret = AppContext.SendRequest(101, reqData, 2, 3000);
            LicenseResponse rsp = new LicenseResponse(ret);
            // Any error clears the cache, so a rejected license is not reloaded at next start,
            // though the in-memory License keeps its value.
            if (rsp.Error != 0) _ClearCacheLicense();
            _CheckError(rsp.Error);
            _Authorized = true;
            Role = rsp.GetLicenseData().Role;
            ExpireTime = rsp.GetLicenseData().Expire;
            CheckTime = rsp.GetLicenseData().CheckTime;
            CheckTick = Environment.TickCount;
        }

        /// <summary>
        /// Zero passes; each known negative code has its own message, and any other nonzero code
        /// gives a generic message with the number.
        /// </summary>
        static void _CheckError(int nError)
        {
            if (nError != 0)
            {
                switch (nError)
                {
                    case -1: throw new Exception("内部错误");
                    case -2: throw new Exception("许可不存在");
                    case -3: throw new Exception("许可已过期");
                    case -4: throw new Exception("许可已禁用");
                    case -5: throw new Exception("许可已使用");
                    default: throw new Exception("授权失败(" + nError + ")");
                }
            }
        }

        /// <summary>
        /// A missing or non-string value leaves License null, and a registry failure leaves it
        /// unchanged.
        /// </summary>
        static void _ReadCacheLicense()
        {
            try
            {
                License = RegistryHelper.GetValue(_RegKey, "License") as string;
            }
            catch { }
        }

        static void _WriteCacheLicense()
        {
            try
            {
                RegistryHelper.SetValue(_RegKey, "License", License);
            }
            catch{ }
        }

        static void _ClearCacheLicense()
        {
            try
            {
                // Stores an empty string rather than deleting; on reload the UI methods treat it
                // like a missing license through IsNullOrEmpty.
                RegistryHelper.SetValue(_RegKey, "License", "");
            }
            catch { }
        }

        #endregion

        #region UI

        public static bool RegisterWithUI(bool isShowError = false)
        {
            // Type 0 registers, 1 unregisters and 2 verifies; the empty name becomes the form's
            // message.
            return _UIProcess(0, "", isShowError);
        }

        public static bool UIUnregister(bool isShowError = false)
        {
            return _UIProcess(1, "", isShowError);
        }

        public static bool UIVerification(bool isShowError = false)
        {
            return _UIProcess(2, "", isShowError);
        }

        static bool _UIProcess(int nType, string name, bool isShowError)
        {
            // Without a license it returns false at once and shows no form.
            if (string.IsNullOrEmpty(License)) return false;
            Thread thrd = new Thread(_Process);
            frmProcessing frm = new frmProcessing();
            object[] objPms = new object[] { frm, nType, isShowError, null };
            frm.SetMessage(name);
            // The worker shares objPms with this method; slot 3 receives its result in the
            // worker's finally block before the form is closed.
            thrd.Start(objPms);
            // Blocks until the worker closes the form; the Abort that follows stops the worker if
            // it is still running.
            frm.ShowDialog();
            thrd.Abort();
            return (bool)objPms[3];
        }

        static void _Process(object state)
        {
            object[] objPms = (object[])state;
            frmProcessing frm = (frmProcessing)objPms[0];
            int nType = (int)objPms[1];
            bool isShowError = (bool)objPms[2];
            bool rValue = false;
            try
            {
                while (!frm.IsReady()) Thread.Sleep(0); // wait for load finished
                // Any type other than 0 or 1 runs Verification.
                if (nType == 0) Register();
                else if (nType == 1) Unregister();
                else Verification();
                rValue = true;
            }
            catch (ThreadAbortException) { }
            catch (Exception e)
            {
                // The error box is shown from the worker thread and only when requested; otherwise
                // the failure shows up just as a false result.
                if (isShowError) MessageBox.Show(e.Message, "七侠客软件", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                objPms[3] = rValue;
                // Close must run on the thread that owns the form, so it is marshalled there;
                // closing ends ShowDialog in _UIProcess.
                frm.BeginInvoke(new Action(() => { frm.Close(); }));
            }
        }

        #endregion
    }
}
