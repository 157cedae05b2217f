/*
 * WPF rules for the sign-in form: the e-mail rule keeps the generic address check with its own
 * error text; the token rule rejects blank or non-alphanumeric input.
 */
using System.Globalization;
using System.Linq;
using System.Windows.Controls;
using Brimeto.CoreUtilities;

namespace Brimeto.AuthAPI.View
{
    public class LoginEmailAddressValidationRule : GenericEmailAddressValidationRule
    {
        protected override string ErrorMessage => Texts.InvalidEmailAddress;
    }

    /// <summary> A sign-in token: not blank, letters and digits only </summary>
    public class TokenValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            string token = value as string;
            // Any Unicode letter or digit passes; a non-string value becomes null and fails.
            bool valid = !string.IsNullOrWhiteSpace(token) && token.All(char.IsLetterOrDigit);
            return valid ? ValidationResult.ValidResult : new ValidationResult(false, Texts.InvalidToken);
        }
    }
}
