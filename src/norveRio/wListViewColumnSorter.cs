using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace norveRio
{
	//참고: xaml 리스트뷰에 GridViewColumnHeader 의 Tag 를 지정하여, tag 가 이벤트 인자로 넘어오도록 하여 할 수도 있음.

	public class wListViewColumnSorter
	{
		/// <summary>
		/// A property name with sort direction; a leading '*' marks a key that always sorts first.
		/// </summary>
		public class Sort
		{
			public string propertyName;
			public ListSortDirection direction;

			public Sort(string propertyName, ListSortDirection direction = ListSortDirection.Ascending)
			{
				this.direction = direction;
				this.propertyName = propertyName;
			}

			/// <summary>
			/// propertyName 에 접두사 '*' 가 있으면, 우선도가 높은 정렬입니다.
			/// </summary>
			public bool isHighPriority => propertyName?.StartsWith("*") ?? false;

			public override string ToString()
			{
				return $"[{this.propertyName}] {this.direction}";
			}
		}

		private string? lastTag = null;
		private ListView listView;
		private Sort[] sorts;
		private ListSortDirection defaultDirection;

		/// <summary>
		/// propertyNames, propertyDirection 의 xml 리스트 아이템의 바인딩 속성 이름들입니다.
		/// propertyNames에 '*' 가 접두사로 붙어있으면 우선도가 높은 정렬입니다.
		/// 
		/// 사용 예시:
		/// wListViewColumnSorter a = new wListViewColumnSorter(myListView, ListSortDirection.Descending, "*data", "name");
		/// ---> 본래 Descending 인데, "*data", "name" 이라는 우선 속성으로 먼저 정렬이 된 후, defaultDirection 에 따라 정렬됩니다.
		/// </summary>
		public wListViewColumnSorter(ListView listView, ListSortDirection defaultDirection, ListSortDirection propertyDirection, params string[] propertyNames)
		{
			this.listView = listView;
			this.defaultDirection = defaultDirection;
			// Every name gets the same direction; defaultDirection applies only to clicked tags
			// not listed here.
			sorts = propertyNames.Select(i => new Sort(i, propertyDirection)).ToArray();
			initialize();
		}

		public wListViewColumnSorter(ListView listView, ListSortDirection defaultDirection, params Sort[] sorts)
		{
			this.listView = listView;
			this.defaultDirection = defaultDirection;
			this.sorts = sorts;
			initialize();
		}

		private void initialize()
		{
			GridViewColumnCollection? columns = (listView.View as GridView)?.Columns;
			if (columns != null)
			{
				foreach (GridViewColumn column in columns)
				{
					if (column.Header is GridViewColumnHeader columnHeader)
					{
						// Only headers given as GridViewColumnHeader objects get the click
						// handler; plain text headers are not sortable.
						columnHeader.Click += columnHeaderClick;
					}
				}
			}

			sort();
		}

		/// <summary>
		/// 컬럼의 Tag 를 정렬 기준으로 삼습니다.
		/// </summary>
		private void columnHeaderClick(object sender, RoutedEventArgs e)
		{
			string? tag = (sender as GridViewColumnHeader)?.Tag as string;
			// The tag is remembered so refresh() without arguments repeats the last click.
			sort(lastTag = tag);
		}

		public void refresh()
		{
			sort(lastTag);
		}

		public void refresh(string tag)
		{
			sort(lastTag = tag);
		}

		private void sort(string? tag = null)
		{
			// Descriptions are rebuilt from scratch each time, so order alone sets priority.
			listView.Items.SortDescriptions.Clear();

			//1.실행 처음
			//isHighPriority 가 true 인 것들을 먼저 정렬합니다.
			foreach (Sort I in sorts)
			{
				if (I.isHighPriority)
				{
					// The '*' prefix is stripped to get the bound property name.
					listView.Items.SortDescriptions.Add(new SortDescription(I.propertyName.Substring(1), I.direction));
				}
			}

			//2.마우스 이벤트로 계속 정렬
			string[]? tags = null;
			if (tag != null)
			{
				// A tag like "name/size" adds several keys in that order; empty segments are
				// skipped.
				tags = tag.Split('/');
				foreach (string propertyName in tags)
				{
					if (propertyName.Length > 0)
					{
						// Matches compare the full name, so a '*' key is never found from a tag
						// and falls back to defaultDirection.
						Sort? sort = sorts.FirstOrDefault(i => i.propertyName == propertyName);
						if (sort != null)
						{
							listView.Items.SortDescriptions.Add(new SortDescription(sort.propertyName, sort.direction));
						}
						else
						{
							listView.Items.SortDescriptions.Add(new SortDescription(propertyName, defaultDirection));
						}
					}
				}
			}

			//3.마우스 이벤트로 정렬 되지 않은 나머지 속성입니다.
			foreach (Sort sort in sorts)
			{
				// Remaining non-priority keys follow, minus those already added from the tag.
				if (sort.isHighPriority == false && (tags == null || tags.FirstOrDefault(i => i == sort.propertyName) == null))
				{
					listView.Items.SortDescriptions.Add(new SortDescription(sort.propertyName, sort.direction));
				}
			}
		}
	}
}
