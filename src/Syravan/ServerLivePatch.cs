/*
 * Holds one server's live patch status: the current AppData, the ids of its apps and a message.
 * appIcon16 and appDatas look those ids up in App.appDataMap on every read. Once that map is
 * replaced they show the new entries, and ids missing from it are skipped.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using GalleZo;

namespace Syravan
{
    public class ServerLivePatch : INotifyPropertyChanged
    {
        public AppData appData { get; set; } = new AppData();
        public ushort[] appDataIds { get; set; } = Array.Empty<ushort>();
        /// <summary>
        /// Set by the ServerLive.patch setter when this object is assigned to it.
        /// </summary>
        public ServerLive live;
        public string? message { get; set; }
        public BitmapImage? appIcon16 { get { return App.appDataMap.TryGetValue(appData.id, out var current) ? current.icon16 : null; } }
        public AppData[] appDatas { get { return appDataIds.Select(i => App.appDataMap.TryGetValue(i, out var appData) ? appData : null).OfType<AppData>().ToArray(); } }

        public event PropertyChangedEventHandler? PropertyChanged;

        public void changed(string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        public void changedAll()
        {
            changed(null);
        }
    }
}
