using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Selridex.Functions;

namespace Selridex
{
    /// <summary>
    /// Predicts the temperature a thermistor will settle at, long before it settles. Once the
    /// sensor is engaged (within ENGAGE_MARGIN of the plausible range), the samples from
    /// SETTLE_SECONDS later on (the first ones still mix in the sensor's earlier reading) are
    /// fitted with a basal curve whose level a[0] is the settled temperature; the prediction
    /// is given when successive estimates agree. Samples that come within SAME_TIME of the one
    /// before (audio arrives in blocks, so a block's samples share one time) are taken as one
    /// point, their mean. A prediction, or an abort, stands until Reset.
    /// </summary>
    public class TemperaturePredictor
    {
        private const double ENGAGE_MARGIN = 6.0;
        private const double EXTREME_MARGIN = 5.0;
        private const double REVERSAL_DROP = 1.0;
        private const int MIN_FIT_POINTS = 8;
        private const double MIN_FIT_SECONDS = 10.0;
        private const double EXPECTED_SECONDS = 60.0;
        private const int STABLE_ESTIMATES = 3;
        private const double STABLE_SPREAD = 0.05;
        private const double SAME_TIME = 0.1;
        private const double SETTLE_SECONDS = 2.0;

        private readonly BasalFunction m_curve;
        private readonly BasalFunction m_flat = new ConstantTemp();
        private readonly double m_minTemp;
        private readonly double m_maxTemp;
        private readonly bool m_debug;

        private readonly List<double> m_x = new List<double>();
        private readonly List<double> m_y = new List<double>();
        private readonly List<double> m_estimates = new List<double>();
        private readonly List<double[]> m_report = new List<double[]>();
        private double m_engageTime;
        private double m_peak;
        private int m_merged;
        private PredictionStatus m_final;

        /// <summary>
        /// order 3 fits BasalTrend3, any other BasalTrend2. minTemp and maxTemp bound a plausible
        /// result; debug keeps every sample for BuildReport.
        /// </summary>
        public TemperaturePredictor(int order, double minTemp, double maxTemp, bool debug)
        {
            m_curve = order == 3 ? (BasalFunction)new BasalTrend3() : new BasalTrend2();
            m_minTemp = minTemp;
            m_maxTemp = maxTemp;
            m_debug = debug;
            Reset();
        }

        public double Estimate { get; private set; }

        /// <summary>
        /// 0 until the sensor is engaged, then rising with the time collected, 1 with a prediction.
        /// </summary>
        public double Progress { get; private set; }

        public void Reset()
        {
            m_x.Clear();
            m_y.Clear();
            m_estimates.Clear();
            m_report.Clear();
            m_engageTime = double.NaN;
            m_peak = double.MinValue;
            m_merged = 0;
            m_final = PredictionStatus.Collecting;
            Estimate = double.NaN;
            Progress = 0;
        }

        public PredictionStatus Add(double elapsedSeconds, double temperature)
        {
            if (m_debug)
                m_report.Add(new[] { elapsedSeconds, temperature, Estimate });
            if (m_final == PredictionStatus.Collecting)
                m_final = Next(elapsedSeconds, temperature);
            return m_final;
        }

        private PredictionStatus Next(double elapsedSeconds, double temperature)
        {
            if (temperature > m_maxTemp + EXTREME_MARGIN)
                return PredictionStatus.ExtremeTemperatureAbort;

            if (double.IsNaN(m_engageTime))
            {
                if (temperature < m_minTemp - ENGAGE_MARGIN)
                    return PredictionStatus.Collecting;
                m_engageTime = elapsedSeconds;
            }

            // Falling well below the highest sample means the sensor has come away.
            if (temperature < m_peak - REVERSAL_DROP)
                return PredictionStatus.DataTrendReversal;
            m_peak = Math.Max(m_peak, temperature);

            double x = elapsedSeconds - m_engageTime;
            if (x < SETTLE_SECONDS)
                return PredictionStatus.Collecting;
            int last = m_x.Count - 1;
            if (last >= 0 && x - m_x[last] < SAME_TIME)
            {
                m_merged++;
                m_y[last] += (temperature - m_y[last]) / m_merged;
                return PredictionStatus.Collecting;
            }
            m_merged = 1;
            m_x.Add(x);
            m_y.Add(temperature);
            double span = x;
            Progress = Math.Min(0.95, span / EXPECTED_SECONDS);
            if (m_x.Count < MIN_FIT_POINTS || span < MIN_FIT_SECONDS)
                return PredictionStatus.Collecting;

            double estimate = FlatLevel();
            if (double.IsNaN(estimate))
            {
                double[] a = Fit(m_curve, m_x, m_y);
                estimate = a == null ? double.NaN : m_curve.Estimate(span, a);
            }
            if (double.IsNaN(estimate) || double.IsInfinity(estimate))
                return PredictionStatus.Collecting;

            Estimate = estimate;
            m_estimates.Add(estimate);
            var recent = m_estimates.Skip(m_estimates.Count - STABLE_ESTIMATES).ToList();
            if (recent.Count < STABLE_ESTIMATES || recent.Max() - recent.Min() > STABLE_SPREAD)
                return PredictionStatus.Collecting;

            if (Estimate < m_minTemp || Estimate > m_maxTemp)
                return PredictionStatus.OutOfRangeData;

            Progress = 1;
            return PredictionStatus.PredictionAvailable;
        }

        /// <summary>
        /// The mean of the last samples when they already lie flat and steady, else NaN.
        /// </summary>
        private double FlatLevel()
        {
            var x = m_x.Skip(m_x.Count - MIN_FIT_POINTS).ToList();
            var y = m_y.Skip(m_y.Count - MIN_FIT_POINTS).ToList();
            double[] line = Fit(new ConstantSlope(), x, y);
            if (line == null || Math.Abs(line[1]) >= m_flat.StableSlope)
                return double.NaN;

            double mean = y.Average();
            double stdDev = Math.Sqrt(y.Sum(v => (v - mean) * (v - mean)) / y.Count);
            return stdDev < m_flat.StableStdDev ? m_flat.Estimate(x[x.Count - 1], new[] { mean }) : double.NaN;
        }

        /// <summary>
        /// Levenberg-Marquardt least squares of the curve through the points, from the curve's
        /// initial guess; null when it cannot be fitted.
        /// </summary>
        private static double[] Fit(BasalFunction curve, IList<double> xs, IList<double> ys)
        {
            int n = curve.ParameterCount;
            double[] a = curve.InitialGuess;
            double cost = Cost(curve, xs, ys, a);
            double lambda = 0.001;
            try
            {
                for (int iteration = 0; iteration < 200 && lambda < 1e10; iteration++)
                {
                    var normal = new double[n, n];
                    var gradient = new double[n];
                    for (int i = 0; i < xs.Count; i++)
                    {
                        double r = ys[i] - curve.GetY(xs[i], a);
                        var d = new double[n];
                        for (int j = 0; j < n; j++)
                            d[j] = curve.GetPartialDerivative(xs[i], a, j);
                        for (int j = 0; j < n; j++)
                        {
                            gradient[j] += d[j] * r;
                            for (int k = 0; k < n; k++)
                                normal[j, k] += d[j] * d[k];
                        }
                    }
                    for (int j = 0; j < n; j++)
                        normal[j, j] *= 1 + lambda;

                    double[] step = Solve(normal, gradient);
                    double[] trial = step == null ? null : a.Select((v, j) => v + step[j]).ToArray();
                    double trialCost = trial == null ? double.PositiveInfinity : Cost(curve, xs, ys, trial);
                    if (trialCost < cost)
                    {
                        bool converged = cost - trialCost < 1e-12 * (1 + cost);
                        a = trial;
                        cost = trialCost;
                        lambda /= 10;
                        if (converged)
                            break;
                    }
                    else
                    {
                        lambda *= 10;
                    }
                }
            }
            catch (ArgumentOutOfRangeException)
            {
                // A derivative at a pole of the curve; the best parameters so far stand.
            }
            return double.IsInfinity(cost) || double.IsNaN(cost) ? null : a;
        }

        private static double Cost(BasalFunction curve, IList<double> xs, IList<double> ys, double[] a)
        {
            try
            {
                double sum = 0;
                for (int i = 0; i < xs.Count; i++)
                {
                    double r = ys[i] - curve.GetY(xs[i], a);
                    sum += r * r;
                }
                return double.IsNaN(sum) ? double.PositiveInfinity : sum;
            }
            catch (ArgumentOutOfRangeException)
            {
                return double.PositiveInfinity;
            }
        }

        /// <summary>
        /// Gaussian elimination with partial pivoting; null for a singular system.
        /// </summary>
        private static double[] Solve(double[,] m, double[] b)
        {
            int n = b.Length;
            var x = (double[])b.Clone();
            for (int col = 0; col < n; col++)
            {
                int pivot = col;
                for (int row = col + 1; row < n; row++)
                    if (Math.Abs(m[row, col]) > Math.Abs(m[pivot, col]))
                        pivot = row;
                if (Math.Abs(m[pivot, col]) < 1e-15)
                    return null;
                for (int k = 0; k < n; k++)
                {
                    double t = m[col, k]; m[col, k] = m[pivot, k]; m[pivot, k] = t;
                }
                double tb = x[col]; x[col] = x[pivot]; x[pivot] = tb;
                for (int row = col + 1; row < n; row++)
                {
                    double f = m[row, col] / m[col, col];
                    for (int k = col; k < n; k++)
                        m[row, k] -= f * m[col, k];
                    x[row] -= f * x[col];
                }
            }
            for (int row = n - 1; row >= 0; row--)
            {
                for (int k = row + 1; k < n; k++)
                    x[row] -= m[row, k] * x[k];
                x[row] /= m[row, row];
            }
            return x;
        }

        /// <summary>
        /// The samples kept in debug mode, one line each: time and temperature, and unless simple
        /// the estimate known when the sample came in.
        /// </summary>
        public StringBuilder BuildReport(StringBuilder sb, bool simple, char separator)
        {
            sb.AppendLine(simple ? $"time{separator}temperature" : $"time{separator}temperature{separator}estimate");
            foreach (var row in m_report)
            {
                sb.Append(row[0].ToString("F2")).Append(separator).Append(row[1].ToString("F3"));
                if (!simple)
                    sb.Append(separator).Append(double.IsNaN(row[2]) ? "" : row[2].ToString("F3"));
                sb.AppendLine();
            }
            return sb;
        }
    }
}
