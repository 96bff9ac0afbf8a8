/*
 * Holds a recovery server's volume caches and relays change notices to them. has() is true only
 * when at least one cache holds bytes, and a null or empty list gives false. changedAll raises a
 * change for all properties on the recovery object and then on each cache, passing the timer down.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Microsoft.Win32.SafeHandles;
using norveRio;
using System.ComponentModel;

namespace Syravan
{
    public class ServerRecovery : INotifyPropertyChanged
    {
        public List<VolumeCache>? volumeCaches { get; set; }

        public bool has()
        {
            // Comparing with true turns the null from a missing list into false.
            return volumeCaches?.Any(i => i.has()) == true;
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        public void changed(string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        public void changedAll(long timer)
        {
            changed(null);
            // A null list is skipped. Only an existing list with entries is walked.
            if (volumeCaches?.Count > 0)
            {
                foreach (var i in volumeCaches)
                    i.changedAll(timer);
            }
        }
    }

    /// <summary>
    /// One volume cache of a recovery server, as the channel reports it.
    /// </summary>
    public class VolumeCache : INotifyPropertyChanged
    {
        /// <summary>
        /// Bytes the cache holds; the cache has content when this is above 0.
        /// </summary>
        public long usedSize { get; set; }
        /// <summary>
        /// Formatted again from usedSize on every read.
        /// </summary>
        public string usedSizeStr => wCommon.byteSizeToString(usedSize);

        public bool has()
        {
            return usedSize > 0;
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        public void changed(string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        public void changedAll(long timer)
        {
            changed(null);
        }
    }
}
