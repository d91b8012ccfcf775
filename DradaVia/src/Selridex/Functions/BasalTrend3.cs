/*
 * Models y = a[0] + a[1]/(a[2] + a[3]*x), the BasalTrend2 curve with a scale a[3] on x, and
 * supplies the value, per-parameter partial derivatives, a four-value starting guess and the
 * parameter count. With a[3] = 1 it gives the same values as BasalTrend2 for the same first three
 * parameters. Any zero denominator makes GetY and the derivatives for indices 1 to 3 throw.
 */
using System;
namespace Selridex.Functions
{
    /// <summary>
    /// T = 98.6 - A/(B+C*Time)
    /// </summary>
    public class BasalTrend3 : BasalFunction
    {
        public BasalTrend3()
        {
        }

        public BasalTrend3(double stableStdDev, double stableSlope) : base(stableStdDev, stableSlope)
        {
        }

        #region implemented abstract members of Function

        public override FunctionType Type
        {
            get
            {
                return FunctionType.BaselTrend3;
            }
        }
        public override double[] InitialGuess
        {
            get
            {
                // The trailing 1 for a[3] makes the start match BasalTrend2's; at x = 0 the value
                // is 98.6 - 29/8 = 94.975.
                return new double[] {98.6,-29,8,1};
            }
        }
        /// <summary>
        /// Returns a[0] regardless of x; when a[3] is nonzero this is the level GetY approaches as
        /// x grows.
        /// </summary>
        public override double Estimate(double x, double[] a)
        {
            return a[0];
        }

        public override int ParameterCount
        {
            get
            {
                return 4;
            }
        }

        public override double GetY(double x, double[] a)
        {
            double denominator = a[2] + a[3] * x;

            if (denominator == 0)
            {
                throw new ArgumentOutOfRangeException();
            }

            return a[0] + a[1] / denominator;

        }

        public override double GetPartialDerivative(double x, double[] a, int parameterIndex)
        {
            // Computed once for every index, but only indices 1 to 3 check it, because the
            // parameter-0 derivative is the constant 1 and involves no division.
            double denominator = a[2] + a[3] * x;
            switch (parameterIndex)
            {
                case (0):
                    return 1.0;
                case (1):
                    {
                        if (denominator == 0)
                        {
                            throw new ArgumentOutOfRangeException();
                        }
                        return 1.0 / denominator;
                    }
                case (2):
                    {
                        if (denominator == 0)
                        {
                            throw new ArgumentOutOfRangeException();
                        }
                        return -a[1] / (denominator * denominator);
                    }
                case (3):
                    {
                        if (denominator == 0)
                        {
                            throw new ArgumentOutOfRangeException();
                        }
                        // Chain rule through a[3]*x: with the initial guess at x = 2 the
                        // denominator is 10, giving -(-29*2)/100 = 0.58.
                        return -(a[1] * x) / (denominator * denominator);
                    }
                default:
                    throw new ArgumentException("No such parameter index: " + parameterIndex);
            }

        }
        #endregion
    }
}
