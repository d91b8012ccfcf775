/*
 * Connects the audio interface to a three-stage pipeline: received bytes feed the packet detector,
 * each detected packet goes to the data model, and each smoothed value the data model raises goes
 * to the reading model, whose results are passed on through TempProcessed. Audio is handled as a
 * session, switched through the audio interface, and as processing, which attaches or detaches the
 * byte, error and lock listeners. SetAudio turns the session on before processing and turns
 * processing off before the session. Tick must be called periodically so the data model is reset
 * after a quiet spell.
 */
using System;
using System.Threading.Tasks;
using DradaVia.Utils;

namespace DradaVia.MobileAdapter
{
    public class SYLABEXMobileAdapter
    {
        public SYLABEXMobileAdapterDataModel PacketProcessor => m_packetProcessorModel;

        private IMobileAdapterAudio m_audioInterface;
        private MobileAdapterPacketDetector m_packetDetector;
        private SYLABEXMobileAdapterDataModel m_packetProcessorModel;
        private SYLABEXMobileAdapterReadingModel m_tempProcessorModel;

        /// <summary>
        /// Set only by SetAudioProcessing, where it makes repeated enable or disable requests
        /// return early.
        /// </summary>
        public bool g_bProcessingAudio;
        /// <summary>
        /// Cleared when the audio layer reports an interruption; nothing in this class sets it
        /// true.
        /// </summary>
        public bool g_bAudioSessionActive;
        public bool g_bTemporarilyAlwaysProcessingAudio;

        public delegate void AudioInterruptedDelegate();
        public AudioInterruptedDelegate AudioInterrupted;

        public SYLABEXMobileAdapterReadingModel.TemperatureProcessedDelegate TempProcessed;

        /// <summary>
        /// Tick count of the most recently detected packet, which Tick compares against.
        /// </summary>
        private int m_lastPacketTicks;
        /// <summary>
        /// Mirrors the audio layer's byte-lock state and backs Connected; after processing is
        /// turned off the listener is gone and it keeps its last value.
        /// </summary>
        private bool m_hasByteLock;

        public SYLABEXMobileAdapter(IMobileAdapterAudio audioInterface)
        {
            m_packetDetector = new MobileAdapterPacketDetector();
            // These lambdas capture this, so the model fields they use are read when they run;
            // both models are assigned on the following lines before audio is initialized at the
            // end.
            m_packetDetector.PacketDetected += (sender, e) => { m_lastPacketTicks = Environment.TickCount; m_packetProcessorModel.ProcessValidPacket(e); };
            m_packetProcessorModel = new SYLABEXMobileAdapterDataModel(2);
            m_packetProcessorModel.PacketProcessed += (sender, e) => m_tempProcessorModel.ProcessReading(e);
            m_tempProcessorModel = new SYLABEXMobileAdapterReadingModel();
            m_tempProcessorModel.TemperatureProcessed += (result) => NotifyTemperatureProcessed(result);

            m_audioInterface = audioInterface;
            m_hasByteLock = false;
            InitializeAudio();
        }

        public void Tick()
        {
            // Environment.TickCount wraps, but in the default unchecked context the int
            // subtraction wraps with it, so the gap stays correct. After more than 2000 ms without
            // a packet the data model is reset, clearing serial number, sensor type and smoothing.
            if ((Environment.TickCount - m_lastPacketTicks) > 2000)
                m_packetProcessorModel.Reset();
        }

        public Task<bool> CheckMicPermission()
        {
            return m_audioInterface.CheckMicPermission();
        }

        public bool AdapterMightBeConnected()
        {
            return m_audioInterface.AdapterMightBeConnected();
        }

        public bool VolumeHighEnough()
        {
            return m_audioInterface.VolumeHighEnough();
        }

        void AlertAudioInterruptedListeners()
        {
            if (this.AudioInterrupted != null)
                this.AudioInterrupted();
        }

        void NotifyTemperatureProcessed(MobileAdapterResult result)
        {
            if (TempProcessed != null)
                TempProcessed(result);
        }

        public bool Connected => m_hasByteLock;

        public string ConnectedAdapterSerialNumberString => m_packetProcessorModel != null ? m_packetProcessorModel.SerialNumber : string.Empty;
        public string ConnectedAdapterSoftwareString => m_packetProcessorModel != null ? m_packetProcessorModel.SoftwareVersion : string.Empty;
        public string ConnectedAdapterHardwareString => m_packetProcessorModel != null ? m_packetProcessorModel.HardwareVersion : string.Empty;
        public MobileAdapterSensorType SensorType => m_packetProcessorModel != null ? m_packetProcessorModel.SensorType : MobileAdapterSensorType.None;

        void InitializeAudio()
        {
            // The first callback handles interruptions: listeners are told first, then processing
            // is detached and the session is marked inactive. The second callback does nothing.
            m_audioInterface.InitializeAudio((sender, e) =>
            { //Interrupt callback
                AlertAudioInterruptedListeners();
                SetAudioProcessing(false);
                g_bAudioSessionActive = false;
            }, (sender, e) =>
            {//Play callback
            }
            );
        }

        public void SetAudioSensitivity(float sensitivity)
        {
            m_audioInterface.SetAudioSensitivity(sensitivity);
        }

        public void RestartAudio()
        {
            // The off call runs the full teardown, processing then session, before both are
            // brought up again.
            SetAudio(false);
            SetAudio(true);
        }

        public void SetAudio(bool enabled)
        {
            // The session comes up before processing starts and goes down only after processing
            // stops.
            if (enabled)
            {
                SetAudioSession(true);
                SetAudioProcessing(true);
            }
            else
            {
                SetAudioProcessing(false);
                SetAudioSession(false);
            }
        }

        public void SetAudioSession(bool enabled)
        {
            m_audioInterface.SetAudioSession(enabled);
        }

        public void SetAudioProcessing(bool enabled)
        {
            AppDebug.Warn("FHMobileAdapter.SetAudioProcessing(). Enable request: " + enabled.ToString());

            // Requests that match the current state return early, so listeners are never attached
            // or cleared twice in a row.
            if (g_bProcessingAudio && enabled)
            {
                AppDebug.Warn("FHMobileAdapter.SetAudioProcessing() ON.  Processing already ON.");
                return;
            }

            if (!g_bProcessingAudio && !enabled)
            {
                AppDebug.Warn("FHMobileAdapter.SetAudioProcessing() OFF.  Processing already OFF.");
                return;
            }

            if (m_audioInterface == null)
            {
                AppDebug.Warn("FHMobileAdapter.SetAudioProcessing(). SineWaveGenerator or SampleTaker is null.");
                return;
            }

            if (enabled)
            {
                // A data error calls the detector's Reset; each received byte goes to the
                // detector, which raises PacketDetected when a packet completes.
                m_audioInterface.SetDataErrorListener(m_packetDetector.Reset);

                m_audioInterface.SetDataReceivedListener(data =>
                {
                    m_packetDetector.ProcessByte(data);
                });

                m_audioInterface.SetByteLockListener((locked) =>
                {
                    m_hasByteLock = locked;
                });

                g_bProcessingAudio = true;
                AppDebug.Warn("FHMobileAdapter.SetAudioProcessing() ON.  Processing now ON.");
            }
            else
            {
                // Passing null detaches each listener, so no more bytes reach the detector and the
                // lock flag stops updating.
                m_audioInterface.SetDataErrorListener(null);
                m_audioInterface.SetDataReceivedListener(null);
                m_audioInterface.SetByteLockListener(null);
                g_bProcessingAudio = false;
                AppDebug.Warn("FHMobileAdapter.SetAudioProcessing() OFF.  Processing now OFF.");
            }
        }

        public int StartListening(bool debug = false, bool autoStartPrediction = true)
        {
            // The return value is the data model's packet count, which counts every valid packet
            // since its last reset, not readings.
            m_tempProcessorModel.StartListening(debug, autoStartPrediction);

            return m_packetProcessorModel.g_adapterSamplesTaken;
        }

        public int StopListening()
        {
            m_tempProcessorModel.StopListening();

            return m_packetProcessorModel.g_adapterSamplesTaken;
        }

        public void StartPrediction()
        {
            //clear any residue predictions
            m_packetProcessorModel.Reset();

            // Resetting the data model first restarts smoothing and its elapsed clock together
            // with the new prediction window.
            m_tempProcessorModel.StartPrediction();
        }

        public void StopPrediction()
        {
            m_tempProcessorModel.StopPrediction();
        }

        /// <summary>
        /// PacketCount counts packets of every type; ReadingCount counts only samples the reading
        /// model processed with a probe type other than None.
        /// </summary>
        public int PacketCount => m_packetProcessorModel.g_adapterSamplesTaken;
        public int ReadingCount => m_tempProcessorModel.ReadingsTaken;

        public string GetTemperatureDebugReport(bool simple)
        {
            return m_tempProcessorModel.GetTemperatureDebugReport(simple);
        }
    }
}
