/*
 * Broadcast receiver that forwards every intent it gets, phone-state or outgoing-call, to the
 * parameterless PhoneStateChange callback without reading the action or extras. MobileAdapterAudio
 * handles each such call as audio focus loss.
 */
using Android.App;
using Android.Content;
using Android.Media;

namespace DradaVia.OvaGraphMobile.Droid
{
    [BroadcastReceiver]
    [IntentFilter( new string[] { "android.intent.action.PHONE_STATE", "android.intent.action.NEW_OUTGOING_CALL" }, Priority = 1000 )]
    public class PhoneReceiver : BroadcastReceiver
    {
        public delegate void PhoneStateChangeDelegate();

        public PhoneStateChangeDelegate PhoneStateChange { get; set; }

        public override void OnReceive( Context context, Intent intent )
        {
            if ( PhoneStateChange != null )
            {
                PhoneStateChange();
            }
        }
    }
}
