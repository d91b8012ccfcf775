/*
 * Records and queries timestamped app events in the persisted AppSettings.EventList, each stored
 * under a category key and a name such as a version string or tip slug. AppStarted must run first,
 * because the version it saves is used by DaysSinceVersionFirstRun and AppReviewed. Day counts
 * compare calendar dates and return -1 when no matching event exists.
 */
using System;
using DradaVia.Utils;

namespace DradaVia.OvaGraphMobile
{
    public static class EventManager
    {


        const string EventReportTitle = "event_manager";
        const string FirstRunEventKey = "first_run";



        /// <summary>
        /// Every call adds another entry; all named events share NAMED_EVENT_KEY and are told apart
        /// by eventName.
        /// </summary>
        public static void RecordNamedEvent(string eventName, DateTime eventTime)
        {
            AppSettings.EventList.AddEvent(NAMED_EVENT_KEY, eventName, eventTime);
            AppDebug.Event(EventReportTitle, eventName);
        }

        /// <summary>
        /// Returns DateTime.MinValue when the name has never been recorded.
        /// </summary>
        public static DateTime LatestNamedEvent(string eventName)
        {
            var eventInfo = AppSettings.EventList.FindLatestEvent(NAMED_EVENT_KEY, eventName);
            return eventInfo == null ? DateTime.MinValue : eventInfo.Time;                
        }

        //
        // AppStarted
        //
        public static void AppStarted(string version)
        {
            s_appVersion = version;
            // Only the first start of each version is recorded, so the stored time stays that
            // first run.
            if (AppSettings.EventList.FindLatestEvent(FirstRunEventKey, s_appVersion) == null)
            {
                AppDebug.Event(EventReportTitle, FirstRunEventKey, s_appVersion);
                AppSettings.EventList.AddEvent(FirstRunEventKey, s_appVersion,DateTime.Now );
            }
        }
        static string s_appVersion;

        //
        // First Run of this version
        //
        public static int DaysSinceVersionFirstRun
        {
            get
            {
                var eventInfo = AppSettings.EventList.FindLatestEvent(FirstRunEventKey, s_appVersion);
                if (eventInfo == null)
                {
                    return -1;
                }
                else
                {
                    // Compares dates, not elapsed hours: a first run at 23:50 yesterday, read at
                    // 00:10 today, gives 1.
                    return (DateTime.Now.Date - eventInfo.Time.Date).Days;
                }
            }
        }


        const string APP_REVIEWED_KEY = "app_reviewed";

        /// <summary>
        /// Adds an entry on every call, named by the version saved in AppStarted.
        /// </summary>
        public static void AppReviewed()
        {
            AppDebug.Event(EventReportTitle, APP_REVIEWED_KEY, s_appVersion);
            AppSettings.EventList.AddEvent(APP_REVIEWED_KEY, s_appVersion, DateTime.Now);
        }

        public static int DaysSinceAppReviewed
        {
            get
            {
                var eventInfo = AppSettings.EventList.FindLatestEvent(APP_REVIEWED_KEY, null);
                if (eventInfo == null)
                {
                    return -1;
                }
                else
                {
                    return (DateTime.Now.Date - eventInfo.Time.Date).Days;
                }
            }
        }

        const string TIP_READ_KEY = "tip_read";

        public static void MarkTipRead(string slug, DateTime date)
        {
            AppDebug.Event(EventReportTitle, TIP_READ_KEY, slug);
            // The event is logged on every call, but only the first read of a slug is stored, so
            // its date never moves later.
            if (AppSettings.EventList.FindLatestEvent(TIP_READ_KEY, slug) == null)
            {
                AppSettings.EventList.AddEvent(TIP_READ_KEY, slug, date);
            }            
        }

        //
        // Tip of the week
        //
        public static DateTime LatestTipReadDate
        {
            get
            {
                var eventInfo = AppSettings.EventList.FindLatestEvent(TIP_READ_KEY, null);
                if (eventInfo == null)
                {
                    return DateTime.MinValue;
                }
                else
                {
                    return eventInfo.Time;
                }
            }
        }


        /// <summary>
        /// Declared after its uses; a const is resolved at compile time, so its position does not
        /// matter.
        /// </summary>
        const string NAMED_EVENT_KEY = "named_event";

    }
}
