/*
 * Broadcast receiver that turns headset-plug and audio-becoming-noisy intents into one
 * HeadsetPlugChange callback carrying state, name and microphone values. A plug intent passes its
 * extras through. A noisy intent is reported as state 0, name "noisy" and mic 0, which the
 * callback handles like an unplug.
 */
using Android.App;
using Android.Content;
using Android.Media;
using Android.Util;

namespace DradaVia.OvaGraphMobile.Droid
{
    [BroadcastReceiver]
    [IntentFilter( new string[] { Intent.ActionHeadsetPlug, AudioManager.ActionAudioBecomingNoisy}, Priority = 1000 )]
    public class HeadsetReceiver : BroadcastReceiver
    {
        private const string TAG = "OvaLib.Droid.AudioProcessing.HeadsetReceiver";

        public delegate void HeadsetPlugChangeDelegate( int state, string name, int mic );

        public HeadsetPlugChangeDelegate HeadsetPlugChange { get; set; }

        public override void OnReceive( Context context, Intent intent )
        {
            Log.Debug( TAG, intent.Action + " onReceive()" );
            if ( intent.Action == Intent.ActionHeadsetPlug )
            {
                // A missing extra gives -1. MobileAdapterAudio treats any state other than 1 as
                // disconnected and any mic value other than 1 as no microphone.
                int state = intent.GetIntExtra( "state", -1 );
                string name = intent.GetStringExtra( "name" );
                int mic = intent.GetIntExtra( "microphone", -1 );
                if ( HeadsetPlugChange != null )
                {
                    HeadsetPlugChange( state, name, mic );
                }
            }
            else if ( intent.Action == AudioManager.ActionAudioBecomingNoisy )
            {
                int state = 0;

                int mic = 0;
                if ( HeadsetPlugChange != null )
                {
                    HeadsetPlugChange( state, "noisy", mic );
                }

            }
        }
    }
}
