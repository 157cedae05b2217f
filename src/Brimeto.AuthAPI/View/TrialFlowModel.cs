/*
 * View model for the trial offer of one NORRALINApplication. Status and the display texts are
 * computed from UserStatus.Status and from Application. StartTrialCommand starts a trial,
 * refreshes the user status and then swaps in the refreshed application object. A single static
 * instance, Model, is available for binding.
 */
using System.ComponentModel;
using PropertyChanged;

namespace Brimeto.AuthAPI.View
{
    /// <summary>
    /// The PropertyChanged.Fody attribute adds change notifications to auto-properties such as
    /// Application when the project is built.
    /// </summary>
    [AddINotifyPropertyChangedInterface]
    public class TrialFlowModel : INotifyPropertyChanged
    {
        public TrialFlowModel()
        {
            // The order matters: start the trial, refresh the user status, then look up the
            // refreshed application by its Uuid.
            StartTrialCommand = new SimpleRelayCommand(async o =>
            {
                await UserStatus.Status.UseTrialForApp(Application);
                await UserStatus.Status.Update();
                Application = UserStatus.Status.AppFromUUID(Application.Uuid);

                // Status is computed, so it has no setter that could notify. It is raised here by
                // hand so the view reads it again.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Application)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Status)));
            });
        }                
        
        /// <summary>
        /// Checked in order: a busy user status always means Processing, even if the trial is
        /// already active.
        /// </summary>
        public TrialFlowState Status
        {
            get
            {
                if (UserStatus.Status.IsBusy)
                    return TrialFlowState.Processing;
                else if (Application.IsTrial)
                    return TrialFlowState.Active;
                else if (Application.IsTrialAvailable)
                    return TrialFlowState.Available;
                return TrialFlowState.NotAvailable;
            }
        }

        public NORRALINApplication Application { get; set; }

        public string TrialActive 
        { 
            get { return string.Format(Texts.TrialActiveForApp, Application.Name); } 
        }

        public string TrialAvailable 
        { 
            get { return string.Format(Texts.TrialAvailableForApp, Application.Name); } 
        }

        public string TrialNotAvailable 
        { 
            get { return string.Format(Texts.TrialNotAvailableForApp, Application.Name); } 
        }

        public string StartAppTest 
        { 
            get { return string.Format(Texts.StartTrialForApp, Application.Name); } 
        }        

        public SimpleRelayCommand StartTrialCommand { get; private set; }
        #region Model
        public static TrialFlowModel Model { get; private set; } = new TrialFlowModel();

        public event PropertyChangedEventHandler PropertyChanged;
        #endregion
    }
}
