using System;
using System.Linq;
using System.Text;
using System.Globalization;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Gallefen.Helper
{
	/// <summary>
	/// HTML相关操作帮助类。
	/// </summary>
	public static class HtmlHelper
	{
        #region 写unicode代码的转换

        /// <summary>
        /// Unicode解码。
        /// </summary>
        /// <param name="dataString"></param>
        /// <returns></returns>
        public static string UnicodeDecode(string dataString)
        {
            StringBuilder sb = new StringBuilder();

            for (int i = 0; i < dataString.Length; i++)
            {
                // A backslash as the last character has nothing after it to escape, so the else
                // branch copies it literally.
                if (dataString[i] == '\\' && i < dataString.Length - 1)
                {
                    i++;
                    switch (dataString[i])
                    {
                        case '/':
                            sb.Append('/');
                            break;
                        case '\\':
                            sb.Append('\\');
                            break;
                        case '\"':
                            sb.Append('"');
                            break;
                        case 't':
                            sb.Append('\t');
                            break;
                        case 'f':
                            sb.Append('\f');
                            break;
                        case 'b':
                            sb.Append('\b');
                            break;
                        case 'r':
                            sb.Append('\r');
                            break;
                        case 'n':
                            sb.Append('\n');
                            break;
                        case 'u':
                            sb.Append((char)ushort.Parse(dataString.Substring(i + 1, 4), System.Globalization.NumberStyles.HexNumber));
                            i += 4;
                            break;
                        default:
                            // Unknown escapes keep both the backslash and the character, so
                            // backslash-x stays backslash-x.
                            sb.Append('\\').Append(dataString[i]);
                            break;
                    }
                }
                else
                {
                    sb.Append(dataString[i]);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Unicode编码。
        /// </summary>
        /// <param name="dataString"></param>
        /// <returns></returns>
        public static string UnicodeEncode(string dataString)
        {
            byte[] src = Encoding.Unicode.GetBytes(dataString);
            string dest = "";
            for (int i = 0; i < src.Length; i += 2)
                dest += @"\u" + src[i + 1].ToString("x").PadLeft(2, '0') + src[i].ToString("x").PadLeft(2, '0');
            return dest;
        }

        #endregion

        /// <summary>
        /// 获取时间戳。
        /// </summary>
        /// <returns></returns>
        public static long JsGetTime()
        {
            return JsGetTime(System.DateTime.Now);
        }

        /// <summary>
        /// 获取时间戳。
        /// </summary>
        /// <param name="dt"></param>
        /// <returns></returns>
        public static long JsGetTime(DateTime dt)
        {
            // A value of Unspecified kind is converted as if it were local time.
            System.DateTime startTime = dt.ToUniversalTime();
            // The constant is the tick count of the Unix epoch in UTC. The difference in
            // 100-nanosecond ticks is divided by 10000 ticks per millisecond, so one second after
            // the epoch gives 10000000 ticks and returns 1000.
            long t = (startTime.Ticks - 621355968000000000) / TimeSpan.TicksPerMillisecond;

            return t;
        }
    }
}
