/*
 * Declares an empty coordinator class whose constructor does nothing.
 */
using Xamarin.Forms;

namespace DradaVia.OvaGraphMobile
{
    public class AppSettingsCoordinator
    {

        public AppSettingsCoordinator()
        {
        }

    }
}
