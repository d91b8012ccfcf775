/*
 * Android implementation of the app's debug interface. Events, exceptions and messages are each
 * printed to the console as one colon-separated line: debug type, Environment.TickCount as a rough
 * timestamp, then the text. GetAppVersionInfo builds the version record from the package manager's
 * version name and code plus a device name from Build.
 */
using System;
using System.Collections.Generic;
using Android.Content;
using Android.OS;
using Android.Util;
using DradaVia.Utils;

namespace DradaVia.OvaGraphMobile.Droid
{
    public class AppDebugPlatform : IAppDebug
    {
        public void Init( Dictionary<AppDebugReportService, string> debugCredentials )
        {
            if ( debugCredentials != null )
            {
                foreach ( KeyValuePair<AppDebugReportService, string> kvp in debugCredentials )
                {
                    // select report service type
                    switch ( kvp.Key )
                    {
                    }
                }
            }
        }

        public void Identify( string userId, Dictionary<string, string> traits )
        {
        }

        public void Screen( string screenId, Dictionary<string, string> traits )
        {
        }

        public void Event( string eventCategory, string eventAction, string eventLabel, long eventValue )
        {
            // Category, action and label are joined with colons into the single text field of the
            // Info line.
            Console.WriteLine( "{0}:{1}:{2}", AppDebugTypes.Info, System.Environment.TickCount, ( eventCategory + ":" + eventAction + ":" + eventLabel ) );
        }

        public void Exception( Exception e )
        {
            // GetBaseException returns the innermost exception, so only the root cause's message
            // is printed, not the wrapper messages or the stack trace.
            Console.WriteLine( "{0}:{1}:{2}", AppDebugTypes.Error, System.Environment.TickCount, e.GetBaseException().Message );
        }

        public void Msg( AppDebugTypes type, string msg )
        {
            Console.WriteLine( string.Format( "{0}:{1}:{2}", type, System.Environment.TickCount, msg ) );
        }

        public void Msg( AppDebugTypes type, string msg, params object[] list )
        {
            // The arguments are formatted first and the result goes to the two-argument Msg; a msg
            // with unmatched braces makes string.Format throw FormatException.
            Msg( type, string.Format( msg, list ) );
        }

        public AppVersionInfo GetAppVersionInfo()
        {
            Context context = Android.App.Application.Context;
            // The package info is fetched twice with flags 0, once for VersionName and once for
            // VersionCode, which is converted to a string.
            return new AppVersionInfo(
                                context.PackageManager.GetPackageInfo( context.PackageName, 0 ).VersionName,
                                context.PackageManager.GetPackageInfo( context.PackageName, 0 ).VersionCode.ToString(),
                                getDeviceName() );
        }

        private string getDeviceName()
        {
            string manufacturer = Build.Manufacturer;
            string model = Build.Model;
            // The comparison is case-sensitive. Example: manufacturer "Maker" with model "Maker
            // M1" returns "Maker M1", while model "M1" returns "Maker M1" built from both parts.
            if ( model.StartsWith( manufacturer, StringComparison.InvariantCulture ) )
            {
                return model;
            }
            else
            {
                return manufacturer + " " + model;
            }
        }
    }
}
