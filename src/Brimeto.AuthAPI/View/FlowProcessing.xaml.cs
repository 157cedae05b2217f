using System.Windows.Controls;
using Brimeto.CoreUtilities;

namespace Brimeto.AuthAPI.View
{
    public partial class FlowProcessing : UserControl
    {
        public FlowProcessing()
        {
            NORRALINResources.InitialiseResources(Resources);
            InitializeComponent();
        }
    }
}
