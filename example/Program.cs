// Plays the part of the hosting window, which can't run here: does what a page's script would do
// with the objects that it is handed. Usage: mono Example.exe <url> [<key> <value>]
using System;
using System.Threading;
using Leaf.WebClient;

namespace Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            WebConsole console = WebConsole.Instance();

            ManualResetEvent loaded = new ManualResetEvent(false);
            XMLHttpRequest xhr = (XMLHttpRequest)XMLHttpRequest.Instance().constructor().Target;
            xhr.open("GET", args[0]);
            xhr.onload = new Action<object, object>((sender, arg) => loaded.Set());
            xhr.send();
            loaded.WaitOne();
            console.log("status {0}", new object[] { xhr.status });
            console.log(xhr.responseText);

            if (args.Length > 2)
            {
                RmHttpClient client = RmHttpClient.Instance;
                client.Start();
                client.SetHashItem(args[1], args[2]);
                client.SetPeerAlias(args[1], args[2]);
                console.log("hash item {0}, peer alias {1}", new object[] { client.GetHashItem(args[1]), client.GetPeerAlias(args[1]) });
                console.log("HTTP port {0}, HTTPS port {1}", new object[] { client.HttpPort, client.HttpsPort });
                client.Stop();
                client.Dispose();
            }
        }
    }
}
