/*
 * Holds process-wide client settings (the data folder under the application's base directory, the
 * server URL, the app code and a per-machine ID) and the transport that each server call in these
 * classes goes through. SendRequest frames a call as a four-byte request code followed by
 * DES-encrypted UTF-8 data, posts it to StoreUrl, and decrypts the reply with the same derived
 * key, retrying only on web errors. The machine ID is computed on first read and then cached for
 * the process. The DES helpers and their Base64 wrappers also serve UserContext for its local
 * credential file.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Runtime.InteropServices;

using Gallefen.Helper;

namespace Gallefen.Apps.Management
{
    public static class AppContext
    {
        static AppContext()
        {
            // Ends in a backslash so callers can append a file name directly, as UserContext does
            // with "user.txt".
            DataDirectory = AppDomain.CurrentDomain.BaseDirectory + "data\\";
            StoreUrl = "http://store.example/api/store.aspx";
        }

        /// <summary>
        /// Null means not yet computed; once set it stays for the process, including the empty
        /// string a failed lookup returns.
        /// </summary>
        private static string _MachineID;
        /// <summary>
        /// Base bytes from which SendRequest derives the transport key; they are not passed to DES
        /// as they are.
        /// </summary>
        private static byte[] _DESKey = new byte[] { 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08 };

        #region app

        /// <summary>
        /// 远程服务器Url
        /// </summary>
        public static string StoreUrl { get; set; }

        /// <summary>
        /// 数据目录
        /// </summary>
        public static string DataDirectory { get; private set; }

        /// <summary>
        /// APP代码
        /// </summary>
        public static string AppCode { get; set; }

        /// <summary>
        /// 程序版本
        /// </summary>
        public static string Version
        {
            get { return Application.ProductVersion; }
        }

        /// <summary>
        /// 机器码
        /// </summary>
        public static string MachineID
        {
            get
            {
                // Only the first read does registry and hashing work; an empty result is cached
                // too and is not retried.
                if (_MachineID == null) _MachineID = _GetMachineID();
                return _MachineID;
            }
        }

        /// <summary>
        /// 检查软件是否已经启动
        /// </summary>
        /// <param name="appName"></param>
        /// <param name="maxCount"></param>
        /// <returns></returns>
        public static bool IsStartedApplication(string appName, int maxCount = 1)
        {
            // Zero or negative counts are raised to 1, so they behave like the default of a single
            // allowed instance.
            if (maxCount < 1) maxCount = 1;
            Process currentProcess = Process.GetCurrentProcess();
            // If this process runs under a different name than appName, the method reports true
            // without searching for other processes.
            if (currentProcess.ProcessName != appName) return true;
            Process[] allSameNameProcess = Process.GetProcessesByName(appName);
            // The Mono.Runtime type exists only when running under Mono.
            if (Type.GetType("Mono.Runtime") != null)
            {
                // Mono lists other Mono programs as mono-sgen; the modules of each name the program it runs.
                allSameNameProcess = allSameNameProcess.Concat(Process.GetProcessesByName("mono-sgen").Where(p => p.Id != currentProcess.Id && p.Modules.Cast<ProcessModule>().Any(m => m.ModuleName == appName + ".exe"))).ToArray();
            }
            // The list includes this process, so with maxCount 1 a lone instance gives length 1
            // and returns false, while a second copy gives length 2 and goes on to return true.
            if (allSameNameProcess.Length <= maxCount) return false;
            // Only the first other process is handled: its window is restored and brought forward
            // when it has one, and the loop ends either way.
            foreach (Process procTmp in allSameNameProcess)
            {
                if (procTmp.Id == currentProcess.Id) continue;
                if (procTmp.MainWindowHandle != IntPtr.Zero)
                {
                    WindowNativeMethods.ShowWindow(procTmp.MainWindowHandle, WindowNativeMethods.WindowShowStyle.SW_SHOWNORMAL);
                    WindowNativeMethods.SetForegroundWindow(procTmp.MainWindowHandle);
                }
                break;
            }
            return true;
        }

        /// <summary>
        /// 打开网页
        /// </summary>
        /// <param name="url"></param>
        public static void OpenUrl(string url)
        {
            // Any exception from the launch is swallowed, so a URL that cannot be opened fails
            // silently.
            try { Process.Start(url); }
            catch { }
        }

        private static string _GetMachineID()
        {
            string machineId = null;
            try
            {
                string keyName = @"HKEY_CURRENT_USER\Software\sytabex\id";
                machineId = RegistryHelper.GetValue(keyName, "GUID") as string;
                // A stored value is reused only when it has 36 characters, the length of a GUID in
                // its default hyphenated form; otherwise a new uppercase GUID is created and
                // saved.
                if (machineId == null || machineId.Length != 36)
                {
                    machineId = Guid.NewGuid().ToString().ToUpper();
                    RegistryHelper.SetValue(keyName, "GUID", machineId);
                }
                // Appends the key's last write time to millisecond precision, so the hash depends
                // on both the GUID and when that key was written.
                machineId = machineId + "|" + RegistryHelper.GetLastWriteTime(keyName).ToString("yyyy-MM-dd HH:mm:ss.fff");
                // Hashing the combined string means the returned ID does not show the stored GUID
                // itself.
                machineId = DataHelper.GetMD5String(Encoding.UTF8.GetBytes(machineId));
            }
            catch
            {
                // Any registry or hashing failure gives an empty ID, which MachineID then caches.
                machineId = "";
            }
            return machineId;
        }

        /// <summary>
        /// retryCount counts extra attempts after the first, so 2 allows up to three posts;
        /// retryInterval is the pause in milliseconds between them.
        /// </summary>
        internal static string SendRequest(int requestCode, string requestData, int retryCount, int retryInterval)
        {
            byte[] keyBytes = new byte[_DESKey.Length];
            // Each key byte is 0xFF minus the base byte, its bitwise complement, so a base byte
            // 0x10 becomes 0xEF; the result keeps the 8-byte length DES needs.
            for (int i = 0; i < keyBytes.Length; i++) keyBytes[i] = (byte)(0xFF - _DESKey[i]);
            // BitConverter uses the machine's byte order, so on a little-endian machine code 101
            // goes out as 65 00 00 00.
            byte[] codeBytes = BitConverter.GetBytes(requestCode);
            byte[] dataBytes = DesEncrypt(keyBytes, Encoding.UTF8.GetBytes(requestData));
            byte[] encodeBytes = new byte[4 + dataBytes.Length];
            Buffer.BlockCopy(codeBytes, 0, encodeBytes, 0, 4);
            Buffer.BlockCopy(dataBytes, 0, encodeBytes, 4, dataBytes.Length);
            HtmlBrowser brow = new HtmlBrowser();
            HtmlBrowser.Option op = brow.CreateOption();
            op.IsPost = true;
            op.ContentBytes = encodeBytes;
            op.Url = StoreUrl;
            // Only WebException is retried; a reply that fails to decrypt makes DesDecrypt return
            // null, and GetString then throws straight out of the loop.
            while (true)
            {
                try
                {
                    encodeBytes = brow.Request(op).ContentBytes;
                    requestData = Encoding.UTF8.GetString(DesDecrypt(keyBytes, encodeBytes));
                    break;
                }
                catch (WebException)
                {
                    // Once retries are used up the original WebException is rethrown with its
                    // stack intact.
                    if (retryCount < 1) throw;
                    retryCount--;
                    System.Threading.Thread.Sleep(retryInterval);
                }
            }
            return requestData;
        }

        /// <summary>
        /// With the default CBC mode and PKCS7 padding the output is the input rounded up to the
        /// next multiple of 8 bytes, for example 10 bytes become 16 and 16 become 24. A key that is
        /// not 8 bytes, or any other failure, gives null rather than an exception.
        /// </summary>
        internal static byte[] DesEncrypt(byte[] bKey, byte[] bData)
        {
            try
            {
                SymmetricAlgorithm des = new DESCryptoServiceProvider();
                des.Key = bKey;
                // DesDecrypt uses the same fixed IV; both sides must match or the round trip
                // fails.
                des.IV = new byte[] { 0x12, 0x34, 0x56, 0x78, 0x90, 0xAB, 0xCD, 0xEF };
                MemoryStream ms = new MemoryStream();
                MemoryStream msPlaintext = new MemoryStream(bData);
                CryptoStream crypto = new CryptoStream(ms, des.CreateEncryptor(), CryptoStreamMode.Write);
                int count = 0;
                byte[] buffer = new byte[1024];
                // The final pass writes a zero-length chunk after Read returns 0, which adds no
                // data.
                do
                {
                    count = msPlaintext.Read(buffer, 0, buffer.Length);
                    crypto.Write(buffer, 0, count);
                }
                while (count > 0);
                // Writes the padded last block; without it the output would lack its final 8
                // bytes.
                crypto.FlushFinalBlock();
                return ms.ToArray();
            }
            catch { return null; }
        }

        /// <summary>
        /// A wrong key or damaged data usually fails the padding check in FlushFinalBlock, which
        /// surfaces here as a null result.
        /// </summary>
        internal static byte[] DesDecrypt(byte[] bKey, byte[] bData)
        {
            try
            {
                SymmetricAlgorithm des = new DESCryptoServiceProvider();
                des.Key = bKey;
                des.IV = new byte[] { 0x12, 0x34, 0x56, 0x78, 0x90, 0xAB, 0xCD, 0xEF };
                MemoryStream ms = new MemoryStream();
                MemoryStream msPlaintext = new MemoryStream(bData);
                CryptoStream crypto = new CryptoStream(ms, des.CreateDecryptor(), CryptoStreamMode.Write);
                int count = 0;
                byte[] buffer = new byte[1024];
                do
                {
                    count = msPlaintext.Read(buffer, 0, buffer.Length);
                    crypto.Write(buffer, 0, count);
                }
                while (count > 0);
                crypto.FlushFinalBlock();
                return ms.ToArray();
            }
            catch { return null; }
        }

        /// <summary>
        /// The UTF-8 bytes of pwd are the DES key itself, so only a password encoding to exactly 8
        /// bytes works; any other length returns null.
        /// </summary>
        internal static string DesEncryptToBase64(string pwd, string text)
        {
            byte[] bText = DesEncrypt(Encoding.UTF8.GetBytes(pwd), Encoding.UTF8.GetBytes(text));
            if (bText != null) return Convert.ToBase64String(bText);
            return null;
        }

        /// <summary>
        /// Invalid Base64 throws FormatException, which is caught, so the method returns null just
        /// as it does for a failed decryption.
        /// </summary>
        internal static string DesDecryptFromBase64(string pwd, string text)
        {
            try
            {
                byte[] bText = DesDecrypt(Encoding.UTF8.GetBytes(pwd), Convert.FromBase64String(text));
                if (bText != null) return Encoding.UTF8.GetString(bText);
            }
            catch { }
            return null;
        }

        #endregion
    }
}
