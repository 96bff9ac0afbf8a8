/*
 * Runs the modal download dialog. On load it awaits the shared Downloader's prepareAsync and
 * mirrors each progress report into the status text, bar and byte counts. It closes with
 * DialogResult true and fileName set only on success. While the work runs, pressing the cancel
 * button or closing the window becomes a cancellation request.
 */
using System.ComponentModel;
using System.Net.Http;
using System.Windows;

namespace GalleZo._Store;

public partial class RustDeskDownloadWindow
{
	private async void Window_Loaded(object sender, RoutedEventArgs e)
	{
		try
		{
			Progress<Downloader.Progress> progress = new((value) =>
			{
				// Reports queued on the dispatcher can arrive after completion or cancellation;
				// they are dropped.
				if (finished || cancellation.IsCancellationRequested)
					return;
				statusTextBlock.Text = L.i[value.statusKey];
				fileNameTextBlock.Text = value.fileName;
				progressBar.IsIndeterminate = value.total <= 0;
				// For 52,428,800 of 104,857,600 bytes this gives 50, shown as "50%   (50.0 / 100.0
				// MB)".
				progressBar.Value = value.total > 0 ? Math.Min(100, value.received * 100.0 / value.total) : 0;
				progressTextBlock.Text = value.total > 0 ? $"{progressBar.Value:N0}%   ({value.received / 1048576.0:N1} / {value.total / 1048576.0:N1} MB)" : "";
			});
			fileName = await download.prepareAsync(progress, cancellation.Token);
			cancellation.Token.ThrowIfCancellationRequested();
			finished = true;
			DialogResult = true;
		}
		catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
		{
			fileName = null;
		}
		catch (Exception ex)
		{
			fileName = null;
			norveRio.wMessageBox.show(this, string.Format(L.i["MessageBoxMessage_RustDeskDownloadFailed"], ex.Message), L.i["Window_RustDeskDownload"], icon: MessageBoxImage.Error);
		}
		finally
		{
			// Set before Close so Window_Closing lets the window close.
			finished = true;
			cancellation.Dispose();
			if (IsVisible)
				Close();
		}
	}

	private void cancel()
	{
		if (finished || cancellation.IsCancellationRequested)
			return;
		cancellation.Cancel();
		cancelButton.IsEnabled = false;
		statusTextBlock.Text = L.i["TextBlock_RustDeskCanceling"];
	}

	private void cancelButton_Click(object sender, RoutedEventArgs e) => cancel();
	private void Window_Closing(object sender, CancelEventArgs e)
	{
		if (finished)
			return;
		// While preparation runs, closing is refused and turned into a cancellation; Window_Loaded
		// closes the window once prepareAsync ends.
		e.Cancel = true;
		cancel();
	}
}
