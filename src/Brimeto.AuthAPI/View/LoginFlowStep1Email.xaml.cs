/*
 * Code-behind for the email step. It loads the shared resources and, whenever the control gets
 * focus, passes focus on to its email text box.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Brimeto.AuthAPI.View
{
    public partial class LoginFlowStep1Email : UserControl
    {
        public LoginFlowStep1Email()
        {
            NORRALINResources.InitialiseResources(Resources);
            InitializeComponent();

            GotFocus += LoginFlowStep1Email_GotFocus;
        }

        /// <summary>
        /// The control's focus scope is used, so the text box becomes the focused element in the
        /// scope that contains this step.
        /// </summary>
        private void LoginFlowStep1Email_GotFocus(object sender, RoutedEventArgs e)
        {
            FocusManager.SetFocusedElement(FocusManager.GetFocusScope(this), LoginFlowStep1EmailTextBox);
        }
    }
}
