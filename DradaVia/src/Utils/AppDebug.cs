/*
 * Routes the app's log messages, exceptions, screen views and analytics events to a platform sink
 * that Xamarin.Forms' DependencyService supplies. InitPlatform must run first, because it stores
 * the mask of enabled types and looks up the sink. Until then, or when no IAppDebug implementation
 * is registered, IsEnabled turns every call away. Each public method checks its own type bit
 * against that mask before forwarding. For example, with a mask of Basic, errors, warnings, events
 * and screens pass, while Info and Trace messages are dropped.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace DradaVia.Utils
{
    /// <summary>
    /// Serves both as a message's type and, combined, as the set of types InitPlatform lets through.
    /// </summary>
    [Flags]
    public enum AppDebugTypes
    {
        None = 0,
        Error = 1,
        Warn = 2,
        Info = 4,
        Trace = 8,
        Event = 16,
        Screen = 32,
        /// <summary>
        /// Basic is 1+2+16+32 = 51, and BasicPlus adds Info for 55; neither includes Trace.
        /// </summary>
        Basic = Error | Warn | Event | Screen,
        BasicPlus = Basic | Info
    }

    public enum AppDebugReportService
    {
        FirebaseAnalytics
    }

    public class AppVersionInfo
    {
        public AppVersionInfo(string version, string build, string model)
        {
            Version = version;
            Build = build;
            Model = model;
        }

        public string Version { get; private set; }
        public string Build { get; private set; }
        public string Model { get; private set; }
    }

    /// <summary>
    /// The platform's sink for log messages, analytics and version information.
    /// </summary>
    public interface IAppDebug
    {
        void Init(Dictionary<AppDebugReportService, string> debugCredentials);
        void Identify(string userId, Dictionary<string, string> traits);
        void Screen(string screenId, Dictionary<string, string> traits);
        void Event(string eventCategory, string eventAction, string eventLabel, long eventValue);
        void Exception(Exception e);
        void Msg(AppDebugTypes type, string msg);
        void Msg(AppDebugTypes type, string msg, params object[] list);
        AppVersionInfo GetAppVersionInfo();
    }

    /// <summary>
    /// The app's logging and analytics facade. Until InitPlatform has found the platform's sink,
    /// everything it is given is dropped.
    /// </summary>
    public static class AppDebug
    {
        private static IAppDebug s_platform;
        private static AppDebugTypes s_enabled = AppDebugTypes.None;

        public static void InitPlatform(AppDebugTypes enabled, Dictionary<AppDebugReportService, string> reportCredentials)
        {
            // A later call replaces both the mask and the sink.
            s_enabled = enabled;
            s_platform = DependencyService.Get<IAppDebug>();
            // Init receives the credentials only when a sink was found.
            s_platform?.Init(reportCredentials);
        }

        public static AppVersionInfo GetAppVersionInfo()
        {
            // Gives null before InitPlatform has run or when no sink is registered.
            return s_platform?.GetAppVersionInfo();
        }

        public static void Error(string format, params object[] args) { Msg(AppDebugTypes.Error, format, args); }
        public static void Warn(string format, params object[] args) { Msg(AppDebugTypes.Warn, format, args); }
        public static void Info(string format, params object[] args) { Msg(AppDebugTypes.Info, format, args); }
        public static void Trace(string format, params object[] args) { Msg(AppDebugTypes.Trace, format, args); }

        /// <summary>
        /// A missing label or value is forwarded as null and long.MinValue as it stands.
        /// </summary>
        public static void Event(string category, string action, string label = null, long value = long.MinValue)
        {
            if (IsEnabled(AppDebugTypes.Event))
                s_platform.Event(category, action, label, value);
        }

        public static void Exception(Exception e)
        {
            // Exceptions are gated by the Error bit, since they have no type of their own.
            if (IsEnabled(AppDebugTypes.Error))
                s_platform.Exception(e);
        }

        public static void Screen(string screenId, string title)
        {
            if (IsEnabled(AppDebugTypes.Screen))
                s_platform.Screen(screenId, new Dictionary<string, string> { { "title", title } });
        }

        private static bool IsEnabled(AppDebugTypes type)
        {
            // Both tests are needed: a set bit with no sink would call through null. A combined
            // type passes when any one of its bits is enabled.
            return s_platform != null && (s_enabled & type) != 0;
        }

        /// <summary>
        /// A message given without arguments is passed on as it is, so braces in it are kept.
        /// </summary>
        private static void Msg(AppDebugTypes type, string format, object[] args)
        {
            // This check comes before any formatting, so a disabled message costs only the bit
            // test.
            if (!IsEnabled(type))
                return;
            if (args == null || args.Length == 0)
                s_platform.Msg(type, format);
            else
                s_platform.Msg(type, format, args);
        }
    }
}
