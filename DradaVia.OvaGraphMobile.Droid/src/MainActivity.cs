using Android.App;
using Android.OS;
using DradaVia.MobileAdapter;
using DradaVia.Utils;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace DradaVia.OvaGraphMobile.Droid
{
    [Activity(Label = "OvaGraph", MainLauncher = true)]
    public class MainActivity : FormsAppCompatActivity
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            Forms.Init(this, savedInstanceState);
            Plugin.CurrentActivity.CrossCurrentActivity.Current.Init(this, savedInstanceState);

            // The shared app keeps these in static fields the first time it touches them, which
            // App's constructor does, so they are registered before it runs.
            DependencyService.Register<IPlatformUtils, PlatformUtilsDroid>();
            DependencyService.Register<IAppDirectory, AppDirectoryPlatform>();
            DependencyService.Register<IAppFileInterface, AppFileInterface>();
            DependencyService.Register<IMobileAdapterAudio, MobileAdapterAudio>();
            DependencyService.Register<IAppDebug, AppDebugPlatform>();

            LoadApplication(new App());
        }
    }
}
