using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using K4os.Compression.LZ4;
using norveRio;

namespace GalleZo;

/// <summary>
/// The start: settings, the shared statics and the updater, then the login window.
/// </summary>
public partial class App : Application
{
    public static Setting setting = new Setting();
    public static wEncDec encDec = new wEncDec();
    public static wDomainSet domainSet = new wDomainSet([]);
    /// <summary>
    /// Statuses that mean the domain answered, so no other domain is tried; only 200 is success.
    /// </summary>
    public static readonly HashSet<HttpStatusCode> httpSuccessStatus = [HttpStatusCode.OK, HttpStatusCode.BadRequest, HttpStatusCode.Unauthorized, HttpStatusCode.Forbidden, HttpStatusCode.NotFound, HttpStatusCode.Conflict];

    public static string auth, id, idEnc, pwEnc;
    public static string admin => auth;
    /// <summary>
    /// Super administrator, from the /admin switch: shows the delete-completely menus and keeps
    /// the credentials out of GalleZo.json.
    /// </summary>
    public static bool isAdmin;
    public static Syravan.ManagerType? managerType;
    public static Visibility managerTypeVisibility => managerType == Syravan.ManagerType.Admin ? Visibility.Visible : Visibility.Collapsed;
    public static volatile bool isControlKeyPressed;
    public static Dictionary<ushort, Syravan.AppData> appDataMap = new();
    public static readonly Random random = new();

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        setting = new Setting();
        setting.load();

        isAdmin = e.Args.Contains("/admin", StringComparer.OrdinalIgnoreCase);
        domainSet = new wDomainSet(setting.domains ?? []);

        Update.update(setting.updatePipeName, setting.updateKey, domainSet.domains);

        new _Login.LoginWindow().Show();
    }

    public static List<T> getSelectedItems<T>(ListBox listBox)
    {
        return listBox.SelectedItems.OfType<T>().ToList();
    }

    /// <summary>
    /// Walks up the visual tree, then the logical one where there is no visual parent; null when no
    /// T is found.
    /// </summary>
    public static T findVisualParent<T>(DependencyObject child) where T : DependencyObject
    {
        for (var i = child; i != null; )
        {
            i = (i is Visual ? VisualTreeHelper.GetParent(i) : null) ?? LogicalTreeHelper.GetParent(i);
            if (i is T t)
                return t;
        }
        return null;
    }

    /// <summary>
    /// The text between the first begin and the next end after it ("VEN_10DE\1" with "VEN_" and
    /// "\" gives "10DE"), the rest of the text when end is missing, null when begin is missing.
    /// </summary>
    public static string subString(string text, string begin, string end)
    {
        int index = text?.IndexOf(begin, StringComparison.Ordinal) ?? -1;
        if (index < 0)
            return null;
        index += begin.Length;
        int endIndex = text.IndexOf(end, index, StringComparison.Ordinal);
        return endIndex < 0 ? text[index..] : text[index..endIndex];
    }

    /// <summary>
    /// Runs the action on the UI thread, inline when already there.
    /// </summary>
    public static void run(Action action)
    {
        var dispatcher = Current.Dispatcher;
        if (dispatcher.CheckAccess())
            action();
        else
            dispatcher.BeginInvoke(action);
    }

    public static void checkMainThread()
    {
        if (Current != null && !Current.Dispatcher.CheckAccess())
            throw new InvalidOperationException("Must run on the main thread.");
    }

    /// <summary>
    /// Bodies are K4os LZ4Pickler frames; damaged input gives an empty array.
    /// </summary>
    public static byte[] lz4Decompress(byte[] bytes)
    {
        try
        {
            return LZ4Pickler.Unpickle(bytes);
        }
        catch (Exception)
        {
            return Array.Empty<byte>();
        }
    }

    /// <summary>
    /// Removes the tunnel service of WireGuard\wg.conf (service WireGuardTunnel$wg); 1 when one was
    /// removed, else 0.
    /// </summary>
    public static async Task<int> disconnectWireGuard()
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo
            {
                Arguments = "/uninstalltunnelservice wg",
                CreateNoWindow = true,
                FileName = Path.Combine(wCommon.baseDirectory, "WireGuard", "wireguard.exe"),
                UseShellExecute = false,
            });
            await process.WaitForExitAsync();
            return process.ExitCode == 0 ? 1 : 0;
        }
        catch (Exception)
        {
            return 0;
        }
    }
}
