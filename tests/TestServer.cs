/*
 * Runs a local HTTP server for the tests.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace settlers_installer.shared.Tests
{
    // Serves fixed bodies by path on 127.0.0.1 and honours "Range: bytes=N-".
    internal sealed class TestServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly Dictionary<string, byte[]> bodies;

        public TestServer(Dictionary<string, byte[]> bodies)
        {
            this.bodies = bodies;
            Url = $"http://127.0.0.1:{FreePort()}/";
            listener.Prefixes.Add(Url);
            listener.Start();
            Task.Run(Serve);
        }

        public string Url { get; }

        public List<string> Ranges { get; } = new List<string>();

        /// <summary>
        /// Binding to port 0 lets the system pick a free port, which is read and then released for
        /// the caller to use.
        /// </summary>
        public static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private async Task Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    // GetContextAsync throws once Dispose closes the listener, which ends the
                    // loop.
                    context = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                byte[] body = bodies[context.Request.Url.AbsolutePath];
                string range = context.Request.Headers["Range"];
                // Records every request's Range header, or null when there is none, so tests can
                // check what a resume asked for.
                Ranges.Add(range);
                // For example, "bytes=300000-" gives 300000.
                int from = range == null ? 0 : int.Parse(range.Substring("bytes=".Length).TrimEnd('-'));
                // Only a nonzero start gets a 206; "bytes=0-" is answered as a plain 200 with the
                // whole body.
                if (from > 0)
                {
                    context.Response.StatusCode = 206;
                    context.Response.AddHeader("Content-Range", $"bytes {from}-{body.Length - 1}/{body.Length}");
                }
                context.Response.ContentLength64 = body.Length - from;
                try
                {
                    context.Response.OutputStream.Write(body, from, body.Length - from);
                    context.Response.Close();
                }
                catch (Exception)
                {
                    // The client stopped the download.
                }
            }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
