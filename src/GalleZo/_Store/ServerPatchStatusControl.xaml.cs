using System.Windows.Controls;

namespace GalleZo._Store
{
    /// <summary>
    /// 서버 패치 진행 상태 표시 컨트롤
    /// </summary>
    public partial class ServerPatchStatusControl : UserControl
    {
        /// <summary>
        /// InitializeComponent must run first, since it creates progressBar and both text blocks;
        /// before that they are null.
        /// </summary>
        public ServerPatchStatusControl()
        {
            InitializeComponent();
        }
    }
}
