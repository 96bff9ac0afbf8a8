/*
 * Fetches the server's list of log dates and then the log entries for a chosen date, and shows
 * them in a list view that can be filtered by keywords. refreshDate fills the date list. A change
 * in date selection starts the content request, which stores the sorted entries in listView.Tag.
 * _refresh filters that stored list into ItemsSource, so the search box can re-filter without
 * another request.
 */
using Syravan;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using norveRio;

namespace GalleZo._Main {
	public partial class LogControl: UserControl {
		/// <summary>
		/// Debounce counter: each keystroke takes a new value, and only the keystroke that still
		/// holds the latest value after its delay refreshes the list.
		/// </summary>
		private int searchTextBoxIndex;

		public LogControl() {
			InitializeComponent();
			new wListViewColumnResizer(listView);
		}

		private void refreshDateButton_Click(object sender, RoutedEventArgs e) => refreshDate(false);

		/// <summary>
		/// Passing nulls marks this as not a manual click, so clearing the selection (as
		/// refreshDate does) empties the list without a warning.
		/// </summary>
		private void dateList_SelectionChanged(object sender, SelectionChangedEventArgs e) => refreshContentButton_Click(null, null);

		private async void refreshContentButton_Click(object sender, RoutedEventArgs e) {
			listView.ItemsSource = null;

			if (dateListBox.SelectedItem is not string date) {
				if (sender != null || e != null) {
					wMessageBox.show(this, "선택된 날짜가 없습니다.", "날짜 선택 확인");
				}
				return;
			}

			string[] dateParts = date.Split('-');
			// The string is read as local midnight and sent as UTC ticks, so at a +9 hour offset
			// the value is 15:00 UTC of the previous day.
			long dateUtc = new DateTime(int.Parse(dateParts[0]), int.Parse(dateParts[1]), int.Parse(dateParts[2])).ToUniversalTime().Ticks;

			// Disabling the control blocks new clicks and selections while the request is in
			// flight.
			IsEnabled = false;
			wHttpClientContext context = new() {
				requestContent = $"utcDate={dateUtc}",
				requestTimeout = 10000
			};
			context.addRequestHeader("__auth", App.auth);
			await wHttpClient.request("https", App.domainSet, "/Manager/LogGetList", App.httpSuccessStatus, context);
			IsEnabled = true;

			try {
				// Any decryption or parse exception is swallowed and ends in the failure message
				// below.
				if (context.responseStatusCode == HttpStatusCode.OK && wJson.deserialize(out List<Log> syravanLogs, App.encDec.decryptDecompress(context.responseContentBytes))) {
					// Descending comparison, so the newest entries come first.
					syravanLogs.Sort((x, y) => x.date < y.date ? 1 : x.date > y.date ? -1 : 0);
					// The unfiltered list is kept here so _refresh can filter it again on each
					// search.
					listView.Tag = syravanLogs;
					_refresh();
					return;
				}
			} catch {
				// ignored
			}
			wMessageBox.show(this, $"로그 내용을 가져오는 데 실패하였습니다. ({context.responseStatusCode})", "로그 내용 가져오기 실패", icon: MessageBoxImage.Error);
		}

		private async void searchTextBox_TextChanged(object sender, TextChangedEventArgs e) {
			int index = ++searchTextBoxIndex;
			await Task.Delay(300);
			if (index == searchTextBoxIndex) {
				_refresh();
			}
		}

		private void _refresh() {
			List<Log> syravanLogs = listView.Tag as List<Log>;
			if (syravanLogs == null) {
				listView.ItemsSource = null;
				return;
			}

			// Lowercased words split on single spaces, with empty pieces from repeated spaces
			// dropped, so "a  b" yields two keywords.
			List<string> keywords = searchTextBox.Text.ToLowerInvariant().Split(' ').Where(i => i.Length > 0).ToList();
			if (keywords.Count > 0) {
				// An entry is kept only if every keyword appears in at least one field; null
				// fields never match.
				syravanLogs = syravanLogs.Where(i => keywords.All(k => i.dateStr?.Contains(k) == true || i.managerNameLower?.Contains(k) == true || i._managerIdLower?.Contains(k) == true || i.ipStr?.Contains(k) == true || i.tagLower?.Contains(k) == true || i.messageLower?.Contains(k) == true)).ToList();
			}

			listView.ItemsSource = syravanLogs;
		}

		public async void refreshDate(bool auto) {
			// Automatic calls fetch only while the list is empty, so returning to the tab does not
			// refetch.
			if (auto && dateListBox.Items.Count > 0) {
				return;
			}

			IsEnabled = false;
			wHttpClientContext context = new() {
				requestContent = $"timezone={(int)DateTimeOffset.Now.Offset.TotalMinutes}",
				requestTimeout = 10000
			};
			context.addRequestHeader("__auth", App.auth);
			await wHttpClient.request("https", App.domainSet, "/Manager/LogGetDateList", App.httpSuccessStatus, context);
			IsEnabled = true;

			try {
				if (context.responseStatusCode == HttpStatusCode.OK && wJson.deserialize(out List<long> syravanDates, App.encDec.decryptDecompress(context.responseContentBytes))) {
					syravanDates.Sort((x, y) => x < y ? 1 : x > y ? -1 : 0);
					// Clearing the selection before replacing the items makes the old log list
					// empty rather than stale.
					dateListBox.SelectedItem = null;
					// Yields yyyy-MM-dd strings, the form the content request parses back.
					dateListBox.ItemsSource = (from l in syravanDates select new DateTime(l, DateTimeKind.Utc)).Select(i => $"{i.Year:D4}-{i.Month:D2}-{i.Day:D2}").ToList();
					return;
				}
			} catch {
				// ignored
			}
			// Failures during automatic loads stay silent.
			if (!auto) {
				wMessageBox.show(this, $"로그 목록을 가져오는 데 실패하였습니다. ({context.responseStatusCode})", "로그 목록 가져오기 실패", icon: MessageBoxImage.Error);
			}
		}
	}
}
