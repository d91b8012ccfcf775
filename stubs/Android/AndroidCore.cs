// Stand-in for the core of Mono.Android (Android.App, Android.Content, Android.OS and the small
// namespaces beside them): only the members the Android head calls, working on this machine.
// Permissions are granted; the package's name and version come from the app's
// AndroidManifest.xml beside the program.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;

namespace Android
{
    public sealed class Manifest
    {
        public sealed class Permission
        {
            public const string AccessCoarseLocation = "android.permission.ACCESS_COARSE_LOCATION";
            public const string AccessFineLocation = "android.permission.ACCESS_FINE_LOCATION";
            public const string RecordAudio = "android.permission.RECORD_AUDIO";
        }
    }

    public sealed class Resource
    {
    }
}

namespace Android.Runtime
{
    public static class ResourceIdManager
    {
        public static void UpdateIdValues()
        {
        }
    }
}

namespace Android.Content
{
    public abstract class Context : Java.Lang.Object
    {
        public const string AudioService = "audio";
        public const string PowerService = "power";

        private static readonly Media.AudioManager s_audioManager = new Media.AudioManager();
        private static readonly OS.PowerManager s_powerManager = new OS.PowerManager();
        private static readonly PM.PackageManager s_packageManager = new PM.PackageManager();
        private readonly List<BroadcastReceiver> m_receivers = new List<BroadcastReceiver>();

        public Java.Lang.Object GetSystemService(string name)
        {
            switch (name)
            {
                case AudioService: return s_audioManager;
                case PowerService: return s_powerManager;
                default: return null;
            }
        }

        public PM.PackageManager PackageManager => s_packageManager;

        public string PackageName => s_packageManager.ManifestPackage;

        /// <summary>
        /// No other app is here to take the intent: it is printed.
        /// </summary>
        public void StartActivity(Intent intent)
        {
            Console.WriteLine("Activity started: {0} {1}", intent.Action, intent.Data);
        }

        public Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter)
        {
            lock (m_receivers)
            {
                m_receivers.Add(receiver);
            }
            // This stub always returns null and never calls OnReceive. On Android, registering
            // returns the latest matching sticky broadcast, if one exists, and delivers later
            // broadcasts to the receiver.
            return null;
        }

        public void UnregisterReceiver(BroadcastReceiver receiver)
        {
            lock (m_receivers)
            {
                if (!m_receivers.Remove(receiver))
                    throw new ArgumentException("Receiver not registered: " + receiver);
            }
        }
    }

    public class Intent : Java.Lang.Object
    {
        public const string ActionView = "android.intent.action.VIEW";
        public const string ActionHeadsetPlug = "android.intent.action.HEADSET_PLUG";
        public const string ActionNewOutgoingCall = "android.intent.action.NEW_OUTGOING_CALL";

        public Intent(string action)
        {
            Action = action;
        }

        public Intent(string action, Net.Uri uri) : this(action)
        {
            Data = uri;
        }

        public string Action { get; }
        public Net.Uri Data { get; }

        /// <summary>
        /// Nothing here sends broadcasts, so an intent carries no extras.
        /// </summary>
        public int GetIntExtra(string name, int defaultValue)
        {
            return defaultValue;
        }

        public string GetStringExtra(string name)
        {
            return null;
        }
    }

    public class IntentFilter : Java.Lang.Object
    {
        /// <summary>
        /// This stub drops the action, while Android's IntentFilter records it so that broadcasts
        /// can be matched against it.
        /// </summary>
        public void AddAction(string action)
        {
        }
    }

    public abstract class BroadcastReceiver : Java.Lang.Object
    {
        public abstract void OnReceive(Context context, Intent intent);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BroadcastReceiverAttribute : Attribute
    {
    }
}

namespace Android.Content.PM
{
    public enum Permission
    {
        Denied = -1,
        Granted = 0
    }

    public enum ScreenOrientation
    {
        Unspecified = -1,
        Landscape = 0,
        Portrait = 1
    }

    [Flags]
    public enum PackageInfoFlags
    {
        None = 0
    }

    public class PackageInfo : Java.Lang.Object
    {
        public string VersionName { get; internal set; }
        public int VersionCode { get; internal set; }
    }

    /// <summary>
    /// Knows one package: the app, as its AndroidManifest.xml describes it.
    /// </summary>
    public class PackageManager : Java.Lang.Object
    {
        private static readonly XNamespace s_android = "http://schemas.android.com/apk/res/android";
        private readonly XElement m_manifest;

        internal PackageManager()
        {
            string path = Path.Combine(AppContext.BaseDirectory, "AndroidManifest.xml");
            m_manifest = File.Exists(path) ? XElement.Load(path) : new XElement("manifest");
        }

        internal string ManifestPackage => (string)m_manifest.Attribute("package");

        public PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags)
        {
            // A name other than the manifest's throws ArgumentException here, whereas Android
            // throws PackageManager.NameNotFoundException.
            if (packageName != ManifestPackage)
                throw new ArgumentException("Package not found: " + packageName);
            return new PackageInfo
            {
                VersionName = (string)m_manifest.Attribute(s_android + "versionName"),
                VersionCode = (int?)m_manifest.Attribute(s_android + "versionCode") ?? 0
            };
        }
    }
}

namespace Android.App
{
    public class Application : Content.Context
    {
        public static Content.Context Context { get; internal set; }
    }

    public class Activity : Content.Context
    {
        public Content.PM.ScreenOrientation RequestedOrientation { get; set; }

        protected virtual void OnCreate(OS.Bundle savedInstanceState)
        {
            Application.Context = this;
        }

        internal void PerformCreate(OS.Bundle savedInstanceState)
        {
            OnCreate(savedInstanceState);
        }
    }

    /// <summary>
    /// What the system uses to drive an activity; the host calls OnCreate through it.
    /// </summary>
    public class Instrumentation
    {
        public void CallActivityOnCreate(Activity activity, OS.Bundle icicle)
        {
            activity.PerformCreate(icicle);
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public bool MainLauncher { get; set; }
        public string Label { get; set; }
        public string Theme { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions)
        {
            Actions = actions;
        }

        public string[] Actions { get; }
        public int Priority { get; set; }
    }
}

namespace Android.Net
{
    public abstract class Uri : Java.Lang.Object
    {
        public static Uri Parse(string uriString)
        {
            return new StringUri(uriString);
        }

        private sealed class StringUri : Uri
        {
            private readonly string m_text;

            public StringUri(string text)
            {
                m_text = text;
            }

            public override string ToString()
            {
                return m_text;
            }
        }
    }
}

namespace Android.OS
{
    public class Bundle : Java.Lang.Object
    {
    }

    public enum BuildVersionCodes
    {
        Lollipop = 21,
        O = 26,
        R = 30
    }

    public class Build
    {
        /// <summary>
        /// These are fixed strings here; on Android they report the device's manufacturer and
        /// model.
        /// </summary>
        public static string Manufacturer => "DradaVia";
        public static string Model => "Android stand-in";

        public class VERSION
        {
            /// <summary>
            /// This is always R here, whereas Android reports the device's API level.
            /// </summary>
            public static BuildVersionCodes SdkInt => BuildVersionCodes.R;
        }
    }

    [Flags]
    public enum WakeLockFlags
    {
        ScreenBright = 10
    }

    public sealed class PowerManager : Java.Lang.Object
    {
        internal PowerManager()
        {
        }

        public WakeLock NewWakeLock(WakeLockFlags levelAndFlags, string tag)
        {
            return new WakeLock();
        }

        public sealed class WakeLock : Java.Lang.Object
        {
            public bool IsHeld { get; private set; }
            /// <summary>
            /// Acquire and Release only set a flag here. Android's wake locks are reference-counted
            /// by default, so two acquires need two releases before IsHeld turns false.
            /// </summary>
            public void Acquire() { IsHeld = true; }
            public void Release() { IsHeld = false; }
        }
    }
}

namespace Android.Util
{
    public static class Log
    {
        public static int Debug(string tag, string msg)
        {
            // This stub always returns 0, while Android's Log.d returns the number of bytes
            // written.
            Console.WriteLine("D/{0}: {1}", tag, msg);
            return 0;
        }
    }

    public enum ComplexUnitType
    {
        Px = 0,
        Dip = 1,
        Sp = 2,
        Pt = 3
    }
}

namespace Android.Graphics
{
    public struct Color
    {
        public Color(int r, int g, int b, int a)
        {
            R = (byte)r;
            G = (byte)g;
            B = (byte)b;
            A = (byte)a;
        }

        public byte R { get; }
        public byte G { get; }
        public byte B { get; }
        public byte A { get; }
    }

    public class Bitmap : Java.Lang.Object
    {
    }

    public class Rect : Java.Lang.Object
    {
    }
}

namespace Android.Telephony
{
    public class TelephonyManager : Java.Lang.Object
    {
        public const string ActionPhoneStateChanged = "android.intent.action.PHONE_STATE";
    }
}

namespace Android.Text
{
    public static class TextUtils
    {
    }
}

namespace Android.Text.Style
{
    public abstract class CharacterStyle : Java.Lang.Object
    {
    }
}

namespace Android.Views.Animations
{
    public class Animation : Java.Lang.Object
    {
    }
}
