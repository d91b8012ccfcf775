/*
 * Fits a single constant y = a[0], the simplest BasalFunction: the value and the estimate ignore
 * x, and the only valid parameter index is 0, whose derivative is 1.
 */
using System;
namespace Selridex.Functions
{
    /// <summary>
    /// y = a
    /// </summary>
    public class ConstantTemp : BasalFunction
    {
        /// <summary>
        /// Unlike the other function classes, this parameterless constructor passes fixed
        /// stableStdDev and stableSlope values to the base instead of relying on the base's
        /// parameterless constructor.
        /// </summary>
        public ConstantTemp() : base(0.005,0.0033333333333333335)
        {
        }

        public ConstantTemp(double stableStdDev, double stableSlope):base(stableStdDev, stableSlope)
        {
        }
        #region implemented abstract members of Function

        public override FunctionType Type
        {
            get
            {
                return FunctionType.ConstantTemperature;
            }
        }
        public override double[] InitialGuess
        {
            get
            {
                // One entry, matching ParameterCount; any index other than 0 in
                // GetPartialDerivative throws ArgumentException.
                return new double[] {98};
            }
        }
        public override double Estimate(double x, double[] a)
        {
            return a[0];
        }

        public override int ParameterCount
        {
            get
            {
                return 1;
            }
        }

        public override double GetY(double x, double[] a)
        {
            return a[0];
        }

        public override double GetPartialDerivative(double x, double[] a, int parameterIndex)
        {
            if (parameterIndex == 0)
            {
                return 1.0;
            }

            throw new ArgumentException("No such parameter index: " + parameterIndex);

        }
        #endregion
    }
}
