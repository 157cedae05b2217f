/*
 * View model for the two-step login: the user enters an email address, a token is requested, and
 * then the token is entered and checked. Bound commands run the async workers DoGetToken and
 * DoVerifyToken. While a worker runs it turns IsEnabled off, sends Status through Processing, and
 * sets it to Email, Token or Finished from the server response. FirstClick, ConsentSendData and
 * AcceptPrivacyPolicy together produce AllowSending. Until the user first tries to send,
 * AllowSending is true, so the consent checks do not block the form in advance. Every setter skips
 * values that have not changed and raises PropertyChanged only when the value changes.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading.Tasks;
using Brimeto.CoreUtilities;
using Newtonsoft.Json.Linq;

namespace Brimeto.AuthAPI.View
{
    public class LoginFlowModel : INotifyPropertyChanged
    {
        #region Events
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion

        #region Private Members
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private SimpleRelayCommand _goBackCommand;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private SimpleRelayCommand _getTokenCommand;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private SimpleRelayCommand _verifyTokenCommand;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string _email;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string _token;
        /// <summary>
        /// Stays true until the first DoGetToken call, and while it is true AllowSending ignores
        /// the consent flags.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool _firstClick = true;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool? _consentSendData;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool? _acceptPrivacyPolicy;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string _companyLogoUrl;
        /// <summary>
        /// Starts as Processing. The dialog sets it to Email once its XAML is loaded.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private LoginFlowState _status = LoginFlowState.Processing;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool _isEnabled = true;
        #endregion

        public LoginFlowModel()
        {
            GetTokenCommand = new SimpleRelayCommand(o => DoGetToken());
            VerifyTokenCommand = new SimpleRelayCommand(o => DoVerifyToken(o));
            // Going back only resets Status. Email and Token keep their values.
            GoBackCommand = new SimpleRelayCommand(o => Status = LoginFlowState.Email);
        }

        public SimpleRelayCommand GoBackCommand
        {
            get { return _goBackCommand; }
            private set
            {
                if (Equals(_goBackCommand, value)) return;
                _goBackCommand = value;
                OnPropertyChanged(nameof(GoBackCommand));
            }
        }

        public SimpleRelayCommand GetTokenCommand
        {
            get { return _getTokenCommand; }
            private set
            {
                if (Equals(_getTokenCommand, value)) return;
                _getTokenCommand = value;
                OnPropertyChanged(nameof(GetTokenCommand));
            }
        }

        public SimpleRelayCommand VerifyTokenCommand
        {
            get { return _verifyTokenCommand; }
            private set
            {
                if (Equals(_verifyTokenCommand, value)) return;
                _verifyTokenCommand = value;
                OnPropertyChanged(nameof(VerifyTokenCommand));
            }
        }

        public string Email
        {
            get { return _email; }
            set
            {
                if (string.Equals(_email, value, StringComparison.Ordinal)) return;
                _email = value;
                OnPropertyChanged(nameof(Email));
            }
        }

        public string Token
        {
            get { return _token; }
            set
            {
                if (string.Equals(_token, value, StringComparison.Ordinal)) return;
                _token = value;
                OnPropertyChanged(nameof(Token));
            }
        }

        /// <summary>
        /// A change here also raises AllowSending, because that property is computed from this
        /// value.
        /// </summary>
        public bool FirstClick
        {
            get { return _firstClick; }
            set
            {
                if (_firstClick == value) return;
                _firstClick = value;
                OnPropertyChanged(nameof(AllowSending));
                OnPropertyChanged(nameof(FirstClick));
            }
        }

        public bool? ConsentSendData
        {
            get { return _consentSendData; }
            set
            {
                if (Nullable.Equals(_consentSendData, value)) return;
                _consentSendData = value;
                OnPropertyChanged(nameof(AllowSending));
                OnPropertyChanged(nameof(ConsentSendData));
            }
        }

        public bool? AcceptPrivacyPolicy
        {
            get { return _acceptPrivacyPolicy; }
            set
            {
                if (Nullable.Equals(_acceptPrivacyPolicy, value)) return;
                _acceptPrivacyPolicy = value;
                OnPropertyChanged(nameof(AllowSending));
                OnPropertyChanged(nameof(AcceptPrivacyPolicy));
            }
        }

        /// <summary>
        /// For example, after the first click with ConsentSendData true and AcceptPrivacyPolicy
        /// null, the result is false || (true &amp;&amp; false) = false.
        /// </summary>
        public bool AllowSending
        {
            get { return FirstClick || ConsentSendData == true && AcceptPrivacyPolicy == true; }
        }

        public string CompanyLogoUrl
        {
            get { return _companyLogoUrl; }
            set
            {
                if (string.Equals(_companyLogoUrl, value, StringComparison.Ordinal)) return;
                _companyLogoUrl = value;
                OnPropertyChanged(nameof(CompanyLogoUrl));
            }
        }

        public LoginFlowState Status
        {
            get { return _status; }
            set
            {
                if (_status == value) return;
                _status = value;
                OnPropertyChanged(nameof(Status));
            }
        }

        public bool IsEnabled
        {
            get { return _isEnabled; }
            private set
            {
                if (_isEnabled == value) return;
                _isEnabled = value;
                OnPropertyChanged(nameof(IsEnabled));
            }
        }

        #region Private Methods
        /// <summary>
        /// First checks the address format, then consent, then the mail exchanger of the domain.
        /// Only if all of these pass does it request a token and pick the next Status from the
        /// response. IsEnabled is turned back on at every exit.
        /// </summary>
        private async void DoGetToken()
        {
            IsEnabled = false;

            var email_validator = new LoginEmailAddressValidationRule();
            var valid_email = !string.IsNullOrWhiteSpace(Email) && email_validator.Validate(Email, Texts.Culture).IsValid;
            FirstClick = false;

            // Consent is checked before any network call. Unset flags become false, so
            // AllowSending and the checkbox bindings now show the missing consent.
            if (ConsentSendData != true || AcceptPrivacyPolicy != true)
            {
                if (ConsentSendData != true) ConsentSendData = false;
                if (AcceptPrivacyPolicy != true) AcceptPrivacyPolicy = false;
                IsEnabled = true;
                return;
            }

            if (valid_email)
            {
                // If the split or the MX lookup throws, the exception is swallowed and valid_email
                // keeps the result of the format check.
                try
                {
                    var domain = Email.Split('@')[1].Trim();
                    valid_email = await GenericEmailAddressValidationRule.CheckMX(domain);
                    // Stores the MX result per domain, so later checks of the same domain can use
                    // it.
                    GenericEmailAddressValidationRule.DomainCache[domain] = valid_email;

                    // Raised directly because Email has not changed, and the setter would not
                    // notify. Bindings on Email read it again after the cache update.
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Email)));
                }
                catch { }
            }

            if (valid_email)
            {
                Status = LoginFlowState.Processing;
                var res = await UserStatus.Status.RequestToken(Email) as JObject;
                // Keeps the Processing state on screen for at least 1.5 seconds after the response
                // arrives.
                await Task.Delay(1500);

                if (!res["company_logo"].IsNullOrEmpty())
                {
                    CompanyLogoUrl = (string)res["company_logo"];
                }

                // Goes to the token step only when generated_token is present and true. Otherwise
                // it returns to the email step.
                if (!res["generated_token"].IsNullOrEmpty() && (bool)res["generated_token"])
                    Status = LoginFlowState.Token;
                else
                    Status = LoginFlowState.Email;
            }

            IsEnabled = true;
        }

        /// <summary>
        /// The command parameter o is passed to GetDialogHost to find the dialog to close. If the
        /// token fails the format check, nothing is sent and Status stays where it is.
        /// </summary>
        private async void DoVerifyToken(object o)
        {
            IsEnabled = false;

            var token_validator = new TokenValidationRule();
            var valid_token = !string.IsNullOrWhiteSpace(Token) && token_validator.Validate(Token, Texts.Culture).IsValid;

            if (valid_token)
            {
                Status = LoginFlowState.Processing;
                var res = await UserStatus.Status.AttemptLogin(Email, Token) as JObject;

                // A non-null response without an invalid_token entry counts as success. Any other
                // response returns the user to the token step.
                if (res != null && res["invalid_token"].IsNullOrEmpty())
                {
                    // Clears the token, so it is not left in the model after a successful login.
                    Token = "";
                    Status = LoginFlowState.Finished;
                    var dh = UserStatus.Status.GetDialogHost(o);
                    if (dh != null) dh.IsOpen = false;
                }
                else 
                {                    
                    Status = LoginFlowState.Token;
                }
            }

            IsEnabled = true;
        }
        #endregion

        #region Methods
        /// <summary>
        /// Updates the logo only when company_logo is present and not whitespace. Otherwise the
        /// current URL is kept.
        /// </summary>
        public void UpdateFromJson(JObject jo)
        {
            if (!jo["company_logo"].IsNullOrEmpty() && !string.IsNullOrWhiteSpace((string)jo["company_logo"]))
                CompanyLogoUrl = (string)jo["company_logo"];
        } 

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion
    }
}
