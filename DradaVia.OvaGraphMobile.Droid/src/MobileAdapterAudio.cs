/*
 * Runs the audio link to an adapter on the headset jack. InitializeAudio must come first: it
 * obtains the audio manager, creates the receivers and the demodulator, and wires the
 * demodulator's events to the listener delegates. SetAudioSession(true) requests focus, then
 * starts a volume-watcher thread with headset and phone receivers, a thread looping a 20 kHz
 * stereo tone, and a thread recording the microphone into the demodulator. SetAudioSession(false)
 * stops these in reverse order and joins each thread, so the caller blocks until they exit. The
 * threads stop by polling plain bool flags.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Media;
using Android.OS;
using Android.Telephony;
using Android.Util;
using AndroidX.Core.Content;
using DradaVia.MobileAdapter;
using DradaVia.Utils;

namespace DradaVia.OvaGraphMobile.Droid
{
    public class MobileAdapterAudio : IMobileAdapterAudio
    {
        private const string TAG = "DradaVia.OvaGraphMobile.Droid.MobileAdapterAudio";

        // events

        // audio watching
        public delegate void OnAudioFocusLostDelegate();
        public delegate void OnVolumeChangeDelegate();
        public delegate void OnWiredHeadsetChangeDelegate();

        public enum ToneGenerationType
        {
            Standard,
            RightChannelOnly,
            Alternate,
            AlternateRightChannelOnly,
            AlternateBothChannelsOutOfPhase,
            AlternateLeftChannelOnly
        }

        /// <summary>
        /// Cleared by StartWatching so the watch loop re-reads the baseline volume and maximum on
        /// its first pass.
        /// </summary>
        bool _hasStartedWatching;
        Context _context;
        AudioManager _audioManager;
        Thread _watchThread;
        Stream _streamType = Stream.Music;
        HeadsetReceiver _headsetReceiver;
        PhoneReceiver _phoneReceiver;



        // audio record and waving
        Thread m_recordingThread = null;
        bool m_isRecording = false;
        Thread m_wavingThread = null;
        bool m_isWaving = false;
        const ToneGenerationType m_toneType = ToneGenerationType.AlternateRightChannelOnly;

        AudioUARTDemodulator m_audioUartDemodulator;

        /// <summary>
        /// These are invoked from the recording thread, because the demodulator raises its events
        /// inside RecordContinuousAudio.
        /// </summary>
        AdapterDataReceived m_dataReceivedDelegate;
        AdapterByteLockChanged m_byteLockChangedDelegate;
        AdapterDataError m_dataErrorDelegate;

        // Android requires an AudioFocusRequest class for Android 8+ check this requirement.
        AudioFocusRequestClass _focusRequestClass;

        public bool IsWatching { get; private set; }
        public bool HasAudioFocus { get; private set; }
        public OnAudioFocusLostDelegate OnAudioFocusLost { get; set; }

        public double VolumeLevel { get; private set; }
        public int Volume { get; private set; }
        public int MaxVolume { get; private set; }
        public OnVolumeChangeDelegate OnVolumeChange { get; set; }

        public bool WiredHeadsetConnected { get; private set; }
        public bool WiredHeadsetMicConnected { get; private set; }
        public OnWiredHeadsetChangeDelegate OnWiredHeadsetChange { get; set; }


        public void InitializeAudio( System.EventHandler onBeginInterruption = null, System.EventHandler onEndInterruption = null )
        {
            IsWatching = false;
            HasAudioFocus = false;

            _context = Application.Context;
            _audioManager = ( AudioManager )_context.GetSystemService( Context.AudioService );

            // The builder-based focus request exists only above API level O; level O and below use
            // the legacy calls in RequestAudioFocus, which checks the same condition.
            if ( Build.VERSION.SdkInt > BuildVersionCodes.O )
            {
                _focusRequestClass = new AudioFocusRequestClass.Builder( AudioFocus.Gain )
                    .SetAudioAttributes( new AudioAttributes.Builder()
                        .SetLegacyStreamType( Stream.Music ).Build() ).Build();
            }

            // create and attach head set receiver
            _headsetReceiver = new HeadsetReceiver();
            _phoneReceiver = new PhoneReceiver();

            // 44100 Hz matches the recorder's sample rate, and 1200 baud gives 37 samples per bit.
            m_audioUartDemodulator = new AudioUARTDemodulator( 44100, 1200 );
            m_audioUartDemodulator.ByteReceived += ( sender, e ) =>
            {
                // The null-conditional calls let the demodulator raise events before any listener
                // has been set.
                m_dataReceivedDelegate?.Invoke( e.Data );
            };
            m_audioUartDemodulator.ByteError += ( sender, e ) =>
            {
                m_dataErrorDelegate?.Invoke();
            };
            m_audioUartDemodulator.ByteLockChanged += ( sender, e ) =>
            {
                m_byteLockChangedDelegate?.Invoke( e );
            };
        }

        public void SetAudioSensitivity( float sensitivity )
        {
            // Requires InitializeAudio to have run, since the demodulator is created there.
            m_audioUartDemodulator.Sensitivity = sensitivity;
        }

        public Task<bool> CheckMicPermission()
        {
            TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();
            // The permission check is synchronous; its result is wrapped in an already-completed
            // task.
            tcs.SetResult( ContextCompat.CheckSelfPermission( _context, Android.Manifest.Permission.RecordAudio ) == Android.Content.PM.Permission.Granted );
            return tcs.Task;
        }

        public bool AdapterMightBeConnected()
        {
            // WiredHeadsetOn only reports that something is on the jack, not that it is the
            // adapter.
            return _audioManager.WiredHeadsetOn;
        }

        /// <summary>
        /// Raises the volume step by step, and checks whether it has reached maximum.
        /// </summary>
        /// <returns></returns>
        public bool VolumeHighEnough()
        {
            // Makes up to 10 Raise steps with no flags and returns true as soon as the Music
            // stream is at its maximum. Example: at 8 of 15, the seventh step reaches 15/15 and
            // returns true. AdjustVolume chooses its own stream, while the check reads
            // _streamType.
            for ( int i = 10 ; i > 0 ; i-- )
            {
                _audioManager.AdjustVolume( Adjust.Raise, 0 );
                var vol = _audioManager.GetStreamVolume( _streamType );
                var maxvol = _audioManager.GetStreamMaxVolume( _streamType );
                if ( (double)vol / maxvol >= 1.0 )
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Sets the state of audio in the application.
        /// This should be called when the application starts listening for ODS, and ends listening for ODS.
        /// </summary>
        /// <param name="enabled">If set to <c>true</c> enabled.</param>
        public void SetAudioSession( bool enabled )
        {
            // enable or disable our requested focus class (on or off)

            if ( enabled )
            {
                // StopWatching also abandons focus if it is held, so the disable path may call
                // RequestAudioFocus(false) a second time.
                RequestAudioFocus( enabled );

                // if now enabled then start watching (again)
                StartWatching();

                // start emitting the tone
                StartWaving();

                StartRecording();
            }
            else
            {
                StopRecording();

                // stop waving
                StopWaving();

                // if disabled... stop watching
                StopWatching();

                RequestAudioFocus( enabled );
            }
        }

        public void SetDataReceivedListener( AdapterDataReceived dataReceived )
        {
            m_dataReceivedDelegate = dataReceived;
        }

        public void SetByteLockListener( AdapterByteLockChanged byteLockChanged )
        {
            m_byteLockChangedDelegate = byteLockChanged;
        }

        public void SetDataErrorListener( AdapterDataError dataError )
        {
            m_dataErrorDelegate = dataError;
        }

        /// <summary>
        /// Polls every 250 ms while IsWatching is set. Example: at 7 of 15, VolumeLevel is about
        /// 0.467. OnVolumeChange runs on the watcher thread whenever the volume read differs from
        /// the stored one.
        /// </summary>
        void ContinuallyWatchAudio()
        {
            while ( IsWatching )
            {
                if ( !_hasStartedWatching )
                {
                    _hasStartedWatching = true;
                    Volume = _audioManager.GetStreamVolume( _streamType );
                    MaxVolume = _audioManager.GetStreamMaxVolume( _streamType );
                    VolumeLevel = ( double )Volume / MaxVolume;
                }

                var currentVolume = _audioManager.GetStreamVolume( _streamType );
                if ( currentVolume != Volume )
                {
                    Volume = currentVolume;
                    VolumeLevel = ( double )Volume / MaxVolume;

                    // raise volume change event
                    OnVolumeChange?.Invoke();
                }

                Thread.Sleep( 250 );
            }
            // all finished!

        }

        void HeadsetPlugChange( int state, string name, int mic )
        {
            // Only state 1 counts as plugged. The noisy intent's 0 and a missing extra's -1 both
            // mean disconnected, and the mic is reported only while connected.
            WiredHeadsetConnected = ( state == 1 );
            WiredHeadsetMicConnected = WiredHeadsetConnected && mic == 1;

            // raise wired headset changed
            OnWiredHeadsetChange?.Invoke();
        }

        void PhoneStateChange()
        {
            Log.Debug( TAG, "phone state change" );
            // Every phone-state or outgoing-call broadcast is handled as a full loss of audio
            // focus.
            OnAudioFocusChange( Android.Media.AudioFocus.Loss );
        }

        // AUDIO

        // This is implemented as AudioManager.IOnFocusChangeListener interface
        // http://developer.xamarin.com/api/type/Android.Media.AudioManager.IOnAudioFocusChangeListener/
        // we use this to watch focus against music/sounds/etc
        public void OnAudioFocusChange( Android.Media.AudioFocus focusChange )
        {
            Log.Debug( TAG, "audio focus change: " + focusChange.ToString() );
            switch ( focusChange )
            {
                // Every value other than Gain, including transient losses and transient gains,
                // raises OnAudioFocusLost.
                default:
                    // focus lost
                    if ( focusChange != AudioFocus.Gain )
                    {
                        // raise event
                        OnAudioFocusLost?.Invoke();
                    }
                    break;
            }
        }

        private bool RequestAudioFocus( bool enabled )
        {
            AudioFocusRequest result = AudioFocusRequest.Failed;
            Log.Debug( TAG, "AudioWatcher.RequestAudioFocus(" + enabled.ToString() + ")" );


            if ( Build.VERSION.SdkInt > BuildVersionCodes.O )
            {
                if ( enabled )
                {
                    result = _audioManager.RequestAudioFocus( _focusRequestClass );
                    // Example: a granted request sets HasAudioFocus true and returns true, while a
                    // denied one returns false.
                    HasAudioFocus = result == AudioFocusRequest.Granted;
                }
                else
                {
                    result = _audioManager.AbandonAudioFocusRequest( _focusRequestClass );
                    // When abandoning, HasAudioFocus stays true only if the abandon was not
                    // granted, and the method then returns false.
                    HasAudioFocus = result != AudioFocusRequest.Granted;
                }
            }
            else
            {
                if ( enabled )
                {
                    result = _audioManager.RequestAudioFocus( null, Stream.Music, AudioFocus.Gain );
                    HasAudioFocus = result == AudioFocusRequest.Granted;
                }
                else
                {
                    result = _audioManager.AbandonAudioFocus( null );
                    HasAudioFocus = result != AudioFocusRequest.Granted;
                }
            }



            // if enabled is true, but HasAudioFocus is false... that means it was denied...
            // or if enabled is false, and HasAudioFocus is true, that means focus could not be released.
            return enabled == HasAudioFocus;
        }

        void StartWatching()
        {
            // only care if we are not already watching
            if ( IsWatching )
            {
                AppDebug.Info( "AudioWatcher.StartWatching() - already in started state." );
                return;
            }
            AppDebug.Info( "AudioWatcher.StartWatching()" );

            // begin watching
            IsWatching = true;

            // reset start watching status -- this resets volume values
            _hasStartedWatching = false;

            // attach headset receiver first
            _headsetReceiver.HeadsetPlugChange += HeadsetPlugChange;
            var headsetFilter = new IntentFilter();
            headsetFilter.AddAction( Intent.ActionHeadsetPlug );
            headsetFilter.AddAction( AudioManager.ActionAudioBecomingNoisy );
            // Registered at runtime with the same actions the receiver's attribute declares.
            _context.RegisterReceiver( _headsetReceiver, headsetFilter );

            // and phone receiver
            _phoneReceiver.PhoneStateChange += PhoneStateChange;
            var phoneFilter = new IntentFilter();
            phoneFilter.AddAction( TelephonyManager.ActionPhoneStateChanged );
            phoneFilter.AddAction( Intent.ActionNewOutgoingCall );
            _context.RegisterReceiver( _phoneReceiver, phoneFilter );

            // create watcher thread and;
            _watchThread = new Thread( ContinuallyWatchAudio );
            // The thread starts only after IsWatching is set, otherwise ContinuallyWatchAudio
            // would exit at once.
            _watchThread.Start();

            AppDebug.Info( "Started AudioWatcher thread id: " + _watchThread.ManagedThreadId );
        }

        void StartWaving()
        {
            m_isWaving = true;
            // A new thread is made only when none exists. StopWaving nulls the field after
            // joining, so a later start creates a fresh thread.
            if ( m_wavingThread == null )
            {
                m_wavingThread = new Thread( PlayContinuousTone );
                m_wavingThread.Start();
            }
        }

        void StopWaving()
        {
            m_isWaving = false;

            if ( m_wavingThread != null )
            {
                AppDebug.Info( "Stopping WavingThread {0}", m_wavingThread.ManagedThreadId );
                // Blocks until PlayContinuousTone sees the cleared flag, which can take up to its
                // 100 ms sleep, and releases the track.
                m_wavingThread.Join();
                m_wavingThread = null;
            }
        }

        short[] GenerateToneStereo( double sampleRate, double outputFreq, int numSamples )
        {
            // Interleaved stereo: numSamples frames need twice as many shorts. The right sample is
            // the negated left, so the channels are in antiphase. Example: 20000 Hz at 44100
            // advances the angle about 2.85 rad per frame.
            int stride = numSamples * 2;
            short[] val = new short[stride];
            double angle = 0.0;
            double anglePart = outputFreq * 2.0 * Math.PI / sampleRate;

            for ( int i = 0 ; i < stride ; )
            {
                val[i++] = ( short )( Math.Sin( angle ) * short.MaxValue );
                val[i++] = ( short )-( Math.Sin( angle ) * short.MaxValue );
                angle += anglePart;
            }

            return val;
        }

        void PlayContinuousTone()
        {
            // 44100 × 4 = 176400 frames, four seconds of tone at 44100 Hz.
            int MinBufferSize = 44100 * 4;
            int MinAllowable = 22050;
            if ( MinAllowable > MinBufferSize )
            {
                MinBufferSize = MinAllowable;
            }

            //generate sine wave at 20k, 16 bit samples
            short[] stereoSineWave = GenerateToneStereo( 44100, 20000, MinBufferSize );

            // Buffer size is in bytes: 176400 × 4 holds exactly 176400 stereo 16-bit frames,
            // matching the data written.
            // A static track, because loop points are only taken by one.
            var track = new AudioTrack( Stream.Music, 44100, ChannelOut.Stereo, Encoding.Pcm16bit, MinBufferSize * 4, AudioTrackMode.Static );
            track.Write( stereoSineWave, 0, stereoSineWave.Length );

            // Loops frames 0 to MinBufferSize with a count of -1, which repeats the buffer until
            // the track is stopped.
            track.SetLoopPoints( 0, MinBufferSize, -1 );

            track.Play();

            while ( m_isWaving )
            {
                Thread.Sleep( 100 );
            }

            // Runs after the flag clears: playback is paused, queued data flushed and the native
            // track released.
            track.Pause();
            track.Flush();
            track.Release();
        }

        void StartRecording()
        {
            m_isRecording = true;
            if ( m_recordingThread == null )
            {
                m_recordingThread = new Thread( RecordContinuousAudio );
                m_recordingThread.Start();
            }
        }

        void StopRecording()
        {
            m_isRecording = false;

            if ( m_recordingThread != null )
            {
                AppDebug.Info( "Stopping RecordingThread {0}", m_recordingThread.ManagedThreadId );
                m_recordingThread.Join();
                m_recordingThread = null;
            }
        }

        void StopWatching()
        {
            // only care if we are watching currently
            if ( !IsWatching )
            {
                AppDebug.Info( "AudioWatcher.StopWatching() - already in stopped state." );
                return;
            }
            AppDebug.Info( "AudioWatcher.StopWatching()" );

            // first release our audio focus... this way a call can resume
            if ( HasAudioFocus )
            {
                RequestAudioFocus( false );
            }

            // stop watching flag
            IsWatching = false;

            // stop watching the headsets
            _headsetReceiver.HeadsetPlugChange -= HeadsetPlugChange;
            // The IsWatching guard above ensures this pairs with a RegisterReceiver in
            // StartWatching.
            _context.UnregisterReceiver( _headsetReceiver );

            // stop watching the phone
            _phoneReceiver.PhoneStateChange -= PhoneStateChange;
            _context.UnregisterReceiver( _phoneReceiver );

            // wait and destroy the watcher thread
            try
            {
                int watchThreadId = _watchThread.ManagedThreadId;
                // Waits at most about one 250 ms sleep for the loop to see IsWatching false.
                _watchThread.Join();
                AppDebug.Info( "Joined AudioWatcher thread id: " + watchThreadId );
            }
            catch ( Exception e )
            {
                AppDebug.Warn( "an exception occurred while stopping audio watch thread: " + e.ToString() );
            }
        }

        void RecordContinuousAudio()
        {
            int recorderMinBufferSize = AudioRecord.GetMinBufferSize( 44100, ChannelIn.Mono, Encoding.Pcm16bit );
            int numSamples = 22050;

            var recorder = new AudioRecord(
                AudioSource.Mic,
                44100,
                ChannelIn.Mono,
                Encoding.Pcm16bit,
                numSamples * 2 );

            var audio1 = new short[numSamples];
            var audio2 = new short[numSamples];
            int numSamplesRead = 0;
            try
            {
                recorder.StartRecording();

                // Double buffering: the next read fills one array while the other goes to the
                // demodulator, alternating audio2 and audio1. Result blocks until each read
                // completes. Each ProcessInt16Stream call counts as one packet, so with full reads
                // the four-packet lock timeout is about two seconds.
                var readTask = recorder.ReadAsync( audio2, 0, numSamples );

                int totalRead = 0;
                while ( true )
                {
                    // A read already finished here means processing the previous block took longer
                    // than the read.
                    if ( readTask.IsCompleted )
                    {
                        AppDebug.Warn( "Audio buffer is already waiting." );
                    }

                    numSamplesRead = readTask.Result;
                    totalRead += numSamplesRead;

                    // The flag is checked only after a pending read completes, so stopping can
                    // wait up to half a second. That last block is not processed.
                    if ( !m_isRecording )
                    {
                        break;
                    }

                    readTask = recorder.ReadAsync( audio1, 0, numSamples );

                    if ( m_audioUartDemodulator != null )
                    {
                        // ReadAsync into a short array returns a count of shorts, the sample count.
                        m_audioUartDemodulator.ProcessInt16Stream( audio2, 0, numSamplesRead );
                    }

                    if ( readTask.IsCompleted )
                    {
                        AppDebug.Warn( "Audio buffer is already waiting." );
                    }
                    numSamplesRead = readTask.Result;
                    totalRead += numSamplesRead;

                    if ( !m_isRecording )
                    {
                        break;
                    }

                    readTask = recorder.ReadAsync( audio2, 0, numSamples );

                    if ( m_audioUartDemodulator != null )
                    {
                        m_audioUartDemodulator.ProcessInt16Stream( audio1, 0, numSamplesRead );
                    }

                }

                recorder.Stop();
                recorder.Release();
            }
            catch ( Exception e )
            {
                AppDebug.Exception( e );
            }
        }
    }
}
