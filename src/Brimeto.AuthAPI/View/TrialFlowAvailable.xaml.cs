using System.Windows.Controls;
using Brimeto.CoreUtilities;

namespace Brimeto.AuthAPI.View
{
    public partial class TrialFlowAvailable : UserControl
    {
        public TrialFlowAvailable()
        {
            NORRALINResources.InitialiseResources(Resources);
            InitializeComponent();
        }
    }
}
