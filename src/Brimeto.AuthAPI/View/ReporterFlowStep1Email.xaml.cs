using System.Windows.Controls;

namespace Brimeto.AuthAPI.View
{
    public partial class ReporterFlowStep1Email : UserControl
    {
        /// <summary>
        /// Code-behind for the reporter email step. It loads the shared resources before
        /// InitializeComponent builds the XAML.
        /// </summary>
        public ReporterFlowStep1Email()
        {
            NORRALINResources.InitialiseResources(Resources);
            InitializeComponent();
        }
    }
}
