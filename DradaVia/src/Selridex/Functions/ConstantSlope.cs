/*
 * Fits a straight line y = a[0] + a[1]*x as a two-parameter BasalFunction. With no division there
 * are no out-of-range checks; only an unknown parameter index throws.
 */
using System;
namespace Selridex.Functions
{
    /// <summary>
    /// y = a + b*x
    /// </summary>
    public class ConstantSlope : BasalFunction
    {
        public ConstantSlope()
        {
        }

        public ConstantSlope(double stableStdDev, double stableSlope) : base(stableStdDev, stableSlope)
        {
        }
        #region implemented abstract members of Function

        public override FunctionType Type
        {
            get
            {
                return FunctionType.ConstantSlope;
            }
        }
        public override double[] InitialGuess
        {
            get
            {
                // Starts as a flat line at 98: zero slope gives 98 for every x.
                return new double[] {98,0};
            }
        }
        /// <summary>
        /// Unlike the curved trends, Estimate depends on x here and equals the fitted line itself.
        /// </summary>
        public override double Estimate(double x, double[] a)
        {
            return GetY(x, a);
        }

        public override int ParameterCount
        {
            get
            {
                return 2;
            }
        }

        public override double GetY(double x, double[] a)
        {
            return a[0] + a[1] * x;
        }

        public override double GetPartialDerivative(double x, double[] a, int parameterIndex)
        {
            if (parameterIndex == 0)
            {
                return 1.0;
            }

            if (1 == parameterIndex)
            {
                // The line is linear in a[1], so its derivative is x itself, e.g. 5 at x = 5
                // whatever the parameters are.
                return x;
            }

            throw new ArgumentException("No such parameter index: " + parameterIndex);

        }
        #endregion
    }
}
