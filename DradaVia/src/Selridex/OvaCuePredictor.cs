using System;
using System.Collections.Generic;
using System.Linq;

namespace Selridex
{
    /// <summary>
    /// Settles an OvaCue reading: a value is given once n readings in a row lie within range and
    /// agree with each other. Readings out of range mean the sensor is not on tissue yet; a jump
    /// of more than SPIKE_LIMIT after two readings in range ends the reading.
    /// </summary>
    public class OvaCuePredictor
    {
        public const double MIN_READING = 38;
        public const double MAX_READING = 400;
        public const double SPIKE_LIMIT = 100;

        /// <summary>
        /// Readings agree when each is within this share of their mean (at least 2 units).
        /// </summary>
        public const double AGREEMENT = 0.02;

        public class Result
        {
            public PredictionStatus Status { get; set; }
            public double Value { get; set; }
            public double Progress { get; set; }
        }

        private readonly int m_count;
        private readonly List<double> m_readings = new List<double>();

        public OvaCuePredictor(int n)
        {
            m_count = Math.Max(1, n);
        }

        public void Reset()
        {
            m_readings.Clear();
        }

        public Result AddPoint(double value)
        {
            if (double.IsNaN(value) || value < MIN_READING || value > MAX_READING)
            {
                m_readings.Clear();
                return new Result { Status = PredictionStatus.OutOfRangeData, Value = value, Progress = 0 };
            }

            // The first reading in range may be smoothed with the last one out of range, so a jump
            // from it starts the run again.
            if (m_readings.Count > 0 && Math.Abs(value - m_readings[m_readings.Count - 1]) > SPIKE_LIMIT)
            {
                bool settled = m_readings.Count > 1;
                m_readings.Clear();
                if (settled)
                    return new Result { Status = PredictionStatus.TemperatureSpikeAbort, Value = value, Progress = 0 };
            }

            m_readings.Add(value);
            while (m_readings.Count > m_count)
                m_readings.RemoveAt(0);

            // Only the run of agreeing readings at the end counts towards the result.
            int agreeing = 1;
            while (agreeing < m_readings.Count && Agree(m_readings.Skip(m_readings.Count - agreeing - 1)))
                agreeing++;

            double mean = m_readings.Skip(m_readings.Count - agreeing).Average();
            var result = new Result { Value = mean, Progress = (double)agreeing / m_count };
            result.Status = agreeing == m_count ? PredictionStatus.PredictionAvailable : PredictionStatus.Collecting;
            return result;
        }

        private static bool Agree(IEnumerable<double> readings)
        {
            double mean = readings.Average();
            double tolerance = Math.Max(2.0, mean * AGREEMENT);
            return readings.All(r => Math.Abs(r - mean) <= tolerance);
        }
    }
}
