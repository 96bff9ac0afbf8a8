using System;
using System.Threading;

namespace norveRio {
	/// <summary>
	/// A dedicated thread that calls run() until it returns false or stop() is called. An exception
	/// in one pass does not end the thread.
	/// </summary>
	public abstract class wThread {
		Thread? thread;
		volatile bool isStopping;
		readonly ManualResetEventSlim threadEvent = new(false);

		public void start(string name, bool isBackground) {
			isStopping = false;
			thread = new Thread(loop) { Name = name, IsBackground = isBackground };
			thread.Start();
		}

		/// <summary>
		/// Wakes a waiting pass; with wait, joins the thread unless called from it.
		/// </summary>
		public void stop(bool wait) {
			isStopping = true;
			threadEvent.Set();
			if (wait && thread != null && thread != Thread.CurrentThread) {
				thread.Join();
			}
		}

		/// <summary>
		/// Returns false to end the thread.
		/// </summary>
		protected abstract bool run();

		/// <summary>
		/// Waits up to timeoutMs for the event; returns true when it was set, and with reset clears
		/// it for the next wait.
		/// </summary>
		protected bool waitEvent(bool reset, int timeoutMs) {
			bool isSet = threadEvent.Wait(timeoutMs);
			if (isSet && reset && !isStopping) {
				threadEvent.Reset();
			}
			return isSet;
		}

		void loop() {
			while (!isStopping) {
				try {
					if (!run()) {
						break;
					}
				} catch (Exception e) {
					System.Diagnostics.Debug.WriteLine(e);
				}
			}
		}
	}
}
