/*
 * Sends GET and POST requests and returns the whole response body as text or bytes. Every setting
 * (Accept, Referer, User-Agent, ContentType, timeout, proxy, text Encoding, extra headers and
 * cookies) is kept on the instance instead of per request. Each public method builds its request
 * through GetRequest, which copies that state, then reads the body and decodes it with the
 * Encoding property. Form data in a NameValueCollection passes through GetSubmitData, into the
 * query string for GET or the body for POST. Cookies are tracked only when the caller assigns a
 * CookieContainer to Cookie, because the constructor leaves it null.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Security;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Web;
using System.Collections;
using System.Collections.Specialized;
using System.IO;

namespace Gallefen.Helper
{
	/// <summary>
	/// The instance's settings go into every request it sends, so changing Referer or ContentType
	/// affects all later calls.
	/// </summary>
	public class HtmlBrowserOld
    {
        #region 字段

		private string accept;
		private string referer;
		private string userAgent;
		private string contentType;
		private int timeout;
        private WebProxy proxy;
        private Encoding encoding;
        /// <summary>
        /// Starts null, so requests carry no cookie container until the caller sets one.
        /// </summary>
        private CookieContainer cookie = null;
        /// <summary>
        /// Extra headers that GetRequest copies onto every request. They are filled through the
        /// Headers property, whose setter is private.
        /// </summary>
        private WebHeaderCollection headers;

        #endregion

        #region 构造

        /// <summary>
		/// 初始化 <see cref="HtmlBrowserOld"/> 类的新实例。
		/// </summary>
		public HtmlBrowserOld()
		{
			UserAgent = "Mozilla/5.0 (compatible; MSIE 10.0; Windows NT 6.2; WOW64; Trident/6.0)";
			ContentType = "application/x-www-form-urlencoded; charset=UTF-8";
			Accept = "text/html, application/xhtml+xml, */*";

            Headers = new WebHeaderCollection();
            // Decodes every response and encodes string POST bodies; it does not follow the
            // charset the server sends.
            Encoding = Encoding.UTF8;
			Timeout = 100000;
		}

        #endregion

        #region 属性

        /// <summary>
        /// 获取或设置Http请求头信息。
        /// </summary>
        public string Accept
		{
			get { return accept; }
			set { accept = value; }
		}

        /// <summary>
        /// 获取或设置来源页。
        /// </summary>
        public string Referer
		{
			get { return referer; }
			set { referer = value; }
		}

        /// <summary>
        /// 获取或设置用户标识。
        /// </summary>
        public string UserAgent
		{
			get { return userAgent; }
			set { userAgent = value; }
		}

        /// <summary>
        /// 获取或设置请求数据类型。
        /// </summary>
        public string ContentType
		{
			get { return contentType; }
			set { contentType = value; }
		}

        /// <summary>
        /// 获取或设置请求时限。
        /// </summary>
        public int Timeout
        {
            get { return timeout; }
            set { timeout = value; }
        }

        /// <summary>
        /// 获取或设置代理服务器。
        /// </summary>
        public WebProxy Proxy
        {
            get { return proxy; }
            set { proxy = value; }
        }

        /// <summary>
        /// 获取或设置Http请求头字符编码。
        /// </summary>
        public Encoding Encoding
        {
            get { return encoding; }
            set { encoding = value; }
        }

        /// <summary>
        /// 获取或设置Http Cookie信息。
        /// </summary>
        public CookieContainer Cookie
        {
            get { return cookie; }
            set { cookie = value; }
        }

        /// <summary>
        /// 获取需要设置的Http请求头信息。
        /// </summary>
        public WebHeaderCollection Headers
        {
            get { return headers; }
            private set { headers = value; }
        }
		#endregion

		#region 访问网页		

		/// <summary>
        /// 请求Get网页并获取文本。
		/// </summary>
		/// <param name="url">URL绝对地址。</param>
		/// <param name="headers">返回请求包含的头信息。</param>
        /// <returns>返回请求内容。</returns>
        public string Get(string url, out NameValueCollection headers)
        {
            HttpWebRequest httpWebRequest = GetRequest(url);

            httpWebRequest.Method = "GET";
            // With redirects off, a 3xx reply is returned as the response itself, so its headers,
            // such as Location, reach the caller through the out parameter.
            httpWebRequest.AllowAutoRedirect = false;

            string html = null;
            HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
            using (StreamReader streamReader = new StreamReader(httpWebResponse.GetResponseStream(), Encoding))
            {
                html = streamReader.ReadToEnd();
                // WebHeaderCollection derives from NameValueCollection, so the response's own
                // header collection is handed out without copying.
                headers = httpWebResponse.Headers;
            }

            // The request was built with this.cookie, so this assigns back the same container, or
            // null when none was set.
            this.Cookie = httpWebRequest.CookieContainer;

            return html;
        }

		/// <summary>
        /// 请求Get网页并获取文本。
		/// </summary>
		/// <param name="url">URL绝对地址。</param>
		/// <param name="data">发送的表单数据。</param>
        /// <returns>返回请求内容。</returns>
        public string Get(string url, NameValueCollection data = null)
		{
            if (data != null && data.Count > 0)
            {
                // Appends the encoded data to any existing query. For example, a URL ending in
                // p?x=1 with data a=b becomes p?x=1&a=b, and one ending in p becomes p?a=b.
                url = url + (url.Contains("?") ? "&" : "?") + GetSubmitData(data);
            }
			
			HttpWebRequest httpWebRequest = GetRequest(url);
            httpWebRequest.Method = "GET";

            string html = null;
			// Redirects follow the request's default here, unlike the overload with out headers.
			HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
			using (StreamReader streamReader = new StreamReader(httpWebResponse.GetResponseStream(), Encoding))
			{
				html = streamReader.ReadToEnd();
			}

			this.Cookie = httpWebRequest.CookieContainer;

			return html;
		}

		/// <summary>
        /// 请求Post网页并获取文本。
		/// </summary>
		/// <param name="url">URL绝对地址。</param>
		/// <param name="data">发送的表单数据。</param>
		/// <returns>返回服务器的HTML响应。</returns>
		public string Post(string url, NameValueCollection data = null)
		{
			string dataString = null;
            // Null or empty data leads to an empty POST body rather than an error.
            if (data != null && data.Count > 0)
            {
                dataString = GetSubmitData(data);
            }

            return Post(url, dataString);
		}

        /// <summary>
        /// 请求Post网页并获取文本。
        /// </summary>
        /// <param name="url">URL绝对地址。</param>
        /// <param name="dataString">发送的表单数据。</param>
        /// <returns>返回服务器的HTML响应。</returns>
        public string Post(string url, string dataString)
        {
            byte[] dataBytes = new byte[0];
            if (dataString != null)
            {
                // Encoded with the Encoding property; the constructor pairs UTF-8 here with
                // charset=UTF-8 in ContentType.
                dataBytes = Encoding.GetBytes(dataString);
            }

            return Post(url, dataBytes);
        }

        /// <summary>
        /// 请求Post网页并获取文本。
        /// </summary>
        /// <param name="url">URL绝对地址。</param>
        /// <param name="dataBytes">发送的表单数据。</param>
        /// <returns>返回服务器的HTML响应。</returns>
        public string Post(string url, byte[] dataBytes)
        {
            HttpWebRequest httpWebRequest = GetRequest(url);

            httpWebRequest.Method = "POST";
            httpWebRequest.ContentType = ContentType;
            // ContentLength is set before GetRequestStream because the length goes out with the
            // headers. A null array throws here.
            httpWebRequest.ContentLength = dataBytes.Length;

            using (Stream stream = httpWebRequest.GetRequestStream())
            {
                stream.Write(dataBytes, 0, dataBytes.Length);
            }

            string html = null;
            // GetResponse throws WebException for error statuses, and this method does not catch
            // it.
            HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
            using (StreamReader streamReader = new StreamReader(httpWebResponse.GetResponseStream(), Encoding))
            {
                html = streamReader.ReadToEnd();
            }

            this.Cookie = httpWebRequest.CookieContainer;
            return html;
        }

		/// <summary>
        /// 请求Get网页并获取字节流。
		/// </summary>
		/// <param name="url">URL绝对地址。</param>
		/// <param name="data">发送的表单数据。</param>
        /// <returns>返回请求内容。</returns>
		public byte[] GetForBytes(string url, NameValueCollection data = null)
        {
            if (data != null && data.Count > 0)
            {
                url = url + (url.Contains("?") ? "&" : "?") + GetSubmitData(data);
            }

            HttpWebRequest httpWebRequest = GetRequest(url);
            httpWebRequest.Method = "GET";

            HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();

            // ToMemoryStream closes the response stream after copying. ToArray returns all written
            // bytes regardless of the stream's position.
            return ToMemoryStream(httpWebResponse.GetResponseStream()).ToArray();
		}
		#endregion

		#region 网页请求相关操作	

		#region 获取Http请求信息

        /// <summary>
        /// 获取HttpWebRequest对象。
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        private HttpWebRequest GetRequest(string url)
        {
            // Replaces the process-wide ServicePointManager callback on every request. It accepts
            // a server certificate only when no SSL policy error was reported.
            ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(CheckValidationResult);
            HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(new Uri(url));

            httpWebRequest.Proxy = this.proxy;
            httpWebRequest.Accept = this.accept;
            httpWebRequest.Referer = this.referer;
            httpWebRequest.UserAgent = this.userAgent;
            httpWebRequest.CookieContainer = this.cookie;
            httpWebRequest.Timeout = this.timeout;
            // Headers that HttpWebRequest restricts, such as Accept or Referer, throw
            // ArgumentException when set through this indexer; those go through their own
            // properties above.
            foreach (var key in this.Headers.Keys)
            {
                httpWebRequest.Headers[(string)key] = this.Headers[(string)key];
            }

            return httpWebRequest;
        }

        /// <summary>
        /// 将数据对象转换为数据字符串 A=1&amp;B=2。
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        private string GetSubmitData(NameValueCollection data)
        {
            string dataString = "";
            foreach (string key in data.Keys)
            {
                // Each name and value is URL-encoded and followed by an ampersand, and the
                // trailing ampersand is removed below. For example, a=1 and b="x y" give
                // a=1&b=x+y.
                dataString += HttpUtility.UrlEncode(key) + "=" + HttpUtility.UrlEncode(data[key]) + "&";
            }
            // An empty collection leaves nothing to trim and returns an empty string.
            if (dataString.Length > 0)
            {
                dataString = dataString.Remove(dataString.Length - 1, 1);
            }
            return dataString;
        }

        #endregion

        #region 读取Http响应信息

        /// <summary>
		/// 将Stream转为MemoryStream，并释放原来的stream内存。
		/// </summary>
		/// <param name="stream"></param>
		/// <returns></returns>
		private MemoryStream ToMemoryStream(Stream stream)
		{
			MemoryStream memoryStream = new MemoryStream();
			byte[] bytes = new byte[1024];
			while (true)
			{
				int readBytes = stream.Read(bytes, 0, bytes.Length);
				if (readBytes == 0) break;
				memoryStream.Write(bytes, 0, readBytes);
			}
			// Closing the source releases the response's connection. The returned MemoryStream is
			// left positioned at its end.
			stream.Close();
			return memoryStream;
        }

        /// <summary>
		/// 通过名称获取响应的Cookie值。
		/// </summary>
		/// <param name="name">Cookie名称。</param>
		/// <returns></returns>
		public string GetCookie(string name)
		{ 
			// Returns an empty string when the name is absent or Cookie is null; otherwise it
			// returns the first match enumerated across domains.
			string value = "";
			List<Cookie> cookies = GetAllCookies(Cookie);
			foreach (Cookie c in cookies)
			{
				if (c.Name == name)
				{
					value = c.Value;
					break;
				}
			}

			return value;
        }

        /// <summary>
        /// 读取一个CookieContainer的所有内容。 
        /// </summary>
        /// <param name="cc"></param>
        /// <returns></returns>
        private List<Cookie> GetAllCookies(CookieContainer cc)
        {
            List<Cookie> list = new List<Cookie>();
            if (cc != null)
            {
                // CookieContainer has no public listing of all its cookies, so its non-public
                // domain table and each domain's path list are read by reflection. InvokeMember
                // throws MissingFieldException where these fields do not exist.
                Hashtable table = (Hashtable)cc.GetType().InvokeMember("m_domainTable", BindingFlags.NonPublic | BindingFlags.GetField | BindingFlags.Instance, null, cc, new object[] { });
                foreach (object pathList in table.Values)
                {
                    SortedList lstCookieCol = (SortedList)pathList.GetType().InvokeMember("m_list", BindingFlags.NonPublic | BindingFlags.GetField | BindingFlags.Instance, null, pathList, new object[] { });
                    foreach (CookieCollection colCookies in lstCookieCol.Values)
                        foreach (Cookie c in colCookies) list.Add(c);
                }
            }
            return list;
        } 

        #endregion

        #region 数字证书验证

		/// <summary>
        /// 认证服务器证书回调校验
		/// </summary>
		/// <param name="sender">The sender.</param>
		/// <param name="certificate">The certificate.</param>
		/// <param name="chain">The chain.</param>
		/// <param name="errors">The errors.</param>
		/// <returns></returns>
        private bool CheckValidationResult(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
        {
            return errors == SslPolicyErrors.None;
        }

		/// <summary>
        /// 认证客户端证书
		/// </summary>
		/// <param name="sPoint">The s point.</param>
		/// <param name="cert">The cert.</param>
		/// <param name="wRequest">The w request.</param>
		/// <param name="certProb">The cert prob.</param>
		/// <returns></returns>
        private bool CheckValidationResult(ServicePoint sPoint, X509Certificate cert, WebRequest wRequest, int certProb)
        { return certProb == 0; }
		
        #endregion
		#endregion
    }
}
