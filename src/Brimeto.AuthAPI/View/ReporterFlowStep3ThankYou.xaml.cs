using System.Windows.Controls;

namespace Brimeto.AuthAPI.View
{
    public partial class ReporterFlowStep3ThankYou : UserControl
    {
        /// <summary>
        /// Code-behind for the reporter thank-you step. It loads the shared resources before
        /// InitializeComponent builds the XAML.
        /// </summary>
        public ReporterFlowStep3ThankYou()
        {
            NORRALINResources.InitialiseResources(Resources);
            InitializeComponent();
        }
    }
}
