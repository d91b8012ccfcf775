/*
 * Keeps a time-stamped log of typed events and answers which matching event is most recent.
 * AddEvent creates the list lazily, appends, then raises ValueUpdated so a listener sees each
 * addition. FindLatestEvent scans the whole list and does not rely on insertion order.
 */
using System;
using System.Collections.Generic;

namespace DradaVia.OvaGraphMobile
{

    public class EventInfo
    {
        public DateTime Time { get; set; }
        public string Type { get; set; }
        public string Value { get; set; }
    }

    public class EventList
    {
        internal event ValueUpdated ValueUpdated;

        public List<EventInfo> Events { get; set; }

        void RaiseValueUpdated()
        {
            ValueUpdated?.Invoke(this);
        }

        /// <summary>
        /// Stamps the event with DateTime.Now, which is local time.
        /// </summary>
        public void AddEvent(string type, string value)
        {
            AddEvent(type, value, DateTime.Now);
        }

        public void AddEvent(string type, string value, DateTime time)
        {
            if (this.Events == null)
            {
                this.Events = new List<EventInfo>();
            }

            this.Events.Add(new EventInfo
            {
                Type = type,
                Value = value,
                Time = time,
            });
            RaiseValueUpdated();
        }

        /// <summary>
        /// Returns null when the list is null or nothing matches. A null or empty value matches any
        /// Value of the given type. When two events have the same Time, the earlier list entry is
        /// kept, because the comparison is strict.
        /// </summary>
        public EventInfo FindLatestEvent(string type, string value = null)
        {
            EventInfo latestEvent = null;
            if (this.Events != null)
            {
                foreach (var e in Events)
                {
                    if (e.Type == type)
                    {
                        if (string.IsNullOrEmpty(value) || (e.Value == value))
                        {
                            if ((latestEvent == null) || (latestEvent.Time < e.Time))
                            {
                                latestEvent = e;
                            }
                        }
                    }
                }
            }
            return latestEvent;
        }
    }
}
