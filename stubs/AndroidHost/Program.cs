// Stand-in for the part of Android that starts an app: it creates the activity marked
// MainLauncher, has it created on the main thread, and runs the main thread's loop until Ctrl-C.
using System.Reflection;
using Android.App;
using Android.OS;

var launcher = typeof(DradaVia.OvaGraphMobile.Droid.MainActivity).Assembly.GetTypes()
    .Single(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
var activity = (Activity)Activator.CreateInstance(launcher);

Console.CancelKeyPress += (sender, e) =>
{
    e.Cancel = true;
    Looper.MainLooper.Quit();
};
new Handler(Looper.MainLooper).Post(() => new Instrumentation().CallActivityOnCreate(activity, null));
Looper.Loop();
