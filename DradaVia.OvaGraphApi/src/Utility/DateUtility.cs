using System;

namespace DradaVia.OvaGraphApi.Utility {
    public static class DateUtility {
        private static readonly DateTime s_epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Unix seconds to a UTC DateTime.
        /// </summary>
        public static DateTime DateTimeFromTimestamp(int timestamp) {
            return s_epoch.AddSeconds(timestamp);
        }
    }
}
