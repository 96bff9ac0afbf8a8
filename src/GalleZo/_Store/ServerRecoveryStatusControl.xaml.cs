/*
 * WPF user control code-behind; its constructor only builds the visual tree declared in XAML.
 */
using System.Windows.Controls;

namespace GalleZo._Store
{
    public partial class ServerRecoveryStatusControl : UserControl
    {
        public ServerRecoveryStatusControl()
        {
            InitializeComponent();
        }
    }
}
