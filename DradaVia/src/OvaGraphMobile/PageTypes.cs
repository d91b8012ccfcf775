namespace DradaVia.OvaGraphMobile
{
    public enum DateTimePickerMode
    {
        Date,
        Time,
        DateTime
    }

    /// <summary>
    /// Why a page asks to be dismissed.
    /// </summary>
    public enum DismisalReason
    {
        Accept,
        Cancel,
        Remove
    }

    public enum ExtendedPageButtonType
    {
        Ok,
        Cancel
    }
}
