namespace DradaVia.MobileAdapter
{
    /// <summary>
    /// The names are shown to the user, e.g. "Oral sensor ready".
    /// </summary>
    public enum MobileAdapterSensorType
    {
        None,
        Unknown,
        Temperature,
        Oral,
        Vaginal
    }

    public enum StatusTypes
    {
        None,
        Idle,
        Processing,
        NotProcessing
    }

    public enum ResultTypes
    {
        None,
        Initialize,
        Success,
        Unstable,
        Out_Of_Range,
        Probe_Not_Recognized,
        Exceeded_Max_Time,
        TemperaturePredictionError,
        Continue_Waiting_Engage,
        Continue_Highest_Peak,
        Continue_Holding_Results,
        Continue_Monitoring_Temperature,
        Continue_Prediction_Mode,
        Continue_Waiting_Exit
    }

    /// <summary>
    /// The values are the type codes on the wire, and all stay below 8.
    /// </summary>
    public enum MobileAdapterPacketType
    {
        Serial = 0,
        Type = 1,
        AC = 2,
        DC = 3,
        Calibration = 4,
        AdvancedSensor = 5
    }

    public delegate void AdapterDataReceived(byte data);

    public delegate void AdapterByteLockChanged(bool locked);

    public delegate void AdapterDataError();

    /// <summary>
    /// The platform's audio link to the headphone-jack adapter: tone out, microphone in, and the
    /// demodulated bytes handed to the listeners.
    /// </summary>
    public interface IMobileAdapterAudio
    {
        void InitializeAudio(System.EventHandler onBeginInterruption = null, System.EventHandler onEndInterruption = null);
        void SetAudioSensitivity(float sensitivity);
        System.Threading.Tasks.Task<bool> CheckMicPermission();
        bool AdapterMightBeConnected();
        bool VolumeHighEnough();
        void SetAudioSession(bool enabled);
        void SetDataReceivedListener(AdapterDataReceived listener);
        void SetByteLockListener(AdapterByteLockChanged listener);
        void SetDataErrorListener(AdapterDataError listener);
    }
}
