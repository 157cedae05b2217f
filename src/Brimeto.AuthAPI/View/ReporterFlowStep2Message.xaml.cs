using System.Windows.Controls;

namespace Brimeto.AuthAPI.View
{
    public partial class ReporterFlowStep2Message : UserControl
    {
        /// <summary>
        /// Code-behind for the reporter message step. It loads the shared resources before
        /// InitializeComponent builds the XAML.
        /// </summary>
        public ReporterFlowStep2Message()
        {
            NORRALINResources.InitialiseResources(Resources);
            InitializeComponent();
        }
    }
}
