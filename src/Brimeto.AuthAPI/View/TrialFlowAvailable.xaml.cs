using System.Windows.Controls;

namespace Brimeto.AuthAPI.View
{
    public partial class TrialFlowAvailable : UserControl
    {
        /// <summary>
        /// Code-behind for the trial-available view. It loads the shared resources before
        /// InitializeComponent builds the XAML.
        /// </summary>
        public TrialFlowAvailable()
        {
            NORRALINResources.InitialiseResources(Resources);
            InitializeComponent();
        }
    }
}
