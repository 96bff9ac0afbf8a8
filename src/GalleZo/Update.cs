/*
 * Launches the updater executable and lets it close this application. The first call starts a pipe
 * server thread that shuts the WPF app down once any client connects. Each call that does not
 * overlap a running updater starts it on a background thread and sets isUpdateExited when it ends.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Web;
using System.Windows;

using norveRio;

namespace GalleZo;

public class Update
{
    static bool isFirst = true;

    static bool isRunning;
    public static bool isUpdateExited;

    public static void update(string pipeName, string updateKey, string[] domains)
    {
        // The pipe listener is started once per process, and its one-instance server waits for a
        // single connection.
        if (isFirst)
        {
            isFirst = false;
            new Thread(() =>
            {
                try
                {
                    using NamedPipeServerStream pipe = new(pipeName, PipeDirection.InOut, 1);
                    pipe.WaitForConnection();
                    if (pipe.IsConnected == true)
                        Application.Current.Dispatcher.BeginInvoke(() => Application.Current.Shutdown());
                }
                catch { }
            })
            { IsBackground = true }.Start();
        }

        // Skips the launch while an earlier updater is still running; the flag is cleared only
        // after that process has exited.
        if (isRunning == true)
        {
            return;
        }
        isRunning = true;

        new Thread(() =>
        {
            try
            {
                using var p = new Process();
                p.StartInfo = new ProcessStartInfo
                {
                    Arguments = HttpUtility.UrlEncode(wJson.serialize(new wPair<string[], string>(domains, "/Home/GetHashes" + "?key=" + updateKey + "&isFromUpdater=1"), false)),
                    CreateNoWindow = true,
                    FileName = Path.Combine(wCommon.baseDirectory, "SyravanUpdater.exe"),
                    UseShellExecute = false,
                    WorkingDirectory = wCommon.baseDirectory
                };
                p.Start();
                p.WaitForExit();
            }
            catch { }
            // Set whether the updater ran or failed to start.
            isUpdateExited = true;
            isRunning = false;
        })
        { IsBackground = true }.Start();
    }
}
