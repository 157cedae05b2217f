/*
 * Code-behind for the login dialog, which takes a new LoginFlowModel as its data context. It
 * builds a shared StackPanel style in code, so that each step panel is shown only while the
 * model's Status matches that panel's Tag. It then loads the XAML and moves the model from its
 * initial Processing state to the Email step.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Brimeto.CoreUtilities;

namespace Brimeto.AuthAPI.View
{
    public partial class LoginFlowDialog : UserControl
    {
        public LoginFlowDialog()
        {
            DataContext = new LoginFlowModel();

            NORRALINResources.InitialiseResources(Resources);

            // StackPanels using this style are centred and start Collapsed, so a panel is hidden
            // unless a trigger below makes it visible.
            Style flow_state_style = new Style(typeof(StackPanel));
            flow_state_style.Setters.Add(new Setter(StackPanel.HorizontalAlignmentProperty, HorizontalAlignment.Center));
            flow_state_style.Setters.Add(new Setter(StackPanel.VerticalAlignmentProperty, VerticalAlignment.Center));
            flow_state_style.Setters.Add(new Setter(VisibilityProperty, Visibility.Collapsed));

            // Compares the model's Status with the panel's own Tag through the converter. When the
            // converter returns true, the panel becomes Visible.
            MultiBinding mb = new MultiBinding();
            mb.Converter = new EqualityConverter();
            mb.Bindings.Add(new Binding("Status")
            {
                Mode = BindingMode.OneWay,
                UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
            });
            mb.Bindings.Add(new Binding("Tag")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.Self)
            });
            // Follows whether the element named LoginFlowStep1Container is visible, so the second
            // trigger can give it focus.
            Binding first_step_binding = new Binding("IsVisible")
            {
                ElementName = "LoginFlowStep1Container"
            };
            DataTrigger dt = new DataTrigger()
            {
                Binding = mb,
                Value = true
            };
            dt.Setters.Add(new Setter(VisibilityProperty, Visibility.Visible));
            flow_state_style.Triggers.Add(dt);            
            DataTrigger dt2 = new DataTrigger()
            {
                Binding = first_step_binding,
                Value = true
            };
            dt2.Setters.Add(new Setter(FocusManager.FocusedElementProperty, new Binding()
            {
                ElementName = "LoginFlowStep1Container"
            }));
            flow_state_style.Triggers.Add(dt2);            

            // The style has to be in Resources before InitializeComponent runs, so the XAML can
            // find it by the key LoginFlowStateStyle.
            Resources.Add("LoginFlowStateStyle", flow_state_style);
            InitializeComponent();
            // Set after the XAML is built, so the change from the default Processing state to
            // Email reaches bindings that already exist.
            Model.Status = LoginFlowState.Email;
        }

        /// <summary>
        /// Returns null if DataContext has been replaced by something that is not a LoginFlowModel.
        /// </summary>
        private LoginFlowModel Model => DataContext as LoginFlowModel;
    }
}
