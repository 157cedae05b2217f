using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Controls;
using DnsClient;

namespace Brimeto.CoreUtilities
{
    /// <summary> A well-formed e-mail address whose domain is not known to have no mail server </summary>
    public class GenericEmailAddressValidationRule : ValidationRule
    {
        private static readonly Regex AddressPattern = new Regex(@"^[^@\s]+@([^@\s]+\.[^@\s.]+)$");

        /// <summary> Domains whose MX records were looked up: whether they have any </summary>
        public static Dictionary<string, bool> DomainCache { get; } = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        protected virtual string ErrorMessage => "This is not a valid e-mail address";

        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            var match = AddressPattern.Match((value as string ?? "").Trim());
            bool valid = match.Success && !(DomainCache.TryGetValue(match.Groups[1].Value, out bool hasMX) && !hasMX);
            return valid ? ValidationResult.ValidResult : new ValidationResult(false, ErrorMessage);
        }

        /// <summary> Whether the domain has MX records; throws when the lookup fails </summary>
        public static async Task<bool> CheckMX(string domain)
        {
            var answer = await new LookupClient().QueryAsync(domain, QueryType.MX);
            return answer.Answers.MxRecords().Any();
        }
    }
}
