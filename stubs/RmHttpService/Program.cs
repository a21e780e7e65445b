// Stand-in for the RmHttpService server, a separate program that these machines lack.
// It serves BaseRmLeafHttpService over IPC at ipc://{ServiceNamespace}/{HttpServiceName}
// (LeafComService.Properties.Settings), keeps peer aliases and hash items in memory and reports
// the HTTP and HTTPS ports given on its command line: RmHttpService.exe <httpPort> <httpsPort>
namespace RmHttpService
{
    using System;
    using System.Collections;
    using System.Collections.Concurrent;
    using System.Runtime.Remoting;
    using System.Runtime.Remoting.Channels;
    using System.Runtime.Remoting.Channels.Ipc;
    using System.Threading;
    using LeafComService.Properties;
    using LeafLite.Model.utils.rtd;

    public class RmLeafHttpService : BaseRmLeafHttpService
    {
        readonly ConcurrentDictionary<string, string> aliases = new ConcurrentDictionary<string, string>();
        readonly ConcurrentDictionary<string, string> items = new ConcurrentDictionary<string, string>();
        readonly int httpPort;
        readonly int httpsPort;

        public RmLeafHttpService(int httpPort, int httpsPort)
        {
            this.httpPort = httpPort;
            this.httpsPort = httpsPort;
        }

        // Served until the program stops, not for a lease's time
        public override object InitializeLifetimeService()
        {
            return null;
        }

        public override void SetPeerAlias(string key, string alias)
        {
            this.aliases[key] = alias;
        }

        public override string GetPeerAlias(string key)
        {
            string alias;
            return this.aliases.TryGetValue(key, out alias) ? alias : string.Empty;
        }

        public override void SetHashItem(string key, string value)
        {
            this.items[key] = value;
        }

        public override string GetHashItem(string key)
        {
            string value;
            return this.items.TryGetValue(key, out value) ? value : string.Empty;
        }

        public override void RemoveHashItem(string key)
        {
            string value;
            this.items.TryRemove(key, out value);
        }

        public override int HttpPort
        {
            get { return this.httpPort; }
        }

        public override int HttpsPort
        {
            get { return this.httpsPort; }
        }

        public override bool IsReady
        {
            get { return true; }
        }
    }

    public static class Program
    {
        public static void Serve(int httpPort, int httpsPort)
        {
            Hashtable configuration = new Hashtable();
            configuration["portName"] = Settings.Default.ServiceNamespace;
            ChannelServices.RegisterChannel(new IpcChannel(configuration, null, null), false);
            RemotingServices.Marshal(new RmLeafHttpService(httpPort, httpsPort), Settings.Default.HttpServiceName);
        }

        public static void Main(string[] args)
        {
            Serve(int.Parse(args[0]), int.Parse(args[1]));
            Console.WriteLine("RmHttpService serving at ipc://{0}/{1}", Settings.Default.ServiceNamespace, Settings.Default.HttpServiceName);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
