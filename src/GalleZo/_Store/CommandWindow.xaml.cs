/*
 * Sends one trimmed command text to every given client and server through Wmsc, and shows a live
 * character count against the text box limit.
 */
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


        private void commandTextBox_TextChanged(object sender, TextChangedEventArgs e) {
            commandTextBlock.Text = $"({commandTextBox.Text.Trim().Length} / {commandTextBox.MaxLength})";
        }

        private void sendButton_Click(object sender, RoutedEventArgs e) {
            var command = commandTextBox.Text.Trim();
            if (command.Length == 0) return;

            // Null lists count as empty, so the window works with only clients or only servers
            // set. Each target gets its own request by its wmscId.
            foreach (var client in clients ?? []) Wmsc.sendCommandRunRequest(client.wmscId, command);
            foreach (var server in servers ?? []) Wmsc.sendCommandRunRequest(server.wmscId, command);

            Close();
        }

    }

}
