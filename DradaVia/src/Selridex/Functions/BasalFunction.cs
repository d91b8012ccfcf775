using System;
namespace Selridex.Functions
{
    public enum FunctionType
    {
        BaselTrend2,
        BaselTrend3,
        ConstantSlope,
        ConstantTemperature
    }

    /// <summary>
    /// A curve y = f(x; a) for a least-squares fit: its parameters' starting values, its value
    /// and its partial derivatives, and the estimate to report from fitted parameters.
    /// </summary>
    public abstract class BasalFunction
    {
        /// <summary>
        /// Without arguments the limits are a standard deviation of 0.005 and a slope of 1/300
        /// per second (0.2 per minute).
        /// </summary>
        protected BasalFunction() : this(0.005, 1.0 / 300.0)
        {
        }

        protected BasalFunction(double stableStdDev, double stableSlope)
        {
            StableStdDev = stableStdDev;
            StableSlope = stableSlope;
        }

        public double StableStdDev { get; private set; }
        public double StableSlope { get; private set; }

        public abstract FunctionType Type { get; }
        public abstract double[] InitialGuess { get; }
        public abstract int ParameterCount { get; }
        public abstract double Estimate(double x, double[] a);
        public abstract double GetY(double x, double[] a);
        public abstract double GetPartialDerivative(double x, double[] a, int parameterIndex);
    }
}
