/*
 * Connects this process to a .NET Remoting service over an IPC channel and forwards peer alias,
 * key/value hash item and port requests to it. The constructor runs once through Instance. It
 * registers an IpcChannel with random names and registers BaseRmLeafHttpService as a well-known
 * client type at serverURI. Start then fetches a proxy into rt and raises the semaphore's IsLocked
 * flag. Each forwarding member does nothing, or returns an empty string, while rt is null;
 * otherwise it polls IsReady first and logs any exception instead of throwing. Stop lowers the
 * flag, and Dispose drops the proxy and unregisters the channel.
 */
namespace Leaf.WebClient
{
    using System;
    using System.Collections;
    using System.Net;
    using System.Runtime.Remoting;
    using System.Runtime.Remoting.Channels;
    using System.Runtime.Remoting.Channels.Ipc;
    using System.Security.Principal;
    using System.Threading;
    using System.Windows.Forms;
    using LeafComService.Properties;
    using LeafLite.Model;
    using LeafLite.Model.utils;
    using LeafLite.Model.utils.rtd;

    /// <summary>
    /// Marshaling client for RmHttpService-RT Server
    /// </summary>
    public class RmHttpClient : IDisposable
    {
        #region Variables

        /// <summary>
        /// Upper bound on IsReady polling: with the 1000 ms timeout every caller passes, a service
        /// that keeps throwing delays a call by about 60 × 1000 ms = 60 s.
        /// </summary>
        const int maxattempt = 60;
        private static RmHttpClient instance = null;

        BaseRmLeafHttpService rt = null;
        /// <summary>
        /// Both the type registration and Activator.GetObject use this URI, so it has to match the
        /// IPC port name and object URI the server publishes.
        /// </summary>
        string serverURI = string.Format("ipc://{0}/{1}",
            LeafComService.Properties.Settings.Default.ServiceNamespace,
            LeafComService.Properties.Settings.Default.HttpServiceName);

        /// <summary>
        /// Start sets IsLocked to true and Stop sets it to false; IsReady only polls while it is
        /// true.
        /// </summary>
        Locker semaphore = new Locker(true);
        IpcChannel client = null;

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// Reached only through Instance, so the channel and client type are registered once per
        /// process.
        /// </summary>
        protected RmHttpClient()
        {
            // Resolve the account name of the "Everyone" group
            SecurityIdentifier SecurityID = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
            // authorizedGroup takes an account name, and Translate yields the localized name of
            // the world SID, so the channel admits connections from any user on the machine.
            NTAccount Account = SecurityID.Translate(typeof(NTAccount)) as NTAccount;

            // Configure IPC
            Hashtable configuration = new Hashtable();

            // Fresh hyphen-free GUIDs give the channel and its pipe unique names, so registering
            // does not collide with another channel of the same name in this process or another
            // pipe on the machine.
            configuration["name"] = Guid.NewGuid().ToString().Replace("-", "");
            configuration["portName"] = Guid.NewGuid().ToString().Replace("-", "");
            configuration["typeFilterLevel"] = "Low";
            configuration["authorizedGroup"] = Account.Value;
            configuration["exclusiveAddressUse"] = false;
            configuration["clientConnectionLimit"] = 100;
            configuration["connectionTimeout"] = -1;
            configuration["retryCount"] = 10;



            // The formatter sinks take only typeFilterLevel: Mono's refuse any other key
            Hashtable formatter = new Hashtable();
            // The formatter sinks get the same filter level as the channel, so both sides apply
            // one deserialization rule.
            formatter["typeFilterLevel"] = configuration["typeFilterLevel"];

            // Create an IpcChannel with the given properties. 
            client = new IpcChannel(configuration,
                    new BinaryClientFormatterSinkProvider(formatter, null) /* IClientChannelSinkProvider */,
                    new BinaryServerFormatterSinkProvider(formatter, null) /* IServerChannelSinkProvider */);

            // Register the client channel.
            ChannelServices.RegisterChannel(client, false);

            // Register as client for remote object.
            WellKnownClientTypeEntry remoteType = new WellKnownClientTypeEntry(
                typeof(BaseRmLeafHttpService), serverURI);

            // After this, creating a BaseRmLeafHttpService in this process yields a proxy to
            // serverURI rather than a local object.
            RemotingConfiguration.RegisterWellKnownClientType(remoteType);
        }

        ~RmHttpClient()
        {
            // Dispose swallows its own exceptions, so running it from the finalizer thread cannot
            // raise one there.
            Dispose();
        }

        #endregion

        #region Members

        public static RmHttpClient Instance
        {
            get
            {
                // First access runs the constructor and its registrations; every later access
                // returns the same object.
                if (instance == null)
                {
                    instance = new RmHttpClient();
                }

                return instance;
            }
        }

        #endregion

        #region Methods

        public bool Start()
        {
            try
            {
                // GetObject only builds a proxy and does not contact the server, so a non-null
                // result does not prove the service is running; connection failures appear on the
                // first real call, which IsReady retries.
                rt = (BaseRmLeafHttpService)Activator.GetObject(typeof(BaseRmLeafHttpService), serverURI);

                if (rt != null)
                {
                    semaphore.IsLocked = true;
                    return true;
                }
                return false;
            }
            catch (Exception e)
            {
                Configuration.ToConsole("IRmLeafHttpService.InitializeRmHttpService instance, Exception: {0}", e.Message);
                return false;
            }
        }

        public void Stop()
        {
            // With the flag down, IsReady returns false at once without contacting the service,
            // but forwarding calls still go to rt if it is set.
            semaphore.IsLocked = false;
        }

        public void SetPeerAlias(string key, string alias)
        {
            try
            {
                if (rt != null)
                {
                    // Blocks until the service answers its IsReady property or 60 one-second
                    // attempts are spent; the call below runs in either case, and any exception it
                    // raises is logged by the catch.
                    IsReady(1000);
                    rt.SetPeerAlias(key, alias);
                }
            }
            catch (Exception e)
            {
                Configuration.ToConsole("RmHttpClient.SetPeerAlias, Exception: {0}", e.Message);
            }
        }

        public string GetPeerAlias(string key)
        {
            try
            {
                if (rt != null)
                {
                    IsReady(1000);
                    return rt.GetPeerAlias(key);
                }
            }
            catch (Exception e)
            {
                Configuration.ToConsole("RmHttpClient.GetPeerAlias, Exception: {0}", e.Message);
            }

            // Returned both when Start has not produced a proxy and when the remote call threw.
            return string.Empty;
        }

        public void SetHashItem(string key, string value)
        {
            try
            {
                if (rt != null)
                {
                    IsReady(1000);
                    rt.SetHashItem(key, value);
                }
            }
            catch (Exception e)
            {
                Configuration.ToConsole("RmHttpClient.SetHashItem, Exception: {0}", e.Message);
            }
        }

        public string GetHashItem(string key)
        {
            try
            {
                if (rt != null)
                {
                    IsReady(1000);
                    return rt.GetHashItem(key);
                }
            }
            catch (Exception e)
            {
                Configuration.ToConsole("RmHttpClient.GetHashItem, Exception: {0}", e.Message);
            }

            return string.Empty;
        }

        public void RemoveHashItem(string key)
        {
            try
            {
                if (rt != null)
                {
                    IsReady(1000);
                    rt.RemoveHashItem(key);
                }
            }
            catch (Exception e)
            {
                Configuration.ToConsole("RmHttpClient.RemoveHashItem, Exception: {0}", e.Message);
            }

        }

        public string HttpPort
        {

            get
            {
                try
                {
                    if (rt != null)
                    {
                        IsReady(1000);
                        // The remote port value is converted to text; the empty string below
                        // stands for no proxy or a failed call.
                        return rt.HttpPort.ToString();
                    }
                }
                catch (Exception e)
                {
                    Configuration.ToConsole("RmHttpClient.HttpPort, Exception: {0}", e.Message);
                }

                return "";
            }
        }

        public string HttpsPort
        {

            get
            {
                try
                {
                    if (rt != null)
                    {
                        IsReady(1000);
                        return rt.HttpsPort.ToString();
                    }
                }
                catch (Exception e)
                {
                    Configuration.ToConsole("RmHttpClient.HttpsPort, Exception: {0}", e.Message);
                }

                return "";
            }
        }
        /// <summary>
        /// Check whether is ready, wait until is ready and make attempt.
        /// </summary>
        internal bool IsReady(int timeout)
        {

            // The first attempt that does not throw returns the service's own readiness value.
            // Each throw pumps the Windows message queue, so a UI thread keeps responding, then
            // sleeps timeout ms and retries. The method returns false when the attempts run out or
            // IsLocked is false.
            int attempt = 0;
            while (attempt < maxattempt && semaphore.IsLocked == true)
            {
                try
                {
                    return rt.IsReady;
                }
                catch
                {
                    Application.DoEvents();
                    Thread.Sleep(timeout);
                    attempt++;

                    continue;
                }
            }
            return false;
        }

        public void Dispose()
        {
            try
            {
                if (rt != null)
                {
                    // Only the local proxy reference is dropped; nothing is sent to the remote
                    // object.
                    rt = null;
                }

                if (client != null)
                {
                    // Unregistering releases the channel's name and pipe, so they can be
                    // registered again.
                    ChannelServices.UnregisterChannel(client);
                    client = null;
                }
            }
            catch
            {
            }
        }
        #endregion
    }
}
