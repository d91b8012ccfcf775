namespace DradaVia.OvaGraphMobile.Controls.Cells
{
    /// <summary>
    /// Which cell shows a list item.
    /// </summary>
    public enum ListItemAppearanceHint
    {
        NameValue,
        NameDescription,
        Banner,
        Footer,
        Spacer
    }
}
