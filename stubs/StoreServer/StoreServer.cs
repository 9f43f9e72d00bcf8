// Stand-in for the vendor's store server, which cannot be had. Written from AppContext.SendRequest
// and the request and response classes of Gallefen.Apps.Management; listens on 127.0.0.1 only.
//   100 update:   serves a release folder (release.txt: version, must-update, description lines).
//   101 licence:  always refuses (-2, licence not found).
//   102 message:  keeps the message and answers with its type and data.
//   200 login:    checks a users file ("name password" a line) and answers the balance, else -2.
//   201 checkout: billing stand-in. Every balance starts at 0 (unpaid); only SetBalance, called by a
//                 test in-process, sets one.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Gallefen.Stubs
{
    public sealed class StoreServer : IDisposable
    {
        // The key AppContext.SendRequest makes from _DESKey (each byte taken from 0xFF), and its IV.
        private static readonly byte[] Key = { 0xFE, 0xFD, 0xFC, 0xFB, 0xFA, 0xF9, 0xF8, 0xF7 };
        private static readonly byte[] IV = { 0x12, 0x34, 0x56, 0x78, 0x90, 0xAB, 0xCD, 0xEF };

        private readonly HttpListener listener = new HttpListener();
        private readonly string prefix;
        private readonly string releaseDirectory;
        private readonly Dictionary<string, string> passwords = new Dictionary<string, string>();
        private readonly Dictionary<string, decimal> balances = new Dictionary<string, decimal>();

        public StoreServer(string prefix, string usersFile, string releaseDirectory)
        {
            if (!prefix.StartsWith("http://127.0.0.1:") || !prefix.EndsWith("/")) throw new ArgumentException("the prefix must be http://127.0.0.1:PORT/", "prefix");
            this.prefix = prefix;
            if (releaseDirectory != null) this.releaseDirectory = Path.GetFullPath(releaseDirectory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (usersFile != null)
            {
                foreach (string line in File.ReadAllLines(usersFile))
                {
                    string[] parts = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length == 2) passwords[parts[0]] = parts[1];
                }
            }
            Messages = new List<JObject>();
        }

        /// <summary>
        /// Every app message received (App, MID, MsgType, MsgData), in order.
        /// </summary>
        public List<JObject> Messages { get; private set; }

        public void Start()
        {
            listener.Prefixes.Add(prefix);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Sets a user's balance. Only a test calls this; nothing else tops an account up.
        /// </summary>
        public void SetBalance(string username, decimal balance)
        {
            lock (balances) balances[username] = balance;
        }

        public void Dispose()
        {
            listener.Close();
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                byte[] answer = null;
                try
                {
                    answer = Handle(context);
                }
                catch (Exception e)
                {
                    Console.WriteLine("error: " + e.Message);
                    context.Response.StatusCode = 500;
                }
                try
                {
                    if (answer != null) context.Response.OutputStream.Write(answer, 0, answer.Length);
                    context.Response.Close();
                }
                catch (Exception e)
                {
                    Console.WriteLine("error: " + e.Message);
                }
            }
        }

        /// <summary>
        /// The answer's bytes, or null with the status set when there is none.
        /// </summary>
        private byte[] Handle(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath.Substring(new Uri(prefix).AbsolutePath.Length);
            if (context.Request.HttpMethod == "GET" && path.StartsWith("files/"))
            {
                string file = releaseDirectory == null ? null : Path.GetFullPath(releaseDirectory + Uri.UnescapeDataString(path.Substring(6)));
                Console.WriteLine("GET " + path);
                if (file == null || !file.StartsWith(releaseDirectory) || !File.Exists(file))
                {
                    context.Response.StatusCode = 404;
                    return null;
                }
                return File.ReadAllBytes(file);
            }
            else
            {
                MemoryStream body = new MemoryStream();
                context.Request.InputStream.CopyTo(body);
                byte[] bytes = body.ToArray();
                int code = BitConverter.ToInt32(bytes, 0);
                JObject request = JObject.Parse(Encoding.UTF8.GetString(Crypt(false, bytes, 4)));
                string text = JsonConvert.SerializeObject(Answer(code, request));
                request.Remove("Password");
                Console.WriteLine(code + " " + request.ToString(Formatting.None) + " -> " + text);
                return Crypt(true, Encoding.UTF8.GetBytes(text), 0);
            }
        }

        private object Answer(int code, JObject request)
        {
            switch (code)
            {
                case 100:
                    return new { Update = FindUpdate((string)request["Version"]) };
                case 101:
                    return new { Error = -2 };
                case 102:
                    Messages.Add(request);
                    return new { Response = request["MsgType"] + ": " + request["MsgData"] };
                case 200:
                    return new { Balance = Pay(request, 0) };
                case 201:
                    return new { Balance = Pay(request, (decimal)request["Amount"]) };
                default:
                    throw new NotSupportedException("request " + code);
            }
        }

        /// <summary>
        /// Takes the amount from the user's balance and gives what is left: -2 for a wrong user or
        /// password, -3 when the amount is over the balance, -1 for a negative amount.
        /// </summary>
        private decimal Pay(JObject request, decimal amount)
        {
            string username = (string)request["Username"], password;
            if (username == null || !passwords.TryGetValue(username, out password) || password != (string)request["Password"]) return -2;
            if (amount < 0) return -1;
            lock (balances)
            {
                decimal balance;
                balances.TryGetValue(username, out balance);
                if (amount > balance) return -3;
                return balances[username] = balance - amount;
            }
        }

        private object FindUpdate(string version)
        {
            if (releaseDirectory == null) return null;
            string releaseFile = releaseDirectory + "release.txt";
            string[] release = File.ReadAllLines(releaseFile);
            if (ParseVersion(release[0]) <= ParseVersion(version)) return null;
            return new
            {
                Version = release[0],
                IsMust = bool.Parse(release[1]),
                Description = string.Join("\n", release.Skip(2)),
                ReleaseTime = File.GetLastWriteTime(releaseFile),
                Files = Directory.GetFiles(releaseDirectory, "*", SearchOption.AllDirectories).Where(f => f != releaseFile).Select(f =>
                {
                    string relative = f.Substring(releaseDirectory.Length);
                    byte[] bytes = File.ReadAllBytes(f);
                    return new { Path = relative, MD5 = BitConverter.ToString(MD5.Create().ComputeHash(bytes)).Replace("-", ""), Size = bytes.Length, DownloadUrl = prefix + "files/" + Uri.EscapeDataString(relative) };
                }).ToArray()
            };
        }

        // "1.0.0+commit" compares as 1.0.0; text that is no version compares as 0.0.
        private static Version ParseVersion(string text)
        {
            Version version;
            return Version.TryParse((text ?? "").Split('+', '-')[0], out version) ? version : new Version(0, 0);
        }

        private static byte[] Crypt(bool encrypt, byte[] data, int offset)
        {
            using (DES des = new DESCryptoServiceProvider())
            using (ICryptoTransform transform = encrypt ? des.CreateEncryptor(Key, IV) : des.CreateDecryptor(Key, IV))
            {
                return transform.TransformFinalBlock(data, offset, data.Length - offset);
            }
        }

        public static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("usage: mono StoreServer.exe http://127.0.0.1:PORT/ [users.txt] [release folder]");
                return;
            }
            StoreServer server = new StoreServer(args[0], args.Length > 1 ? args[1] : null, args.Length > 2 ? args[2] : null);
            server.Start();
            Console.WriteLine("store stand-in listening on " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
