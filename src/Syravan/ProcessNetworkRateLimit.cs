/*
 * Describes a per-process network rate limit, with a name plus upload and download limits in bytes
 * where 0 means unlimited. The *Str properties show the limits in whole mebibytes. has() reports
 * whether any field is set, and CompareTo orders by name, then upload, then download.
 */
using System;
using System.Windows;
using GalleZo;

namespace Syravan
{
    public class ProcessNetworkRateLimit : IComparable
    {
        public string? name { get; set; }
        public ulong upload { get; set; }
        public ulong download { get; set; }
        /// <summary>
        /// Shifting right by 20 divides by 1,048,576. Example: 5,242,880 shows "5", and any
        /// non-zero value under 1 MiB shows "0".
        /// </summary>
        public string uploadStr { get { return upload > 0 ? $@"{upload >> 20:N0}" : L.i[@"Unlimited"]; } }
        public string downloadStr { get { return download > 0 ? $@"{download >> 20:N0}" : L.i[@"Unlimited"]; } }

        public ProcessNetworkRateLimit clone()
        {
            return new ProcessNetworkRateLimit
            {
                name = name,
                upload = upload,
                download = download
            };
        }

        public bool has()
        {
            return name?.Length > 0 || upload > 0 || download != 0;
        }

        public int CompareTo(object? obj)
        {
            if (obj is not ProcessNetworkRateLimit other)
                return 1;

            // Checks for the same instance before comparing fields.
            if (this == other)
                return 0;

            // A null name sorts before any non-null name.
            var i = string.CompareOrdinal(name, other.name);
            if (i != 0)
                return i;

            i = upload.CompareTo(other.upload);
            if (i != 0)
                return i;

            return download.CompareTo(other.download);
        }
    }
}
