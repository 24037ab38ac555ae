/*
 * Test-only HTTP server on loopback that serves byte arrays from Files by path and records each
 * requested path in order. It also provides helpers to build ZIPs, create temp folders and wait
 * for an Updater to stop. Tests fill Files before starting the updater, read Requests after Wait
 * returns, and dispose the server to stop listening.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace EltaVik.Tests
{
    /// <summary>測試用的更新伺服器：127.0.0.1 上的 HttpListener，提供 Files 裡的檔案並記下請求過的檔名。</summary>
    public class TestServer : IDisposable
    {
        public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        public readonly List<string> Requests = new List<string>();
        public readonly string Url;
        private readonly HttpListener _listener = new HttpListener();

        public TestServer()
        {
            // Binding to port 0 lets the OS pick a free port; the probe is stopped so that
            // HttpListener can take the same port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = string.Format("http://127.0.0.1:{0}/", port);
            _listener.Prefixes.Add(Url);
            _listener.Start();
            // Each callback re-arms BeginGetContext before handling its own request, so later
            // requests keep being accepted. Once the listener is closed, EndGetContext throws and
            // the chain ends.
            _listener.BeginGetContext(OnRequest, null);
        }

        private void OnRequest(IAsyncResult ar)
        {
            HttpListenerContext ctx;
            try { ctx = _listener.EndGetContext(ar); _listener.BeginGetContext(OnRequest, null); }
            catch { return; }
            // "/p1.zip" becomes "p1.zip", the same key form used in Files and Requests.
            string name = ctx.Request.Url.AbsolutePath.TrimStart('/');
            // Locked because callbacks can run concurrently on pool threads.
            lock (Requests) Requests.Add(name);
            byte[] body;
            if (Files.TryGetValue(name, out body))
            {
                ctx.Response.ContentType = name.EndsWith(".txt") ? "text/plain" : "application/octet-stream";
                ctx.Response.ContentLength64 = body.Length;
                ctx.Response.OutputStream.Write(body, 0, body.Length);
            }
            else ctx.Response.StatusCode = 404;
            // Closing the response sends it; an unknown name goes out as 404 with an empty body.
            ctx.Response.Close();
        }

        public void Dispose() { _listener.Close(); }

        /// <summary>做一個 ZIP：名稱、內容、名稱、內容…</summary>
        public static byte[] Zip(Encoding nameEncoding, params string[] nameThenText)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                // Passing true keeps ms open after the archive is disposed. Disposing the archive
                // writes the central directory, so ToArray must run after this block. A null
                // encoding leaves the archive's default name encoding in place.
                using (ZipArchive zip = new ZipArchive(ms, ZipArchiveMode.Create, true, nameEncoding))
                {
                    // Arguments come in pairs, name then content; an odd count throws when the
                    // content is read past the end.
                    for (int i = 0; i < nameThenText.Length; i += 2)
                    {
                        using (StreamWriter w = new StreamWriter(zip.CreateEntry(nameThenText[i]).Open()))
                            w.Write(nameThenText[i + 1]);
                    }
                }
                return ms.ToArray();
            }
        }

        public static string TempDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "eltavik-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>等背景執行緒做完</summary>
        public static void Wait(Updater updater)
        {
            // Gives up after 300 checks at 100 ms each, about 30 seconds, and then fails the test
            // if the updater is still running.
            for (int i = 0; i < 300 && updater.Running; i++) Thread.Sleep(100);
            Assert.False(updater.Running);
        }
    }
}
