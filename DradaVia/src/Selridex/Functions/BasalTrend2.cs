/*
 * Models the curve y = a[0] + a[1]/(a[2] + x) as a three-parameter BasalFunction, supplying its
 * value, the partial derivative for each parameter, a starting parameter set and a parameter
 * count. GetY and GetPartialDerivative read the same array layout, so InitialGuess, ParameterCount
 * and the switch indices must stay in step. A zero denominator makes GetY and the parameter-1 and
 * parameter-2 derivatives throw.
 */
using System;
namespace Selridex.Functions
{
    /// <summary>
    /// T = 98.6 - A/(B+Time)
    /// </summary>
    public class BasalTrend2 : BasalFunction
    {

        public BasalTrend2()
        {
        }

        public BasalTrend2(double stableStdDev, double stableSlope) : base(stableStdDev, stableSlope)
        {
        }
        #region implemented abstract members of Function

        public override FunctionType Type
        {
            get
            {
                return FunctionType.BaselTrend2;
            }
        }

        public override double[] InitialGuess
        {
            get
            {
                // At x = 0 this start gives 98.6 + (-29)/8 = 94.975, and at x = 21 it gives 98.6 -
                // 29/29 = 97.6, so the curve begins below a[0] and rises toward it.
                return new double[] {98.6,-29,8};
            }
        }
        /// <summary>
        /// Ignores x and returns a[0], the level GetY approaches as x grows, because a[1]/(a[2]+x)
        /// shrinks toward zero.
        /// </summary>
        public override double Estimate(double x, double[] a)
        {
            return a[0];
        }

        public override int ParameterCount
        {
            get
            {
                return 3;
            }
        }

        public override double GetY(double x, double[] a)
        {
            double denominator = a[2] + x;

            // Only an exact zero is rejected; a denominator close to zero still returns a very
            // large value.
            if (denominator == 0)
            {
                throw new ArgumentOutOfRangeException();
            }

            return a[0] + a[1] / denominator;

        }

        public override double GetPartialDerivative(double x, double[] a, int parameterIndex)
        {
            switch (parameterIndex)
            {
                case (0):
                    return 1.0;
                case (1):
                    {
                        double denominator = a[2] + x;
                        if (denominator == 0)
                        {
                            throw new ArgumentOutOfRangeException();
                        }
                        return 1.0 / denominator;
                    }
                case (2):
                    {
                        double denominator = a[2] + x;
                        if (denominator == 0)
                        {
                            throw new ArgumentOutOfRangeException();
                        }
                        // Derivative of a[1]/(a[2]+x) with respect to a[2]; with the initial guess
                        // at x = 0 it is 29/64 = 0.453125.
                        return -a[1] / (denominator * denominator);
                    }
                default:
                    throw new ArgumentException("No such parameter index: " + parameterIndex);
            }

        }
        #endregion
    }
}
