/*
 * Keeps one GridView column of a ListView stretched to fill the width the other columns leave
 * free. The constructor picks that column (the first one the predicate accepts, or else the last
 * column), fixes a minimum width, sizes it once, and then re-sizes it on every SizeChanged of the
 * list view.
 */
using System;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Security;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;

namespace norveRio
{
	public class wListViewColumnResizer
	{
		private readonly ListView listView;
		private readonly double resizableColumnMinWidth;
		private readonly Func<GridViewColumn, bool>? isResizableColumn;
		/// <summary>
		/// Used only when no predicate is given; once set it is not updated, even if the columns
		/// change later.
		/// </summary>
		private GridViewColumn? lastColumn;

		public wListViewColumnResizer(ListView listView, double resizableColumnMinWidth = double.NaN, Func<GridViewColumn, bool>? isResizableColumn = null)
		{
			this.listView = listView;
			this.isResizableColumn = isResizableColumn;
			if (isResizableColumn == null)
			{
				GridViewColumnCollection? columns = (listView.View as GridView)?.Columns;
				if (columns?.Count > 0)
				{
					lastColumn = columns[columns.Count - 1];
				}
			}

			//resizableColumnMinWidth 값이 없으면 resizableColumn 의 Width 로 지정합니다.
			if (double.IsNaN(resizableColumnMinWidth))
			{
				GridViewColumn? col = findResizableColumn();
				if (col != null)
				{
					resizableColumnMinWidth = col.Width;
				}
			}

			//음수이거나 값이 없으면 0 으로 지정합니다.
			if (!(resizableColumnMinWidth >= 0))
			{
				resizableColumnMinWidth = 0;
			}

			this.resizableColumnMinWidth = resizableColumnMinWidth;
			resize();
			listView.SizeChanged += resize;
		}

		public void resize(object? sender = null, SizeChangedEventArgs? e = null)
		{
			// Skips the call before the list view has been laid out and its width is still 0.
			if (listView.ActualWidth <= 0)
			{
				return;
			}

			GridViewColumn? resizableColumn = findResizableColumn();
			if (resizableColumn == null)
			{
				return;
			}

			// Starting at 30 leaves the stretched column 30 units short of the list view's width.
			double w = 30;
			GridViewColumnCollection? columns = (listView.View as GridView)?.Columns;
			if (columns != null)
			{
				for (int a = 0; a < columns.Count; a++)
				{
					if (columns[a] != resizableColumn)
					{
						w += columns[a].ActualWidth;
					}
				}
			}

			// Example: list 500 wide, other columns 100 and 150, gives 500 - 280 = 220; with a
			// minimum of 240 the column gets 240.
			double width = listView.ActualWidth - w;
			if (width < resizableColumnMinWidth)
			{
				width = resizableColumnMinWidth;
			}

			resizableColumn.Width = width;
		}

		private GridViewColumn? findResizableColumn()
		{
			GridViewColumnCollection? columns = (listView.View as GridView)?.Columns;
			if (columns != null)
			{
				if (isResizableColumn == null)
				{
					// Picks up the last column here if the list had no columns when the
					// constructor ran.
					if (lastColumn == null && columns.Count > 0)
						lastColumn = columns[columns.Count - 1];

					return lastColumn;
				}
				else
				{
					foreach (GridViewColumn I in columns)
					{
						if (isResizableColumn(I))
						{
							return I;
						}
					}
				}
			}

			return null;
		}
	}
}
