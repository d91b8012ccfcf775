// Stand-in for Android.Media, the phone's audio, with only the members the Android head calls.
// The microphone plays the 16-bit mono WAV file named by $DRADAVIA_MIC_WAV at real-time pace, then
// silence (only silence when none is named); a wired headset counts as plugged in while that
// variable is set. The speaker takes samples and drops them. Audio focus is always granted.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace Android.Media
{
    public enum Stream { Music = 3 }
    public enum Adjust { Lower = -1, Same = 0, Raise = 1 }
    [Flags] public enum VolumeNotificationFlags { None = 0 }
    public enum AudioFocus { Loss = -1, Gain = 1 }
    public enum AudioFocusRequest { Failed = 0, Granted = 1 }
    public enum ChannelOut { Stereo = 12 }
    public enum ChannelIn { Mono = 16 }
    public enum Encoding { Pcm16bit = 2 }
    public enum AudioTrackMode { Static = 0, Stream = 1 }
    public enum AudioSource { Mic = 1 }
    public enum TrackStatus { ErrorInvalidOperation = -3, Success = 0 }

    public class AudioManager : Java.Lang.Object
    {
        public const string ActionAudioBecomingNoisy = "android.media.AUDIO_BECOMING_NOISY";
        private const int MAX_VOLUME = 15;
        private int m_volume = 7;

        internal AudioManager()
        {
        }

        public interface IOnAudioFocusChangeListener
        {
        }

        public bool WiredHeadsetOn => !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DRADAVIA_MIC_WAV"));

        public void AdjustVolume(Adjust direction, VolumeNotificationFlags flags)
        {
            // One volume here moves by the direction and is clamped to 0..15, whatever stream is
            // active. Android instead keeps a volume for each stream, with a maximum that varies
            // by device.
            m_volume = Math.Max(0, Math.Min(MAX_VOLUME, m_volume + (int)direction));
        }

        public int GetStreamVolume(Stream streamType) => m_volume;

        public int GetStreamMaxVolume(Stream streamType) => MAX_VOLUME;

        public AudioFocusRequest RequestAudioFocus(AudioFocusRequestClass focusRequest) => AudioFocusRequest.Granted;

        public AudioFocusRequest AbandonAudioFocusRequest(AudioFocusRequestClass focusRequest) => AudioFocusRequest.Granted;

        public AudioFocusRequest RequestAudioFocus(IOnAudioFocusChangeListener l, Stream streamType, AudioFocus durationHint) => AudioFocusRequest.Granted;

        public AudioFocusRequest AbandonAudioFocus(IOnAudioFocusChangeListener l) => AudioFocusRequest.Granted;
    }

    public sealed class AudioAttributes : Java.Lang.Object
    {
        public class Builder : Java.Lang.Object
        {
            public Builder SetLegacyStreamType(Stream streamType) => this;
            public AudioAttributes Build() => new AudioAttributes();
        }
    }

    public sealed class AudioFocusRequestClass : Java.Lang.Object
    {
        public class Builder : Java.Lang.Object
        {
            public Builder(AudioFocus focusGain)
            {
            }

            public Builder SetAudioAttributes(AudioAttributes attributes) => this;
            public AudioFocusRequestClass Build() => new AudioFocusRequestClass();
        }
    }

    /// <summary>
    /// The speaker: samples written are dropped. As on Android, loop points only work for a
    /// static track.
    /// </summary>
    public class AudioTrack : Java.Lang.Object
    {
        private readonly AudioTrackMode m_mode;

        public AudioTrack(Stream streamType, int sampleRateInHz, ChannelOut channelConfig, Encoding audioFormat, int bufferSizeInBytes, AudioTrackMode mode)
        {
            m_mode = mode;
        }

        /// <summary>
        /// Returns at once with every sample counted as written. On Android, a streaming AudioTrack
        /// blocks in Write while its buffer is full, so a writer there is paced by playback; a
        /// writer here is not.
        /// </summary>
        public int Write(short[] audioData, int offsetInShorts, int sizeInShorts) => sizeInShorts;

        public TrackStatus SetLoopPoints(int startInFrames, int endInFrames, int loopCount) =>
            m_mode == AudioTrackMode.Static ? TrackStatus.Success : TrackStatus.ErrorInvalidOperation;

        public void Play() { }
        public void Pause() { }
        public void Flush() { }
        public void Release() { }
    }

    /// <summary>
    /// The microphone, fed from $DRADAVIA_MIC_WAV.
    /// </summary>
    public class AudioRecord : Java.Lang.Object
    {
        private readonly int m_sampleRate;
        private short[] m_samples = new short[0];
        private long m_delivered;
        private Stopwatch m_clock;

        public AudioRecord(AudioSource audioSource, int sampleRateInHz, ChannelIn channelConfig, Encoding audioFormat, int bufferSizeInBytes)
        {
            m_sampleRate = sampleRateInHz;
        }

        /// <summary>
        /// A fixed size whatever the rate, channel layout or encoding. Android computes it from
        /// those arguments and the device.
        /// </summary>
        public static int GetMinBufferSize(int sampleRateInHz, ChannelIn channelConfig, Encoding audioFormat) => 3584;

        public void StartRecording()
        {
            string path = Environment.GetEnvironmentVariable("DRADAVIA_MIC_WAV");
            m_samples = string.IsNullOrEmpty(path) ? new short[0] : ReadWav(path);
            m_delivered = 0;
            m_clock = Stopwatch.StartNew();
        }

        /// <summary>
        /// Returns once the samples asked for would have been heard.
        /// </summary>
        public async Task<int> ReadAsync(short[] audioData, int offsetInShorts, int sizeInShorts)
        {
            if (m_clock == null)
                throw new InvalidOperationException("AudioRecord is not recording.");
            long due = (m_delivered + sizeInShorts) * 1000 / m_sampleRate;
            long wait = due - m_clock.ElapsedMilliseconds;
            if (wait > 0)
                await Task.Delay((int)wait);
            for (int i = 0; i < sizeInShorts; i++)
            {
                long index = m_delivered + i;
                audioData[offsetInShorts + i] = index < m_samples.Length ? m_samples[index] : (short)0;
            }
            m_delivered += sizeInShorts;
            return sizeInShorts;
        }

        public void Stop()
        {
            m_clock = null;
        }

        /// <summary>
        /// Empty, so the recorder can be started again after Release. Android would refuse to start
        /// a released recorder.
        /// </summary>
        public void Release()
        {
        }

        /// <summary>
        /// The samples of a 16-bit PCM mono RIFF/WAVE file.
        /// </summary>
        private static short[] ReadWav(string path)
        {
            using (var reader = new BinaryReader(File.OpenRead(path)))
            {
                if (System.Text.Encoding.ASCII.GetString(reader.ReadBytes(4)) != "RIFF")
                    throw new InvalidDataException("Not a WAV file: " + path);
                reader.ReadInt32();
                if (System.Text.Encoding.ASCII.GetString(reader.ReadBytes(4)) != "WAVE")
                    throw new InvalidDataException("Not a WAV file: " + path);
                while (reader.BaseStream.Position < reader.BaseStream.Length)
                {
                    string id = System.Text.Encoding.ASCII.GetString(reader.ReadBytes(4));
                    int size = reader.ReadInt32();
                    if (id == "fmt ")
                    {
                        var format = reader.ReadBytes(size);
                        short audioFormat = BitConverter.ToInt16(format, 0), channels = BitConverter.ToInt16(format, 2), bits = BitConverter.ToInt16(format, 14);
                        if (audioFormat != 1 || channels != 1 || bits != 16)
                            throw new InvalidDataException("The microphone file must be 16-bit PCM mono: " + path);
                    }
                    else if (id == "data")
                    {
                        var samples = new short[size / 2];
                        Buffer.BlockCopy(reader.ReadBytes(size), 0, samples, 0, size - size % 2);
                        return samples;
                    }
                    else
                    {
                        reader.ReadBytes(size + size % 2);
                    }
                }
            }
            return new short[0];
        }
    }
}
