using System;
using Newtonsoft.Json.Linq;

namespace Brimeto.AuthAPI
{
    public static class JTokenExtensions
    {
        /// <summary> True for a missing token, JSON null, an empty string, an empty array or an empty object </summary>
        public static bool IsNullOrEmpty(this JToken token)
        {
            return token == null
                || token.Type == JTokenType.Null
                || token.Type == JTokenType.Undefined
                || (token.Type == JTokenType.String && (string)token == "")
                || (token is JContainer container && !container.HasValues);
        }

        /// <summary> The token as a date; throws when it is no date (a boolean, a number, null) </summary>
        public static DateTime GetDateTime(this JToken token)
        {
            return (DateTime)token;
        }
    }
}
