using Syravan;
using System.IO.Compression;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Windows;

namespace GalleZo
{
    /// <summary>
    /// Pairs a store id with a client or server id, so one key names a machine across all stores.
    /// </summary>
    public class WmscId
    {
        public string id0, id1;

        public WmscId(string id0, string id1)
        {
            this.id0 = id0;
            this.id1 = id1;
        }

        public WmscId(Client client)
        {
            id0 = client.store._id;
            id1 = client._id;
        }

        public WmscId(Server server)
        {
            id0 = server.store._id;
            id1 = server._id;
        }

        /// <summary>
        /// Formats as "storeId_itemId", e.g. store "s1" and client "c7" give "s1_c7".
        /// </summary>
        public override string ToString()
        {
            return $"{id0}_{id1}";
        }
    }
}
