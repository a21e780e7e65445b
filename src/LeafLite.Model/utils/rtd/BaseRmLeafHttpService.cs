using System;

namespace LeafLite.Model.utils.rtd
{
    /// <summary>
    /// The remote object of the RmHttpService server, as its IPC clients see it.
    /// </summary>
    public abstract class BaseRmLeafHttpService : MarshalByRefObject
    {
        public abstract void SetPeerAlias(string key, string alias);

        public abstract string GetPeerAlias(string key);

        public abstract void SetHashItem(string key, string value);

        public abstract string GetHashItem(string key);

        public abstract void RemoveHashItem(string key);

        public abstract int HttpPort { get; }

        public abstract int HttpsPort { get; }

        public abstract bool IsReady { get; }
    }
}
