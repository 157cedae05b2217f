using System.Windows.Controls;

namespace Brimeto.AuthAPI.View
{
    public partial class LoginFlowStep2Token : UserControl
    {
        /// <summary>
        /// Code-behind for the token step. It loads the shared resources before InitializeComponent
        /// builds the XAML.
        /// </summary>
        public LoginFlowStep2Token()
        {
            NORRALINResources.InitialiseResources(Resources);
            InitializeComponent();
        }
    }
}
