/*
 * Shows and edits a store's patch settings: the default download drive, the download speed limit,
 * the file read/write speed limit and the file I/O count limit. When the DataContext becomes a
 * Store, the fields are filled from its patch values. The edit button validates each field in
 * turn, rewrites the boxes in normalized form, serializes the values with the store's _id to JSON
 * and posts them to the manager's store patch update endpoint. Each label's MouseUp handler shows
 * a help message titled with that label's text.
 */
using Syravan;

using System;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using norveRio;

namespace GalleZo._Store
{
public partial class SettingPatchControl : UserControl
{
	public SettingPatchControl()
	{
		InitializeComponent();
	}

	/// <summary>
	/// Drive letters 'A' to 'Z' map to combo indexes 1 to 26, so 'C' selects index 3. Index 0
	/// stands for no drive, including a missing patch or any character outside that range.
	/// </summary>
	private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
	{
		Store? store = (DataContext as Store);
		if (store == null)
			return;

		// setting
		patchDownloadDriveComboBox.SelectedIndex = (store.patch?.downloadDrive >= 'A' && store.patch?.downloadDrive <= 'Z' ? store.patch.downloadDrive - 'A' + 1 : 0);
		// A limit of 0 or less, or a missing patch, empties the box.
		patchDownloadSpeedLimitTextBox.Text = (store.patch?.downloadSpeedLimit > 0 ? store.patch.downloadSpeedLimit.ToString() : null);
		// As with the download limit, a value of 0 or less means no limit and leaves the box
		// empty.
		patchFileRwSpeedLimitTextBox.Text = (store.patch?.fileRwSpeedLimit > 0 ? store.patch.fileRwSpeedLimit.ToString() : null);
		patchFileIoSpeedLimitTextBox.Text = (store.patch?.fileIoSpeedLimit > 0 ? store.patch.fileIoSpeedLimit.ToString() : null);
	}

	/// <summary>
	/// This handler and the three below show only a fixed help text. They change no state.
	/// </summary>
	private void patchDownloadDriveTextBlock_MouseUp(object sender, MouseButtonEventArgs e)
	{
		wMessageBox.show(this,
			"게임 기본 다운로드 드라이브를 지정합니다.\r\n\r\n게임을 다운로드 받을 때 다운로드 경로를 지정하지 않으면 설정된 드라이브에 다운로드 받습니다.",
			(sender as TextBlock)?.Text, MessageBoxButton.OK, MessageBoxImage.Information);

	}

	private void patchDownloadSpeedLimitTextBlock_MouseUp(object sender, MouseButtonEventArgs e)
	{
		wMessageBox.show(this,
			"게임 패치 다운로드 속도를 제한합니다. 단위는 MB/s입니다.\r\n\r\n(0은 속도 제한을 하지 않고, 2 이상 1000 미만으로 설정할 수 있습니다.)",
			(sender as TextBlock)?.Text, MessageBoxButton.OK, MessageBoxImage.Information);
	}

	private void patchFileRwSpeedLimitTextBlock_MouseUp(object sender, MouseButtonEventArgs e)
	{
		wMessageBox.show(this,
			"게임 패치시 파일 R/W 속도를 제한합니다. 단위는 MB/s입니다.\r\n\r\n(0은 속도를 제한하지 않습니다.)",
			(sender as TextBlock)?.Text, MessageBoxButton.OK, MessageBoxImage.Information);
	}

	private void patchFileIoSpeedLimitTextBlock_MouseUp(object sender, MouseButtonEventArgs e)
	{
		wMessageBox.show(this,
			"게임 패치시 파일 I/O 횟수를 제한합니다. 단위는 IO/s입니다.\r\n\r\n(0은 횟수를 제한하지 않습니다.)",
			(sender as TextBlock)?.Text, MessageBoxButton.OK, MessageBoxImage.Information);
	}

	/// <summary>
	/// Checks run in a fixed order and stop at the first bad field, which gets focus with its text
	/// selected. No request is sent until all three fields pass.
	/// </summary>
	private async void editButton_Click(object sender, RoutedEventArgs e)
	{
		Store? store = (DataContext as Store);
		if (store == null)
			return;

		// check
		int patchDownloadDrive = patchDownloadDriveComboBox.SelectedIndex;
		// Empty or non-numeric text counts as 0, which means no limit.
		if (!Int32.TryParse(patchDownloadSpeedLimitTextBox.Text?.Trim(), out int patchDownloadSpeedLimit)) patchDownloadSpeedLimit = 0;
		// Only 0 or a value from 2 to 999 passes. For example, "1" and "1000" are rejected, and
		// "abc" becomes 0.
		if (patchDownloadSpeedLimit != 0 && (patchDownloadSpeedLimit < 2 || patchDownloadSpeedLimit >= 1000))
		{
			wMessageBox.show(this, "다운로드 속도 제한은 0 또는 2 이상 1000 미만이어야 합니다.", "다운로드 속도 제한 확인", MessageBoxButton.OK, MessageBoxImage.Information);
			patchDownloadSpeedLimitTextBox.Focus();
			patchDownloadSpeedLimitTextBox.SelectAll();
			return;
		}
		// Writes the parsed value back, so " 05 " shows as "5" and 0 empties the box.
		patchDownloadSpeedLimitTextBox.Text = (patchDownloadSpeedLimit == 0 ? null : patchDownloadSpeedLimit.ToString());
		if (!Int32.TryParse(patchFileRwSpeedLimitTextBox.Text?.Trim(), out int patchFileRwSpeedLimit)) patchFileRwSpeedLimit = 0;
		if (patchFileRwSpeedLimit < 0)
		{
			wMessageBox.show(this, "파일 R/W 속도 제한은 0 이상이어야 합니다.", "파일 R/W 속도 제한 확인", MessageBoxButton.OK, MessageBoxImage.Information);
			patchFileRwSpeedLimitTextBox.Focus();
			patchFileRwSpeedLimitTextBox.SelectAll();
			return;
		}
		patchFileRwSpeedLimitTextBox.Text = (patchFileRwSpeedLimit == 0 ? null : patchFileRwSpeedLimit.ToString());
		if (!Int32.TryParse(patchFileIoSpeedLimitTextBox.Text?.Trim(), out int patchFileIoSpeedLimit)) patchFileIoSpeedLimit = 0;
		if (patchFileIoSpeedLimit < 0)
		{
			wMessageBox.show(this, "파일 I/O 횟수 제한은 0 이상이어야 합니다.", "파일 I/O 횟수 제한 확인", MessageBoxButton.OK, MessageBoxImage.Information);
			patchFileIoSpeedLimitTextBox.Focus();
			patchFileIoSpeedLimitTextBox.SelectAll();
			return;
		}
		patchFileIoSpeedLimitTextBox.Text = (patchFileIoSpeedLimit == 0 ? null : patchFileIoSpeedLimit.ToString());

		// update
		var data = new
		{
			_id = store._id,
			patch = new
			{
				downloadDrive = (patchDownloadDrive > 0 ? (char)('A' + patchDownloadDrive - 1) : '\0'),
				downloadSpeedLimit = patchDownloadSpeedLimit,
				fileIoSpeedLimit = patchFileIoSpeedLimit,
				fileRwSpeedLimit = patchFileRwSpeedLimit
			}
		};
		// The drive index is turned back into a letter, so 3 becomes 'A' + 2 = 'C'. Index 0 sends
		// '\0'.
		string json = wJson.serialize(data);

		// Disables the whole control while the request is pending, which blocks a second click or
		// more edits. It is re-enabled after the await, whatever the result.
		IsEnabled = false;
		wHttpClientContext context = new wHttpClientContext()
		{
			requestContent = json,
			requestContentType = "application/json",
			requestTimeout = 10000
		};
		context.addRequestHeader("__auth", App.auth);
		await wHttpClient.request("https", App.domainSet, "/Manager/StorePatchUpdate", App.httpSuccessStatus, context);
		IsEnabled = true;
		// Only a status other than OK shows an error. The Store object in the DataContext isn't
		// changed here on success.
		if (context.responseStatusCode != HttpStatusCode.OK)
			wMessageBox.show(this, $"수정을 실패하였습니다. ({context.responseStatusCode})", "수정 실패", MessageBoxButton.OK, MessageBoxImage.Error);
	}
}
}
