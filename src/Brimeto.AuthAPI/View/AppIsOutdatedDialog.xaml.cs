using System.Windows;
using System.Windows.Controls;
using Brimeto.CoreUtilities;

namespace Brimeto.AuthAPI.View
{
    public partial class AppIsOutdatedDialog : UserControl
    {
        public AppIsOutdatedDialog()
        {
            NORRALINResources.InitialiseResources(Resources);
            InitializeComponent();
        }
    }
}
