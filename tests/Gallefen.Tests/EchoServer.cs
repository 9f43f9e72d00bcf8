/*
 * Gives tests a local HTTP endpoint that echoes each request back as one line of text, so a
 * client's method, path, query, body and cookies can be checked together. The constructor picks a
 * free loopback port and starts listening. A background thread then answers requests one at a time
 * until Dispose closes the listener.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Gallefen.Tests
{
    /// <summary>
    /// HttpListener on 127.0.0.1 that answers "METHOD /path?query body|Cookie" and sets the cookie sid=42.
    /// </summary>
    internal sealed class EchoServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();

        public EchoServer()
        {
            Url = "http://127.0.0.1:" + FreePort() + "/";
            listener.Prefixes.Add(Url);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public string Url { get; private set; }

        public static int FreePort()
        {
            // Binding to port 0 makes the system pick an unused port, which is read back and
            // released so the caller can bind it.
            TcpListener tcp = new TcpListener(IPAddress.Loopback, 0);
            tcp.Start();
            int port = ((IPEndPoint)tcp.LocalEndpoint).Port;
            tcp.Stop();
            return port;
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                try
                {
                    HttpListenerContext context = listener.GetContext();
                    string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                    // For a GET with no body and no cookie the answer ends in a space followed by
                    // the bar, as the tests expect.
                    byte[] answer = Encoding.UTF8.GetBytes(context.Request.HttpMethod + " " + context.Request.RawUrl + " " + body + "|" + context.Request.Headers["Cookie"]);
                    context.Response.Headers.Add("Set-Cookie", "sid=42; path=/");
                    context.Response.OutputStream.Write(answer, 0, answer.Length);
                    context.Response.Close();
                }
                catch (Exception) { }
            }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
