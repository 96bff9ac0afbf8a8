/*
 * WPF user control code-behind; its constructor only loads the XAML-defined layout.
 */
using System.Windows.Controls;

namespace GalleZo._Store
{
    public partial class ServerNatStatusControl : UserControl
    {
        public ServerNatStatusControl()
        {
            InitializeComponent();
        }
    }
}
