/*
 * Subclasses Entry without adding members, giving pages a distinct entry type.
 */
using Xamarin.Forms;

namespace DradaVia.OvaGraphMobile
{
    public class ExtendedEntry : Entry
    {
    }
}
