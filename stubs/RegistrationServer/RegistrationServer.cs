// Stand-in for the registration (licence) server that the setup window's Register and Start Trial
// buttons post to (Registrations: POST {base}registerSerialNumber with {"emailAddress",
// "serialNumber","productId"}, POST {base}trialRegistration with {"emailAddress","productId"}).
// It always refuses: each well-formed request is answered 200 with the request and an "error"
// message, as the client reads a refusal, and no token is ever made. Other requests get 400 or
// 404. It listens on 127.0.0.1 only.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace RegistrationServer
{
    public class Server : IDisposable
    {
        readonly HttpListener listener = new HttpListener();

        public Server(int port)
        {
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
                var path = context.Request.Url.AbsolutePath.Trim('/');
                bool trial = path == "trialRegistration";
                if (context.Request.HttpMethod != "POST" || !(trial || path == "registerSerialNumber"))
                {
                    response.StatusCode = 404;
                }
                else
                {
                    JObject request;
                    using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                        request = JObject.Parse(reader.ReadToEnd());

                    var email = (string)request["emailAddress"];
                    var serial = (string)request["serialNumber"];
                    if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace((string)request["productId"]) || (!trial && string.IsNullOrWhiteSpace(serial)))
                    {
                        response.StatusCode = 400;
                    }
                    else
                    {
                        request["error"] = trial
                            ? $"A trial cannot be started for {email}: this registration server issues no licences."
                            : $"Serial number {serial} cannot be registered for {email}: this registration server issues no licences.";
                        Console.WriteLine($"Refused {path} for {email}");
                        var body = Encoding.UTF8.GetBytes(request.ToString());
                        response.StatusCode = 200;
                        response.ContentType = "application/json";
                        response.OutputStream.Write(body, 0, body.Length);
                    }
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
        /// RegistrationServer.exe port: serves until stopped.
        /// </summary>
        public static void Main(string[] args)
        {
            var port = args.Length > 0 ? int.Parse(args[0]) : 18103;
            using (var server = new Server(port))
            {
                server.Start();
                Console.WriteLine($"Registration server on http://127.0.0.1:{port}/ (refuses every request)");
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
