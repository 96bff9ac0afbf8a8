using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.Concurrent;
using System.Windows;
using System.ComponentModel;

namespace Syravan
{
    /// <summary>
    /// What a server machine reports while connected. There is one object per machine, kept in a
    /// cache keyed by WmscId, so every Server object of that machine reads the same state; the
    /// channel fills it.
    /// </summary>
    public class ServerLive : INotifyPropertyChanged
    {
        private static readonly ConcurrentDictionary<string, ServerLive> map = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Never null: the first call for a machine creates its entry.
        /// </summary>
        public static ServerLive get(GalleZo.WmscId id)
        {
            return map.GetOrAdd(id.ToString(), _ => new ServerLive());
        }

        public bool isOnline { get; set; }
        /// <summary>
        /// wCommon.getTimerMsLong() of the last status that named this machine.
        /// </summary>
        public long timer;
        private List<GalleZo._Patch.PatchWindow>? _patchWindows;
        /// <summary>
        /// Open PatchWindows of this server; they add and remove themselves under lock. Made on
        /// first use, so a ServerLive can exist where the window types are not loaded.
        /// </summary>
        public List<GalleZo._Patch.PatchWindow> patchWindows => System.Threading.LazyInitializer.EnsureInitialized(ref _patchWindows);

        private ServerLivePatch? _patch;
        /// <summary>
        /// Setting it also points the patch back at this object.
        /// </summary>
        public ServerLivePatch? patch
        {
            get { return _patch; }
            set
            {
                _patch = value;
                if (value != null)
                    value.live = this;
            }
        }
        public ServerRecovery? recovery { get; set; }
        public ServerLiveNat? nat { get; set; }

        public event PropertyChangedEventHandler? PropertyChanged;
        public void changed(string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        /// <summary>
        /// A machine no status has named for 5 s counts as offline. Callers pass either timer form,
        /// so only the low 32 bits are compared.
        /// </summary>
        public void changedAll(long timer)
        {
            if (isOnline && unchecked((int)timer - (int)this.timer) > 5000)
                isOnline = false;
            changed(null);
            patch?.changedAll();
            recovery?.changedAll(timer);
            nat?.changedAll();
        }
    }

    /// <summary>
    /// Live view of address mappings; changedAll raises a null-name change on this object and then
    /// on every mapping, so bindings re-read all computed strings at once.
    /// </summary>
    public class ServerLiveNat : INotifyPropertyChanged
    {
        public Mapping[] mappings { get; set; } = Array.Empty<Mapping>();

        /// <summary>
        /// Holds raw counters and rates; every *Str property is derived on read, so after setting
        /// fields callers must raise changed for the bindings to refresh.
        /// </summary>
        public class Mapping : INotifyPropertyChanged
        {
            public uint activeTcp { get; set; }
            public uint activeUdp { get; set; }
            public ulong privateRxBps { get; set; }
            /// <summary>
            /// The rate is clamped to long.MaxValue before the cast, because byteSizeToString takes
            /// a long and a larger ulong would wrap to a negative size.
            /// </summary>
            public string privateRxSpeedStr { get { return $"R: {norveRio.wCommon.byteSizeToString((long)Math.Min(privateRxBps, (ulong)long.MaxValue))}/s"; } }
            public ulong privateTxBps { get; set; }
            public string privateTxSpeedStr { get { return $"S: {norveRio.wCommon.byteSizeToString((long)Math.Min(privateTxBps, (ulong)long.MaxValue))}/s"; } }
            public string privateAlias { get; set; }
            public string mappingStr { get { return $"{privateAlias} ↔ {publicAlias}"; } }
            public uint publicIpv4 { get; set; }
            /// <summary>
            /// An address of zero means none is assigned and shows as "-".
            /// </summary>
            public string publicIpv4Str { get { return publicIpv4 != 0 ? norveRio.wCommon.ipUIntToString(publicIpv4) : "-"; } }
            public ulong publicRxBps { get; set; }
            public string publicRxSpeedStr { get { return $"R: {norveRio.wCommon.byteSizeToString((long)Math.Min(publicRxBps, (ulong)long.MaxValue))}/s"; } }
            public ulong publicTxBps { get; set; }
            public string publicTxSpeedStr { get { return $"S: {norveRio.wCommon.byteSizeToString((long)Math.Min(publicTxBps, (ulong)long.MaxValue))}/s"; } }
            public string publicAlias { get; set; }
            public bool running { get; set; }
            public string sessionCountStr { get { return $"TCP: {activeTcp}  UDP: {activeUdp}"; } }
            public event PropertyChangedEventHandler PropertyChanged;
            /// <summary>
            /// A null property name tells WPF that every property changed.
            /// </summary>
            public void changed(string propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
            public void changedAll()
            {
                changed(null);
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public void changed(string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        public void changedAll()
        {
            changed(null);
            foreach (var i in mappings)
                i.changedAll();
        }
    }

    /// <summary>
    /// Stored mapping settings between private and public interfaces.
    /// </summary>
    public class ServerNat
    {
        public List<Mapping> mappings { get; set; } = new List<Mapping>();

        public class Mapping
        {
            public bool enabled { get; set; }
            public string privateNic { get; set; }
            public string publicNic { get; set; }
        }
    }
}
