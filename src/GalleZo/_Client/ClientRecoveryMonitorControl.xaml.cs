/*
 * A WPF user control that edits one set of display settings for a list of monitor settings
 * together and turns the edited choices into values. When its DataContext becomes a
 * List<MonitorSetting>, the change handler fills the resolution, frequency, scale, primary,
 * position and rotation editors. Each editor shows the shared value where every entry agrees, and
 * a "(다중 값)" placeholder item where entries differ. The primary selection enables or clears the
 * position boxes and notifies an enclosing ClientRecoveryControl. okButton_Click then parses every
 * editor into the public Option fields, which hold the result after that call.
 */
using Syravan;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace GalleZo._Client
{
    public partial class ClientRecoveryMonitorControl : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Registered with no default value or change callback, so it starts as null until XAML or
        /// code sets it.
        /// </summary>
        public static readonly DependencyProperty GroupBoxNameProperty =
            DependencyProperty.Register(nameof(GroupBoxName), typeof(string), typeof(ClientRecoveryMonitorControl));
        public string GroupBoxName
        {
            get => (string)GetValue(GroupBoxNameProperty);
            set => SetValue(GroupBoxNameProperty, value);
        }

        /// <summary>
        /// Tells apart three states for a setting: no value (the default struct, hasValue false), a
        /// value that is null, and a concrete value. okButton_Click stores null for "변경 안 함" and
        /// leaves the default when a selection can't be read, such as the placeholder item or
        /// unparseable text.
        /// </summary>
        public readonly struct Option<T>
        {
            public readonly bool hasValue;
            public readonly T value;

            public Option(T value)
            {
                hasValue = true;
                this.value = value;
            }

            /// <summary>
            /// Falls back to defaultValue only when no value was set; a value that was set to null
            /// is returned as null.
            /// </summary>
            public T get(T defaultValue)
            {
                if (hasValue == false)
                {
                    return defaultValue;
                }
                return value;
            }
        }

        /// <summary>
        /// These hold the results of the last okButton_Click and start without a value; that call
        /// resets each one before reading its editor.
        /// </summary>
        public Option<int?> width = default;
        public Option<int?> height = default;
        public Option<int?> frequency = default;
        public Option<int?> scale = default;
        public Option<bool> isPrimary = default;
        public Option<int?> positionX = default;
        public Option<int?> positionY = default;
        public Option<int?> rotation = default;

        public ClientRecoveryMonitorControl()
        {
            InitializeComponent();
        }

        private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Any other DataContext, including null, leaves the editors as they are.
            if (DataContext is not List<MonitorSetting> settings)
            {
                return;
            }

            // Resolution is shown only when width and height both agree across all entries. Zero
            // in either selects the first item and a negative one the second. Positive sizes are
            // matched by text, e.g. 1920 and 1080 select "1920x1080", and no match keeps the
            // current selection.
            if (settings.All(i => i.width == settings[0].width && i.height == settings[0].height))
            {
                if (settings[0].width == 0 || settings[0].height == 0)
                {
                    resolutionComboBox.SelectedIndex = 0;
                }
                else if (settings[0].width < 0 || settings[0].height < 0)
                {
                    resolutionComboBox.SelectedIndex = 1;
                }
                else
                {
                    string text = $"{settings[0].width}x{settings[0].height}";
                    foreach (ComboBoxItem item in resolutionComboBox.Items)
                    {
                        if ((item.Content as string) != text)
                        {
                            continue;
                        }
                        resolutionComboBox.SelectedItem = item;
                        break;
                    }
                }
            }
            else
            {
                // The appended placeholder matches no case in okButton_Click, so the field ends up
                // without a value there.
                ComboBoxItem item = new ComboBoxItem();
                item.Content = "(다중 값)";
                resolutionComboBox.Items.Add(item);
                resolutionComboBox.SelectedItem = item;
            }

            // Uses the same scheme as resolution: 0 selects the first item, a negative value the
            // second, and a positive value is matched as text, e.g. 60 as "60Hz".
            if (settings.All(i => i.frequency == settings[0].frequency))
            {
                if (settings[0].frequency == 0)
                {
                    frequencyComboBox.SelectedIndex = 0;
                }
                else if (settings[0].frequency < 0)
                {
                    frequencyComboBox.SelectedIndex = 1;
                }
                else
                {
                    string text = $"{settings[0].frequency}Hz";
                    foreach (ComboBoxItem item in frequencyComboBox.Items)
                    {
                        if ((item.Content as string) != text)
                        {
                            continue;
                        }
                        frequencyComboBox.SelectedItem = item;
                        break;
                    }
                }
            }
            else
            {
                ComboBoxItem item = new ComboBoxItem();
                item.Content = "(다중 값)";
                frequencyComboBox.Items.Add(item);
                frequencyComboBox.SelectedItem = item;
            }

            // Scale has no negative branch, so a negative value keeps the current selection. Zero
            // selects the first item, and e.g. 125 matches "125%".
            if (settings.All(i => i.scale == settings[0].scale))
            {
                if (settings[0].scale == 0)
                {
                    scaleComboBox.SelectedIndex = 0;
                }
                else if (settings[0].scale > 0)
                {
                    string text = $"{settings[0].scale}%";
                    foreach (ComboBoxItem item in scaleComboBox.Items)
                    {
                        if ((item.Content as string) != text)
                        {
                            continue;
                        }
                        scaleComboBox.SelectedItem = item;
                        break;
                    }
                }
            }
            else
            {
                ComboBoxItem item = new ComboBoxItem();
                item.Content = "(다중 값)";
                scaleComboBox.Items.Add(item);
                scaleComboBox.SelectedItem = item;
            }

            if (settings.All(i => i.isPrimary == settings[0].isPrimary))
            {
                // Index 0 means not primary and index 1 means primary, the same mapping
                // okButton_Click reads back.
                if (settings[0].isPrimary == false)
                {
                    isPrimaryComboBox.SelectedIndex = 0;
                }
                else
                {
                    isPrimaryComboBox.SelectedIndex = 1;
                }
            }
            else
            {
                ComboBoxItem item = new ComboBoxItem();
                item.Content = "(다중 값)";
                isPrimaryComboBox.Items.Add(item);
                isPrimaryComboBox.SelectedItem = item;
            }

            // A null position gives empty text. The text is set after the primary selection, and
            // the explicit handler call follows it. Without that call, choosing primary would
            // still leave these values shown and editable, because any SelectionChanged event from
            // setting SelectedIndex ran before this text was written.
            positionXTextBox.Text = settings.All(i => i.positionX == settings[0].positionX) ? settings[0].positionX?.ToString() : "(다중 값)";
            positionYTextBox.Text = settings.All(i => i.positionY == settings[0].positionY) ? settings[0].positionY?.ToString() : "(다중 값)";
            isPrimaryComboBox_SelectionChanged(null, null);

            if (settings.All(i => i.rotation == settings[0].rotation))
            {
                // The stored rotation is used directly as the combo index, matching
                // okButton_Click, which saves indexes 1 to 4. A null rotation keeps the current
                // selection.
                if (settings[0].rotation != null)
                {
                    rotationComboBox.SelectedIndex = settings[0].rotation!.Value;
                }
            }
            else
            {
                ComboBoxItem item = new ComboBoxItem();
                item.Content = "(다중 값)";
                rotationComboBox.Items.Add(item);
                rotationComboBox.SelectedItem = item;
            }
        }

        private void isPrimaryComboBox_SelectionChanged(object? sender, SelectionChangedEventArgs? e)
        {
            // Guards against the event being raised while the control is still being built and the
            // named elements are not yet assigned.
            if (isPrimaryComboBox == null || positionXTextBox == null || positionYTextBox == null)
            {
                return;
            }

            // When primary is selected the position boxes are disabled and emptied; okButton_Click
            // ignores their text in that case.
            if (isPrimaryComboBox.SelectedIndex == 1)
            {
                positionXTextBox.IsEnabled = false;
                positionYTextBox.IsEnabled = false;
                positionXTextBox.Text = "";
                positionYTextBox.Text = "";
            }
            else
            {
                positionXTextBox.IsEnabled = true;
                positionYTextBox.IsEnabled = true;
            }

            // Passes this control to the nearest ClientRecoveryControl ancestor; without one the
            // call is skipped.
            var recoveryControl = App.findVisualParent<ClientRecoveryControl>(this);
            recoveryControl?.isPrimaryComboBox_SelectionChanged(this);
        }

        /// <summary>
        /// Each field is reset before its editor is read, so a selection matching no case leaves it
        /// without a value instead of keeping the previous result.
        /// </summary>
        public void okButton_Click(ClientWindow.Type? type)
        {
            width = default;
            height = default;
            string? item = (resolutionComboBox.SelectedItem as ComboBoxItem)?.Content as string;
            if (item == "최대")
            {
                width = new Option<int?>(-1);
                height = new Option<int?>(-1);
            }
            else if (item == "변경 안 함")
            {
                width = new Option<int?>(null);
                height = new Option<int?>(null);
            }
            else if (item?.IndexOf('x') >= 0)
            {
                // For example, "1920x1080" splits into "1920" and "1080". Anything that isn't
                // exactly two integers leaves both fields without a value.
                string[] pair = item.Split('x');
                if (pair.Length == 2 && int.TryParse(pair[0], out var parsedWidth) && int.TryParse(pair[1], out var parsedHeight))
                {
                    width = new Option<int?>(parsedWidth);
                    height = new Option<int?>(parsedHeight);
                }
            }

            frequency = default;
            item = (frequencyComboBox.SelectedItem as ComboBoxItem)?.Content as string;
            if (item == "최대")
            {
                frequency = new Option<int?>(-1);
            }
            else if (item == "변경 안 함")
            {
                frequency = new Option<int?>(null);
            }
            else if (item?.IndexOf("Hz") >= 0 && int.TryParse(item.Substring(0, item.Length - 2), out var parsedFrequency))
            {
                // Reached when the text contains "Hz" and all but its last two characters parse as
                // an integer, e.g. "144Hz" gives 144.
                frequency = new Option<int?>(parsedFrequency);
            }

            scale = default;
            item = (scaleComboBox.SelectedItem as ComboBoxItem)?.Content as string;
            if (item == "변경 안 함")
            {
                scale = new Option<int?>(null);
            }
            else if (item?.IndexOf("%") >= 0 && int.TryParse(item.Substring(0, item.Length - 1), out var parsedScale))
            {
                // The last character is dropped before parsing, e.g. "125%" gives 125.
                scale = new Option<int?>(parsedScale);
            }

            isPrimary = default;
            // Any index other than 0 or 1 leaves isPrimary without a value.
            if (isPrimaryComboBox.SelectedIndex == 0)
            {
                isPrimary = new Option<bool>(false);
            }
            else if (isPrimaryComboBox.SelectedIndex == 1)
            {
                isPrimary = new Option<bool>(true);
            }

            positionX = default;
            positionY = default;
            // When isPrimary has no value, isPrimary.value is false, so the positions are still
            // read. Blank text becomes a null value, and text that isn't an integer leaves no
            // value.
            if (isPrimary.value == true || positionXTextBox.Text?.Trim().Length == 0)
            {
                positionX = new Option<int?>(null);
            }
            else if (int.TryParse(positionXTextBox.Text?.Trim(), out var parsedX))
            {
                positionX = new Option<int?>(parsedX);
            }
            if (isPrimary.value == true || positionYTextBox.Text?.Trim().Length == 0)
            {
                positionY = new Option<int?>(null);
            }
            else if (int.TryParse(positionYTextBox.Text?.Trim(), out var parsedY))
            {
                positionY = new Option<int?>(parsedY);
            }

            rotation = default;
            // Index 0 stores null, and indexes 1 to 4 are stored as the index itself. Any other
            // index, including -1 for no selection, leaves rotation without a value.
            if (rotationComboBox.SelectedIndex == 0)
            {
                rotation = new Option<int?>(null);
            }
            else if (rotationComboBox.SelectedIndex > 0 && rotationComboBox.SelectedIndex <= 4)
            {
                rotation = new Option<int?>(rotationComboBox.SelectedIndex);
            }
        }
    }
}
