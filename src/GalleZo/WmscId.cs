/*
 * Pairs a store id with a machine id, given directly or read from a Client's or Server's own _id
 * and its store's _id, and renders the pair as one underscore-joined string.
 */
using Syravan;
using System.IO.Compression;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Windows;

namespace GalleZo
{
    public class WmscId
    {
        public string storeId, machineId;

        public WmscId(string storeId, string machineId)
        {
            this.storeId = storeId;
            this.machineId = machineId;
        }

        /// <summary>
        /// Needs client.store to be set; a null store throws here.
        /// </summary>
        public WmscId(Client client)
        {
            storeId = client.store._id;
            machineId = client._id;
        }

        public WmscId(Server server)
        {
            storeId = server.store._id;
            machineId = server._id;
        }

        /// <summary>
        /// Formats as "storeId_machineId", e.g. store "s1" and client "c7" give "s1_c7".
        /// </summary>
        public override string ToString()
        {
            return $"{storeId}_{machineId}";
        }
    }
}
