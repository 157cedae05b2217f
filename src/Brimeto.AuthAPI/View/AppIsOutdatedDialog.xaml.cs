/*
 * Code-behind for a user control that passes its resource dictionary to
 * NORRALINResources.InitialiseResources before InitializeComponent loads the XAML.
 */
using System.Windows.Controls;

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
