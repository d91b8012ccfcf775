/*
 * Declares the status values and an event-argument type that carries one sensor reading, with its
 * type, value, time and source, plus a status. The constructor sets every field except Handled, so
 * a receiver can only mark the event as handled.
 */
using System;
using DradaVia.MobileAdapter;
using DradaVia.OvaGraphApi;
using DradaVia.Utils;
using FFImageLoading.Forms;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace DradaVia.OvaGraphMobile.Pages
{
    public enum MobileAdapterPageStatus
    {
        unknown,
        ready,
        pending,
        completed,
        Cancel,
        Success,
        Failure,
    }

    public class MobileAdapterResultArgs : EventArgs
    {
        public MobileAdapterPageStatus Status { get; private set; }
        public MobileAdapterSensorType SensorType { get; private set; }
        public double Value { get; private set; }
        public DateTime Time { get; private set; }
        public string Source { get; private set; }
        /// <summary>
        /// The only property with a public setter, so an event handler can flag that it has dealt
        /// with the result.
        /// </summary>
        public bool Handled { get; set; }

        public MobileAdapterResultArgs(MobileAdapterPageStatus status, MobileAdapterSensorType sensorType, double value, DateTime time, string source)
        {
            Status = status;
            SensorType = sensorType;
            Value = value;
            Time = time;
            Source = source;
        }
    }
}
