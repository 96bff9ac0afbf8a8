using Syravan;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace GalleZo._Client
{
    public partial class ClientRecoveryGpuControl : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Results of okButton_Click, one per GpuSetting value: null when the box shows the
        /// multiple-values text or a number that does not parse, so each client keeps its own
        /// value. An empty box gives 0, the "do not change" value.
        /// </summary>
        public int? gSync;
        public int? physxProcessor;
        public int? preferredPState;
        public int? qualityEnhancements;
        public int? scalingMode;
        public int? scalingTarget;
        public int? verticalSync;

        public ClientRecoveryGpuControl()
        {
            InitializeComponent();
        }

        private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (DataContext is not List<GpuSetting> settings)
            {
                return;
            }

            gSyncTextBox.Text = toText(settings, i => i.gSync);
            physxProcessorTextBox.Text = toText(settings, i => i.physxProcessor);
            preferredPStateTextBox.Text = toText(settings, i => i.preferredPState);
            qualityEnhancementsTextBox.Text = toText(settings, i => i.qualityEnhancements);
            scalingModeTextBox.Text = toText(settings, i => i.scalingMode);
            scalingTargetTextBox.Text = toText(settings, i => i.scalingTarget);
            verticalSyncTextBox.Text = toText(settings, i => i.verticalSync);
        }

        /// <summary>
        /// The shared value, empty for 0, or the multiple-values text when the settings differ;
        /// settings[0] is read directly, so at least one setting is expected.
        /// </summary>
        private static string toText(List<GpuSetting> settings, Func<GpuSetting, int> value)
        {
            if (!settings.All(i => value(i) == value(settings[0])))
            {
                return L.i["TextBlock_MultipleValue"];
            }
            return value(settings[0]) == 0 ? "" : value(settings[0]).ToString();
        }

        private static int? toValue(TextBox textBox)
        {
            string text = textBox.Text?.Trim() ?? "";
            if (text.Length == 0)
            {
                return 0;
            }
            return int.TryParse(text, out var value) ? value : null;
        }

        public void okButton_Click(ClientWindow.Type? type)
        {
            gSync = toValue(gSyncTextBox);
            physxProcessor = toValue(physxProcessorTextBox);
            preferredPState = toValue(preferredPStateTextBox);
            qualityEnhancements = toValue(qualityEnhancementsTextBox);
            scalingMode = toValue(scalingModeTextBox);
            scalingTarget = toValue(scalingTargetTextBox);
            verticalSync = toValue(verticalSyncTextBox);
        }
    }
}
