/*
 * Sends HTTP GET and POST requests through HttpWebRequest and wraps each response in a Result for
 * reading text, bytes, headers or cookies. A browser instance holds the settings used by every
 * request (proxy, Accept, User-Agent, default timeout) and one CookieContainer, so cookies set by
 * one response go out with later requests to matching domains. Each request is described by an
 * Option made with CreateOption, which copies the current timeout. Get and Post fill an Option and
 * pass it to Request, which builds the request, writes any POST body and returns the Result. The
 * Result keeps the response open until its body is read or it is disposed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Web;

namespace Gallefen.Helper
{
    /// <summary>
    /// Http请求工具类。
    /// </summary>
    public class HtmlBrowser
    {

        #region 字段
        /// <summary>
        /// Default request timeout in milliseconds, copied into each new Option by CreateOption.
        /// </summary>
        private int timeout;
        private string accept;
        private string userAgent;
        private WebProxy proxy;
        /// <summary>
        /// Set once in the constructor, and the private setter keeps it from being replaced, so
        /// every request from this instance shares one container.
        /// </summary>
        private CookieContainer cookie = null;
        #endregion

        #region 构造与属性

        /// <summary>
        /// 初始化 <see cref="HtmlBrowser"/> 类的新实例。
        /// </summary>
        public HtmlBrowser()
        {
            UserAgent = "Mozilla/5.0 (compatible; MSIE 10.0; Windows NT 6.2; WOW64; Trident/6.0)";
            Accept = "text/html, application/xhtml+xml, */*";
            Cookie = new CookieContainer();
            // 100000 milliseconds is 100 seconds.
            Timeout = 100000;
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
        /// 获取或设置Http请求头信息。
        /// </summary>
        public string Accept
        {
            get { return accept; }
            set { accept = value; }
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
        /// 获取或设置代理服务器。
        /// </summary>
        public WebProxy Proxy
        {
            get { return proxy; }
            set { proxy = value; }
        }
        /// <summary>
        /// 获取或设置Http Cookie信息。
        /// </summary>
        public CookieContainer Cookie
        {
            get { return cookie; }
            private set { cookie = value; }
        }

        #endregion

        #region 请求网页
        /// <summary>
        /// 以HTTP GET方式请求页面。
        /// </summary>
        /// <param name="url">请求的URL完整地址。</param>
        /// <returns>返回请求内容。</returns>
        public Result Get(string url)
        {
            // The option takes the browser's current Timeout. IsPost stays false, so Request sends
            // GET.
            Option option = CreateOption();
            option.Url = url;

            return Request(option);
        }

        /// <summary>
        /// 以HTTP POST方式请求页面。
        /// </summary>
        /// <param name="url">请求的URL完整地址。</param>
        /// <param name="dataString">请求的文本内容。</param>
        /// <returns>返回请求内容。</returns>
        public Result Post(string url, string dataString)
        {
            Option option = CreateOption();
            option.IsPost = true;

            option.Url = url;
            // The string is sent in UTF-8 with the Option's default form ContentType; other
            // content types need an Option built through CreateOption.
            option.Content = dataString;

            return Request(option);
        }

        /// <summary>
        /// 以HTTP POST方式请求页面。请求内容将采用: name=value[&amp;name=value] 形式编码。
        /// </summary>
        /// <param name="url">请求的URL完整地址。</param>
        /// <param name="datas">请求内容的键值对集合。</param>
        /// <returns>返回请求内容。</returns>
        public Result Post(string url, NameValueCollection datas)
        {
            Option option = CreateOption();
            option.IsPost = true;
            option.Url = url;

            // AddInput URL-encodes each pair and joins the pairs with ampersands. For a key added
            // more than once, the indexer returns its values comma-joined, and they are encoded as
            // one value. A null collection throws here.
            foreach (string name in datas.Keys)
            {
                option.AddInput(name, datas[name]);
            }

            return Request(option);
        }

        /// <summary>
        /// 创建一个新的请求选项。
        /// </summary>
        /// <returns>返回一个请求选项。</returns>
        public Option CreateOption()
        {
            // The Option constructor is internal, so code outside this assembly gets options only
            // through here. Changing Timeout later does not reach options already created.
            Option option = new Option();
            option.Timeout = this.Timeout;

            return option;
        }

        /// <summary>
        /// 按请求选项请求网页。
        /// </summary>
        /// <param name="option">请求的Http选项。</param>
        /// <returns>返回请求内容。</returns>
        public Result Request(Option option)
        {
            // Sets the process-wide ServicePointManager callback on every request. It accepts a
            // server certificate only when no SSL policy error was reported.
            ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(CheckValidationResult);
            // new Uri throws UriFormatException for relative or malformed addresses, so Url must
            // be absolute.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(new Uri(option.Url));

            request.Proxy = this.Proxy;
            request.Accept = this.Accept;
            request.UserAgent = this.UserAgent;

            // Sharing the container stores cookies from this response for later requests on the
            // same instance.
            request.CookieContainer = this.Cookie;

            request.Referer = option.Referer;

            request.Timeout = option.Timeout;
            // The same limit applies to waiting for the response and to each read or write on the
            // request and response streams.
            request.ReadWriteTimeout = option.Timeout;

            request.AllowAutoRedirect = option.AllowAutoRedirect;

            // Copies headers added through Option.AddHeader. Names that HttpWebRequest restricts,
            // such as Accept, Referer or User-Agent, throw ArgumentException when set this way and
            // go through their own properties instead.
            foreach (var key in option.headers.Keys)
            {
                request.Headers[(string)key] = option.headers[(string)key];
            }


            byte[] bytes;

            if (option.IsPost)
            {
                request.Method = "POST";

                // ContentBytes takes precedence over Content, Content is encoded as UTF-8, and
                // with neither set the POST carries an empty body.
                if (option.ContentBytes != null)
                {
                    bytes = option.ContentBytes;
                }
                else if (option.Content != null)
                {
                    bytes = Encoding.UTF8.GetBytes(option.Content);
                }
                else
                {
                    bytes = new byte[0];
                }

                request.ContentType = option.ContentType;
                // ContentLength is set before GetRequestStream because the length is sent with the
                // headers, ahead of the body bytes.
                request.ContentLength = bytes.Length;

                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(bytes, 0, bytes.Length);
                }
            }
            else
            {
                request.Method = "GET";
            }

            // GetResponse throws WebException for error statuses and network failures, and nothing
            // here catches it.
            HttpWebResponse response = (HttpWebResponse)request.GetResponse();

            // The Result takes over the open response. The option's ResponseCharset is the
            // fallback when the server names no usable charset.
            return new Result(response, option.ResponseCharset);
        }
        #endregion

        #region 辅助方法

        /// <summary>
        /// 通过名称获取响应的Cookie值。
        /// </summary>
        /// <param name="name">Cookie名称。</param>
        /// <returns></returns>
        public string GetCookie(string name)
        {
            // Returns an empty string, not null, when no cookie of that name exists. If several
            // domains hold the name, the first one enumerated wins.
            string value = "";
            Cookie[] cookies = GetCookies(this.Cookie);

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
        public Cookie[] GetCookies(CookieContainer cc)
        {
            List<Cookie> lstCookies = new List<Cookie>();
            if (cc != null)
            {
                // CookieContainer has no public way to list all its cookies, so its non-public
                // domain table is read by reflection. InvokeMember throws MissingFieldException on
                // a runtime whose CookieContainer lacks this field.
                Hashtable table = (Hashtable)cc.GetType().InvokeMember("m_domainTable",
                BindingFlags.NonPublic | BindingFlags.GetField | BindingFlags.Instance, null, cc, new object[] { });
                foreach (object pathList in table.Values)
                {
                    // Each domain entry holds a sorted list whose values are CookieCollections;
                    // every cookie in them is added to the result.
                    SortedList lstCookieCol = (SortedList)pathList.GetType().InvokeMember("m_list",
                       BindingFlags.NonPublic | BindingFlags.GetField | BindingFlags.Instance, null, pathList, new object[] { });
                    foreach (CookieCollection colCookies in lstCookieCol.Values)
                        foreach (Cookie c in colCookies) lstCookies.Add(c);
                }
            }
            return lstCookies.ToArray();
        }
        #endregion

        #region 数字证书验证

        /// <summary>
        /// 认证服务器证书回调校验
        /// </summary>
        /// <param name="sender">请求数据。</param>
        /// <param name="certificate">响应证书。</param>
        /// <param name="chain">X509证书链。</param>
        /// <param name="errors">请求中出现的SSL错误。</param>
        /// <returns>返回是否通过校验。</returns>
        private static bool CheckValidationResult(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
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
        private static bool CheckValidationResult(ServicePoint sPoint, X509Certificate cert, WebRequest wRequest, int certProb)
        { return certProb == 0; }
        #endregion

        #region 请求选项类

        /// <summary>
        /// Http请求选项类
        /// </summary>
        public class Option
        {
            private string contentType;
            private string referer;
            private int timeout;
            private bool isPost;
            private bool allowAutoRedirect;

            private string url;
            private string content;
            private byte[] contentBytes;
            private string responseCharset;
            /// <summary>
            /// Internal so that Request can copy these headers onto the outgoing request; callers
            /// fill it through AddHeader.
            /// </summary>
            internal WebHeaderCollection headers;

            /// <summary>
            /// 初始化 <see cref="Option"/> 类的新实例。
            /// </summary>
            internal Option()
            {
                // Form encoding is the default, matching the body AddInput builds. Auto-redirect
                // stays on unless it is turned off to read a Location header from the Result.
                this.contentType = "application/x-www-form-urlencoded";
                this.headers = new WebHeaderCollection();
                this.allowAutoRedirect = true;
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
            /// 获取或设置来源页地址。
            /// </summary>
            public string Referer
            {
                get { return referer; }
                set { referer = value; }
            }

            /// <summary>
            /// 获取或设置请求时限，以毫秒为单位。
            /// </summary>
            public int Timeout
            {
                get { return timeout; }
                set { timeout = value; }
            }

            /// <summary>
            /// 获取或设置是否使用POST方式请求。
            /// </summary>
            public bool IsPost
            {
                get { return isPost; }
                set { isPost = value; }
            }

            /// <summary>
            /// 获取或设置是否允许自动跳转。
            /// </summary>
            public bool AllowAutoRedirect
            {
                get { return allowAutoRedirect; }
                set { allowAutoRedirect = value; }
            }

            /// <summary>
            /// 获取或设置请求的URL绝对地址。
            /// </summary>
            public string Url
            {
                get { return url; }
                set { url = value; }
            }

            /// <summary>
            /// 获取或设置请求文本内容，如果同时设置了ContentBytes，则仅发送ContentBytes的内容。
            /// </summary>
            public string Content
            {
                get { return content; }
                set { content = value; }
            }

            /// <summary>
            /// 获取或设置请求字节内容，如果同时设置了Content，则仅发送ContentBytes的内容。
            /// </summary>
            public byte[] ContentBytes
            {
                get { return contentBytes; }
                set { contentBytes = value; }
            }

            /// <summary>
            /// 获取或设置响应文本内容的编码（可选），如网页未正确配置编码时可尝试手动设置该值。
            /// </summary>
            public string ResponseCharset
            {
                get { return responseCharset; }
                set { responseCharset = value; }
            }

            /// <summary>
            /// 添加表单数据。仅限name=value[&amp;name=value]表单编码，非表单内容请使用Content或ContentBytes设置。
            /// </summary>
            /// <param name="name"></param>
            /// <param name="value"></param>
            public void AddInput(string name, string value)
            {
                // The first pair starts a fresh body, with an empty string treated like null, and
                // later pairs are preceded by an ampersand. For example, AddInput("a", "1 2") then
                // AddInput("b", "x") gives a=1+2&b=x, since UrlEncode turns spaces into plus
                // signs.
                if (Content == null || Content == "")
                {
                    Content = "";
                }
                else
                {
                    Content += "&";
                }

                Content = Content + HttpUtility.UrlEncode(name) + "=" + HttpUtility.UrlEncode(value);
            }

            /// <summary>
            /// 添加请求的头数据。
            /// </summary>
            /// <param name="headerName"></param>
            /// <param name="headerValue"></param>
            public void AddHeader(string headerName, string headerValue)
            {
                // WebHeaderCollection.Add appends to an existing header of the same name rather
                // than replacing it.
                headers.Add(headerName, headerValue);
            }
        }

        #endregion

        #region 响应结果类

        /// <summary>
        /// Http响应结果类。只读取响应头时，用完须释放以归还连接。
        /// </summary>
        public class Result : IDisposable
        {

            /// <summary>
            /// Holds the decoded text after the first read of Content, so later reads return it
            /// without touching the response.
            /// </summary>
            private string content;
            /// <summary>
            /// Kept open from construction until Dispose. Content, ContentBytes and ContentStream
            /// all read this response's single body stream.
            /// </summary>
            private HttpWebResponse response;
            private string charset;

            /// <summary>
            /// 初始化 <see cref="Result"/> 类的新实例。
            /// </summary>
            /// <param name="response"></param>
            /// <param name="charset"></param>
            internal Result(HttpWebResponse response, string charset)
            {
                this.response = response;
                // A charset of ISO-8859-1 is treated like a missing one, so the caller's
                // ResponseCharset replaces it. For example, a reply reporting ISO-8859-1, with
                // ResponseCharset set to gbk, decodes as gbk.
                if (response.CharacterSet != null && response.CharacterSet != "ISO-8859-1")
                {
                    this.Charset = response.CharacterSet;
                }
                else
                {
                    this.Charset = charset;
                }
            }

            /// <summary>
            /// 获取或设置响应文本内容的编码。
            /// </summary>
            public string Charset
            {
                get { return charset; }
                set { charset = value; }
            }

            /// <summary>
            /// 获取请求的HTML或文本内容。
            /// </summary>
            public string Content
            {
                get
                {
                    if (content == null)
                    {
                        Encoding encoding;
                        try
                        {
                            // GetEncoding throws for an unknown or null name, and the fallback is
                            // UTF-8. With no usable server charset and no ResponseCharset, the
                            // text therefore decodes as UTF-8.
                            encoding = Encoding.GetEncoding(Charset);
                        }
                        catch
                        {
                            encoding = Encoding.UTF8;
                        }

                        // Reading to the end and disposing the reader closes the response stream,
                        // so after this ContentBytes and ContentStream find it closed, while
                        // repeated Content reads use the cached text.
                        using (StreamReader reader = new StreamReader(response.GetResponseStream(), encoding))
                        {
                            content = reader.ReadToEnd();
                        }
                    }

                    return content;
                }
            }

            /// <summary>
            /// 获取请求的字节内容。
            /// </summary>
            public byte[] ContentBytes
            {
                get
                {
                    // Reads the response stream in 1 KB chunks until Read returns zero, then
                    // disposes it, so this property yields the full body only once.
                    using (Stream stream = ContentStream)
                    using (MemoryStream memoryStream = new MemoryStream())
                    {
                        byte[] bytes = new byte[1024];
                        while (true)
                        {
                            int readBytes = stream.Read(bytes, 0, bytes.Length);
                            if (readBytes == 0) break;
                            memoryStream.Write(bytes, 0, readBytes);
                        }
                        return memoryStream.ToArray();
                    }
                }
            }

            /// <summary>
            /// 获取请求的流数据。
            /// </summary>
            public Stream ContentStream
            {
                get
                {
                    // Returns the live response stream without copying. Disposing it, or disposing
                    // the Result, releases the connection.
                    return response.GetResponseStream();
                }
            }

            /// <summary>
            /// 获取Http请求中Header-Location数据。
            /// </summary>
            public string Location
            {
                get
                {
                    // Header names match without regard to case, so location finds a Location
                    // header.
                    return GetHeader("location");
                }
            }

            /// <summary>
            /// 获取Http请求中Header-Cookie数据。
            /// </summary>
            public string Cookies
            {
                get
                {
                    // Raw Set-Cookie text. The parsed cookies are already stored in the browser's
                    // CookieContainer.
                    return response.Headers[HttpResponseHeader.SetCookie];
                }
            }

            /// <summary>
            /// 通过Header名称获取请求头的值。
            /// </summary>
            /// <param name="headerName">请求头名称。</param>
            /// <returns>返回请求头的值。</returns>
            public string GetHeader(string headerName)
            {
                return response.GetResponseHeader(headerName);
            }

            /// <summary>
            /// 关闭响应，释放连接。
            /// </summary>
            public void Dispose()
            {
                // Needed when only headers or Location were read. The body was then never
                // consumed, and the connection stays held until the response closes.
                response.Close();
            }
        }

        #endregion

    }
}
