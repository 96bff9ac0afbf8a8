/*
 * Runs a background controller loop. Each pass stores whether Ctrl is held in the shared
 * isControlKeyPressed flag. When the "LiveRefresh" timeout check passes, it refreshes store and
 * server state and queues an online-count update on the main window's dispatcher. start replaces
 * the static instance, and stop does nothing if start never ran.
 */
using Syravan;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using norveRio;
using GalleZo._Main;
using static GalleZo.App;

namespace GalleZo;

public class ControllerThread : wThread
{
	public static ControllerThread controllerThread;

	public static void start()
	{
		controllerThread = new ControllerThread();
		controllerThread.start("Controller", true);
	}
	public static void stop()
	{
		controllerThread?.stop(true);
	}

	protected override bool run()
	{
		int timer = wCommon.getTimerMs();

		isControlKeyPressed = (Control.ModifierKeys & Keys.Control) != 0;

		if (wCommon.isTimedout("LiveRefresh", 1000))
		{
			liveRefresh(timer);
		}

		waitEvent(true, 100);

		return true;
	}

	/// <summary>
	/// Stores with an open StoreWindow are left out of the status request and collected in skip.
	/// Servers whose store id is in skip are not marked changed, while servers with no store or no
	/// store id always are. Every store is then marked changed with the same timer value.
	/// </summary>
	private void liveRefresh(int timer)
	{
		SortedSet<string> skip = new();

		var storeMap = Store.getMap();

		if (storeMap.Count != 0)
		{
			List<string> storeIds = new(storeMap.Count);

			foreach (var id in storeMap.Keys)
			{
				if (WindowMap.get("StoreWindow " + id) == null)
				{
					storeIds.Add(id);
				}
				else
				{
					skip.Add(id);
				}
			}
			Wmsc.sendStatusRequest(storeIds, false);
		}

		foreach (var serverIt in Server.getMap().Values)
		{
			if (serverIt.store == null || 
				serverIt.store._id == null ||
				!skip.Contains(serverIt.store._id))
			{
				serverIt.changedAll(timer);
			}
		}

		foreach (var storeIt in storeMap.Values)
		{
			storeIt.changedAll(timer);
		}

		// The window is read again inside the queued call because it can be null by the time the
		// dispatcher runs it.
		MainWindow.mainWindow?.Dispatcher.BeginInvoke(() =>
		{
			var w = MainWindow.mainWindow;
			if (w != null)
			{
				w.serverControl?.updateOnlineCount();
			}
		});
	}
}
