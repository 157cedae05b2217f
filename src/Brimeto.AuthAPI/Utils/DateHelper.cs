using System;

namespace Brimeto.Utils
{
    public static class DateHelper
    {
        private static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary> Seconds since the Unix epoch, UTC </summary>
        public static double CurrentTimestamp()
        {
            return (DateTime.UtcNow - UnixEpoch).TotalSeconds;
        }
    }
}
