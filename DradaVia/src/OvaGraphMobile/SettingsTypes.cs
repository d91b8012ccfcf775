namespace DradaVia.OvaGraphMobile
{
    /// <summary>
    /// Raised by a settings object with itself (or the new value) when it has changed.
    /// </summary>
    public delegate void ValueUpdated(object sender);

    /// <summary>
    /// The names are stored in the settings and shown as "°F"/"°C".
    /// </summary>
    public enum TemperatureUnits
    {
        F,
        C
    }

    public enum OvaCueAlertType
    {
        None = 0,
        Vibrate = 1
    }
}
