/*
 * Checks helper classes on their own: the two HTTP browsers against EchoServer, the DES and MD5
 * helpers, text and time conversion, a thread dispatcher and the daily log file. The assembly
 * attribute turns off parallel runs across all test collections. The store tests set static state
 * such as AppContext and UserContext, which parallel tests would share.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Gallefen.Apps;
using Gallefen.Helper;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Gallefen.Tests
{
    public class HelperTests
    {
        [Fact]
        public void HtmlBrowser_GetsPostsAndKeepsCookies()
        {
            using (EchoServer server = new EchoServer())
            {
                HtmlBrowser browser = new HtmlBrowser();
                // An empty body and no cookie leave nothing between the space and the bar.
                Assert.Equal("GET /a?x=1 |", browser.Get(server.Url + "a?x=1").Content);
                Assert.Equal("42", browser.GetCookie("sid"));
                NameValueCollection form = new NameValueCollection { { "name", "a b" }, { "n", "1" } };
                // The form is URL-encoded with the space as +, and the sid cookie set by the first
                // answer is sent back.
                Assert.Equal("POST /f name=a+b&n=1|sid=42", browser.Post(server.Url + "f", form).Content);

                // Only a header is read: each result closed frees its connection (two a host).
                HtmlBrowser.Option option = browser.CreateOption();
                option.Url = server.Url + "h";
                option.Timeout = 5000;
                for (int i = 0; i < 3; i++)
                {
                    using (HtmlBrowser.Result result = browser.Request(option)) Assert.Equal("sid=42; path=/", result.Cookies);
                }
            }
        }

        [Fact]
        public void HtmlBrowserOld_GetsPostsAndReadsCookie()
        {
            using (EchoServer server = new EchoServer())
            {
                HtmlBrowserOld browser = new HtmlBrowserOld();
                // The test gives this browser a cookie container before its first request; the
                // checks below read sid from it and expect it sent with the POST.
                browser.Cookie = new CookieContainer();
                // Here the query comes from a collection, yet the result matches the literal ?x=1
                // of the other test.
                Assert.Equal("GET /a?x=1 |", browser.Get(server.Url + "a", new NameValueCollection { { "x", "1" } }));
                Assert.Equal("42", browser.GetCookie("sid"));
                Assert.Equal("POST /f name=a+b|sid=42", browser.Post(server.Url + "f", new NameValueCollection { { "name", "a b" } }));
            }
        }

        [Fact]
        public void DataHelper_DesRoundTripsAndKeepsTextOnWrongKey()
        {
            // A key shorter than eight characters is rejected with ArgumentOutOfRangeException.
            Assert.Throws<ArgumentOutOfRangeException>(() => DataHelper.DESEncrypt("明文 text", "short"));
            string encrypted = DataHelper.DESEncrypt("明文 text", "12345678");
            Assert.NotEqual("明文 text", encrypted);
            Assert.Equal("明文 text", DataHelper.DESDecrypt(encrypted, "12345678"));
            // Decrypting with the wrong key returns the input unchanged instead of throwing.
            Assert.Equal(encrypted, DataHelper.DESDecrypt(encrypted, "87654321"));

            MemoryStream cipher = new MemoryStream(), plain = new MemoryStream();
            DataHelper.DESEncrypt(new MemoryStream(Encoding.UTF8.GetBytes("stream data")), cipher, "12345678");
            DataHelper.DESDecrypt(new MemoryStream(cipher.ToArray()), plain, "12345678");
            Assert.Equal("stream data", Encoding.UTF8.GetString(plain.ToArray()));
        }

        [Fact]
        public void DataHelper_Md5IsUpperHex()
        {
            // The well-known MD5 of abc, written in upper-case hex without separators.
            Assert.Equal("900150983CD24FB0D6963F7D28E17F72", DataHelper.GetMD5String(Encoding.ASCII.GetBytes("abc")));
            // The true argument gives lower-case hex, two digits per byte, keeping the leading
            // zero.
            Assert.Equal("0aff", DataHelper.ToHexString(new byte[] { 0x0A, 0xFF }, true));
        }

        [Fact]
        public void HtmlHelper_UnicodeAndJsTime()
        {
            Assert.Equal("中文\n/\"", HtmlHelper.UnicodeDecode(@"\u4e2d\u6587\n\/\"""));
            Assert.Equal(@"\u4e2d\u0041", HtmlHelper.UnicodeEncode("中A"));
            // This is milliseconds since the Unix epoch in UTC, as JavaScript's getTime gives:
            // 1577836800 seconds times 1000.
            Assert.Equal(1577836800000L, HtmlHelper.JsGetTime(new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc)));
        }

        [Fact]
        public void ThreadDispatcher_ReturnsResultAndRethrowsOwnException()
        {
            ThreadDispatcher dispatcher = null;
            // The dispatcher is created on a thread that then ends. Invoke from the test thread
            // still returns the sum and passes the thrown exception through with its own message.
            Thread owner = new Thread(() => dispatcher = new ThreadDispatcher());
            owner.Start();
            owner.Join();
            Assert.Equal(5, dispatcher.Invoke(new Func<int, int, int>((a, b) => a + b), 2, 3));
            InvalidOperationException error = Assert.Throws<InvalidOperationException>(() => dispatcher.Invoke(new Action(() => { throw new InvalidOperationException("own"); })));
            Assert.Equal("own", error.Message);
        }

        [Fact]
        public void Logger_AppendsToTodaysFile()
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            new Logger(dir).Write("first");
            new Logger(dir).Write(new InvalidOperationException("second"));
            // Both loggers append to one file named by today's date in yy-MM-dd form, so the
            // second write keeps the first.
            string text = File.ReadAllText(Path.Combine(dir, DateTime.Today.ToString("yy-MM-dd") + ".txt"));
            Assert.Contains("first", text);
            Assert.Contains("InvalidOperationException: second", text);
            Directory.Delete(dir, true);
        }
    }
}
