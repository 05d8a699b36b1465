// Stand-in for the support e-mail relay that EmailApi posts to. It takes each posted
// message ({"To","Subject","BodyText"}) and writes it to an outbox folder, one JSON file per
// message, instead of sending it on. It listens on 127.0.0.1 only.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace MailRelay
{
    public class RelayServer : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        readonly string outbox;
        int count;

        public RelayServer(int port, string outboxFolder)
        {
            outbox = outboxFolder;
            Directory.CreateDirectory(outbox);
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        }

        public void Start()
        {
            listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        void Listen()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                Handle(context);
            }
        }

        void Handle(HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                string body;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    body = reader.ReadToEnd();

                var auth = context.Request.Headers["Authorization"];
                var message = JObject.Parse(body);
                if (context.Request.HttpMethod != "POST" || string.IsNullOrWhiteSpace(auth) || string.IsNullOrWhiteSpace((string)message["To"]))
                {
                    response.StatusCode = 400;
                }
                else
                {
                    var n = Interlocked.Increment(ref count);
                    var file = Path.Combine(outbox, $"{DateTime.Now:yyyyMMdd-HHmmss}-{n:0000}.json");
                    File.WriteAllText(file, message.ToString());
                    Console.WriteLine($"Mail to {message["To"]}: {message["Subject"]} -> {file}");
                    response.StatusCode = 200;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Rejected: " + ex.Message);
                response.StatusCode = 400;
            }
            response.Close();
        }

        public void Dispose()
        {
            if (listener.IsListening) listener.Stop();
            listener.Close();
        }

        /// <summary>
        /// MailRelay.exe port outboxFolder: serves until stopped.
        /// </summary>
        public static void Main(string[] args)
        {
            var port = args.Length > 0 ? int.Parse(args[0]) : 18101;
            var folder = args.Length > 1 ? args[1] : "outbox";
            using (var server = new RelayServer(port, folder))
            {
                server.Start();
                Console.WriteLine($"Mail relay on http://127.0.0.1:{port}/, outbox {Path.GetFullPath(folder)}");
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
