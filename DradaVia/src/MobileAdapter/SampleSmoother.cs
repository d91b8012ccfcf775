using System;
using System.Collections.Generic;
using System.Linq;

namespace DradaVia.MobileAdapter
{
    /// <summary>
    /// A moving average over the last Math.Round(smooth) points (at least 1). Values that are not
    /// finite, such as readings taken before calibration, are left out.
    /// </summary>
    public class SampleSmoother
    {
        public class TimedValue
        {
            public TimedValue(double time, double value)
            {
                Time = time;
                Value = value;
            }

            /// <summary>
            /// Seconds.
            /// </summary>
            public double Time { get; private set; }
            public double Value { get; private set; }
        }

        private readonly int m_count;
        private readonly Queue<double> m_values = new Queue<double>();

        public SampleSmoother(double smooth)
        {
            m_count = Math.Max(1, (int)Math.Round(smooth));
        }

        public void Reset()
        {
            m_values.Clear();
        }

        /// <summary>
        /// Null until enough points have come in; then the average at the latest point's time.
        /// </summary>
        public TimedValue AddPoint(double timeSeconds, double value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
                return null;

            m_values.Enqueue(value);
            if (m_values.Count > m_count)
                m_values.Dequeue();
            if (m_values.Count < m_count)
                return null;
            return new TimedValue(timeSeconds, m_values.Average());
        }
    }
}
