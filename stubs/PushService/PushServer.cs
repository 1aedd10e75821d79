// A small stand-in for the push service that the chat plug-ins and the notification step post
// to, which can't be had here. It listens on loopback over HTTP for the POST to
// /api/v1/push/sendpush, un-gzips the batch, prints it (its header lines, then one "os,pushId"
// line for each device), keeps it for tests and answers 200.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace PushService
{
    public class PushServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly List<string[]> _batches = new List<string[]>();

        /// <param name="url">Where to listen, such as http://127.0.0.1:5080/</param>
        public PushServer(string url)
        {
            _listener.Prefixes.Add(url);
        }

        /// <summary>
        /// The lines of each batch received, in order.
        /// </summary>
        public IReadOnlyList<string[]> Batches
        {
            get { lock (_batches) return _batches.ToList(); }
        }

        public void Start()
        {
            _listener.Start();
            Task.Run(Serve);
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception) when (!_listener.IsListening)
                {
                    return;
                }
                Receive(context);
            }
        }

        private void Receive(HttpListenerContext context)
        {
            if (context.Request.HttpMethod != "POST" || context.Request.Url.AbsolutePath != "/api/v1/push/sendpush")
            {
                context.Response.StatusCode = 404;
                context.Response.Close();
                return;
            }

            string text;
            using (var gzip = new GZipStream(context.Request.InputStream, CompressionMode.Decompress))
            using (var reader = new StreamReader(gzip))
                text = reader.ReadToEnd();
            var lines = text.Replace("\r\n", "\n").Split('\n');
            lines = lines.Take(lines.Length - 1).ToArray(); // each line ends with a line break

            Console.WriteLine("push batch:");
            foreach (var line in lines)
                Console.WriteLine("  " + line);
            lock (_batches)
                _batches.Add(lines);

            context.Response.StatusCode = 200;
            context.Response.Close();
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
