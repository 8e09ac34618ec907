/*
 * Test helpers: an HTTP server on a free loopback port that answers from an in-memory map of paths
 * on a background task, and a zlib compress wrapper that packs files the way an upgrade server
 * serves them. Tests in this assembly run one at a time, because they share the config file and
 * the test folder.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests
{
    /// <summary>
    /// An HTTP server on 127.0.0.1 that serves the bytes put into Files by path, and 404 for others.
    /// </summary>
    public sealed class TestServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        /// <summary>
        /// Keyed by absolute path, such as /AppList.xml; Serve reads it under a lock on the
        /// dictionary.
        /// </summary>
        public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();

        /// <summary>
        /// Called with each request's path before the answer is sent.
        /// </summary>
        public Action<string> BeforeReply;

        public TestServer()
        {
            Url = "http://127.0.0.1:" + FreePort();
            _listener.Prefixes.Add(Url + "/");
            _listener.Start();
            Task.Run(() => Serve());
        }

        public string Url { get; private set; }

        /// <summary>
        /// Port 0 makes the OS choose a free port, and stopping the listener releases that port for
        /// HttpListener.
        /// </summary>
        public static int FreePort()
        {
            var tcp = new TcpListener(IPAddress.Loopback, 0);
            tcp.Start();
            int port = ((IPEndPoint)tcp.LocalEndpoint).Port;
            tcp.Stop();
            return port;
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                // GetContext throws once Dispose closes the listener, which ends the loop.
                try { context = _listener.GetContext(); }
                catch (Exception) { return; }
                byte[] body;
                lock (Files)
                {
                    Files.TryGetValue(context.Request.Url.AbsolutePath, out body);
                }
                // This runs on the serving loop before the status is set, so a callback that waits
                // delays this reply and every later request to this server.
                BeforeReply?.Invoke(context.Request.Url.AbsolutePath);
                context.Response.StatusCode = body == null ? 404 : 200;
                if (body != null)
                    context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }

        [DllImport("libz.so.1")]
        private static extern int compress(byte[] dest, ref UIntPtr destLen, byte[] source, UIntPtr sourceLen);

        /// <summary>
        /// Packs data as a server does: with zlib's own compress.
        /// </summary>
        public static byte[] ZLibCompress(byte[] data)
        {
            // Leaves room above the input size for data that does not shrink; for example, 1000
            // bytes get a 1074-byte buffer.
            var packed = new byte[data.Length + data.Length / 100 + 64];
            var size = new UIntPtr((uint)packed.Length);
            // compress returns 0 on success and replaces size with the packed length, and the
            // array is then cut to that length.
            Assert.Equal(0, compress(packed, ref size, data, new UIntPtr((uint)data.Length)));
            Array.Resize(ref packed, (int)size.ToUInt32());
            return packed;
        }
    }
}
