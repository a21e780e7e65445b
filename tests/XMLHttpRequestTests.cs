/*
 * Each test instance starts an HttpListener on a free loopback port, with a background thread that
 * echoes every request back. Dispose closes the listener, and that also ends the thread. The tests
 * cover synchronous and asynchronous sends, event listeners, reuse of one request object, the
 * cookies and host kept by Session, and misuse that throws.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace Leaf.WebClient.Tests
{
    /// <summary>
    /// XMLHttpRequest as a script uses it, against an HttpListener on 127.0.0.1.
    /// A .NET delegate stands for a script callback.
    /// </summary>
    public class XMLHttpRequestTests : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        readonly string url;

        public XMLHttpRequestTests()
        {
            // Port 0 lets the OS pick a free port. The TcpListener is stopped at once so the
            // HttpListener can bind that same port.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            url = "http://127.0.0.1:" + port;
            // HttpListener prefixes must end with a slash.
            listener.Prefixes.Add(url + "/");
            listener.Start();
            // A background thread cannot keep the test process alive.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            // Closing the listener makes the pending GetContext throw, and Serve returns.
            listener.Close();
        }

        // Answers "<method> <path> <body> <X-Test>", and the Cookie header at /who;
        // /login sets a cookie, /missing is a 404.
        void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                HttpListenerRequest request = context.Request;
                // An empty body leaves two spaces between the path and the header value, as in
                // "GET /a  h1".
                string body = new StreamReader(request.InputStream).ReadToEnd();
                if (request.Url.AbsolutePath == "/login")
                    context.Response.Headers.Add("Set-Cookie", "sid=42");
                if (request.Url.AbsolutePath == "/missing")
                    context.Response.StatusCode = 404;
                context.Response.Headers.Add("X-Reply", "yes");
                // string.Join treats a missing X-Test header (null) as empty, so "GET /c  " ends
                // with two spaces.
                byte[] reply = System.Text.Encoding.UTF8.GetBytes(string.Join(" ", request.HttpMethod,
                    request.Url.AbsolutePath, body, request.Headers["X-Test"]) +
                    (request.Url.AbsolutePath == "/who" ? " " + request.Headers["Cookie"] : ""));
                context.Response.OutputStream.Write(reply, 0, reply.Length);
                context.Response.Close();
            }
        }

        static void Wait(ManualResetEvent done)
        {
            // Ten seconds bounds the wait, so a callback that never fires fails the test instead
            // of hanging it.
            Assert.True(done.WaitOne(10000), "no callback");
        }

        [Fact]
        public void SynchronousGetAndPost()
        {
            XMLHttpRequest xhr = new XMLHttpRequest();
            xhr.open("GET", url + "/a", false);
            xhr.setRequestHeader("X-Test", "h1");
            xhr.send();
            Assert.Equal(200, xhr.status);
            Assert.Equal("OK", xhr.statusText);
            Assert.Equal("GET /a  h1", xhr.responseText);
            // A full collection runs before the headers are read, so the test shows they are still
            // available afterwards.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            Assert.Equal("yes", xhr.getResponseHeader("X-Reply"));
            Assert.Contains("X-Reply: yes", xhr.getAllResponseHeaders());

            xhr.open("POST", url + "/b", false);
            // The body goes out as UTF-8, so é round-trips. The trailing space shows that the
            // X-Test header set before the earlier open was not carried over.
            xhr.send("pay\u00e9");
            Assert.Equal("POST /b pay\u00e9 ", xhr.responseText);
            Assert.Equal(System.Text.Encoding.UTF8.GetBytes("POST /b pay\u00e9 "), xhr.responseBody);

            // A request that fails keeps nothing of the one before it.
            xhr.open("GET", url + "/missing", false);
            xhr.send();
            Assert.Equal(404, xhr.status);
            // On a 404, responseText is null and responseBody is empty, even though the server
            // sent a body.
            Assert.Null(xhr.responseText);
            Assert.Empty(xhr.responseBody);
            // Nothing listens on port 1 of the loopback address, so the connection fails and
            // status is expected to be 0.
            xhr.open("GET", "http://127.0.0.1:1/", false);
            xhr.send();
            Assert.Equal(0, xhr.status);
        }

        [Fact]
        public void AsynchronousRequestCallsItsListeners()
        {
            ManualResetEvent done = new ManualResetEvent(false);
            string loaded = null;
            XMLHttpRequest xhr = new XMLHttpRequest();
            xhr.open("GET", url + "/c");
            // The listener gets the request as sender, so it can read the response without
            // capturing xhr.
            xhr.onload = new Action<object, object>((sender, arg) => { loaded = ((XMLHttpRequest)sender).responseText; done.Set(); });
            xhr.send();
            Wait(done);
            Assert.Equal("GET /c  ", loaded);

            // onload may send the same object again, as a chain of requests does.
            done.Reset();
            int loads = 0;
            xhr.open("GET", url + "/d");
            // The first onload opens and sends /e on the same object from inside the callback. The
            // second call sees the response from /e.
            xhr.onload = new Action<object, object>((sender, arg) => {
                if (++loads == 1) { xhr.open("GET", url + "/e"); xhr.send(); }
                else { loaded = xhr.responseText; done.Set(); }
            });
            xhr.send();
            Wait(done);
            Assert.Equal("GET /e  ", loaded);

            // A 404 fires onerror and keeps its status; a removed listener is not called.
            done.Reset();
            int errors = 0;
            xhr = new XMLHttpRequest();
            xhr.open("GET", url + "/missing");
            xhr.addEventListener("error", new Action<object, object>((sender, arg) => errors++));
            xhr.addEventListener("readystatechange", new Action<object, object>((sender, arg) => errors += 100));
            // Passing null removes the readystatechange listener added above, so errors never
            // gains 100.
            xhr.removeEventListener("readystatechange", null);
            // The test waits on load and then reads errors, so it relies on error firing before
            // load.
            xhr.addEventListener("load", new Action<object, object>((sender, arg) => done.Set()));
            xhr.send();
            Wait(done);
            Assert.Equal(1, errors);
            Assert.Equal(404, xhr.status);
        }

        [Fact]
        public void SessionKeepsCookiesAndHost()
        {
            XMLHttpRequest xhr = new XMLHttpRequest();
            xhr.open("GET", url + "/login", false);
            xhr.send();
            // Session.Instance keeps the cookie from the Set-Cookie header of /login.
            Assert.Equal("42", Session.Instance.Cookies["sid"].Value);

            Session.Instance.Host = url;
            // With Host set, the relative "/who" resolves against it. The reply is "GET /who" plus
            // two empty fields plus the Cookie header, giving three spaces before "sid=42".
            xhr.open("GET", "/who", false);
            xhr.send();
            Assert.Equal("GET /who   sid=42", xhr.responseText);
        }

        [Fact]
        public void MistakesThrow()
        {
            XMLHttpRequest xhr = new XMLHttpRequest();
            // send before open and status before any send throw InvalidOperationException. open
            // rejects a method it does not know, such as PATCH.
            Assert.Throws<InvalidOperationException>(() => xhr.send());
            Assert.Throws<InvalidOperationException>(() => xhr.status);
            Assert.Throws<ArgumentOutOfRangeException>(() => xhr.open("PATCH", url));
        }

        [Fact]
        public void ConstructorHandsOutAFreshRequest()
        {
            // constructor hands out a WeakReference to a new request that is not the shared
            // Instance.
            WeakReference fresh = XMLHttpRequest.Instance().constructor();
            Assert.IsType<XMLHttpRequest>(fresh.Target);
            Assert.NotSame(XMLHttpRequest.Instance(), fresh.Target);
        }
    }
}
