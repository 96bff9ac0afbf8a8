/*
 * Holds a sorted set of sync drive characters, and has() reports whether it is non-null and
 * non-empty.
 */
using System.Collections.Generic;

namespace Syravan
{
    public class ClientPatch
    {
        public SortedSet<char> syncDriveSet { get; set; }

        public bool has()
        {
            return syncDriveSet?.Count > 0;
        }
    }
}
