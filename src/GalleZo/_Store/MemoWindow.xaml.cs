/*
 * Edits one memo string: the text box loads it fully selected, and OK stores the trimmed text back
 * into memo and closes with a true dialog result.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace GalleZo._Store {
    public partial class MemoWindow : Window {

        public string? memo;


        public MemoWindow() {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e) {
            memoTextBox.Text = memo;
            memoTextBox.SelectAll();
            memoTextBox.Focus();
        }

        private void okButton_Click(object sender, RoutedEventArgs e) {
            memo = memoTextBox.Text.Trim();
            DialogResult = true;
        }

    }

}
