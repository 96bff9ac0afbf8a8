using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace GalleZo._Store {
    public partial class CommandWindow : Window {

        public List<Syravan.Client> clients;

        public List<Syravan.Server> servers;

        public required Syravan.Store store;


        public CommandWindow() {
            InitializeComponent();
        }


        private void Window_Loaded(object sender, RoutedEventArgs e) {
            commandTextBox.Focus();
        }


        /// <summary>
        /// The counter shows the trimmed length against MaxLength, so leading and trailing spaces
        /// are not counted even though the box still holds them.
        /// </summary>
        private void commandTextBox_TextChanged(object sender, TextChangedEventArgs e) {
            commandTextBlock.Text = $"({commandTextBox.Text.Trim().Length} / {commandTextBox.MaxLength})";
        }

    }

}
