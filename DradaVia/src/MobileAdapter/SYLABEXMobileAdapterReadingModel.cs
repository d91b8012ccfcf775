/*
 * Turns smoothed sensor samples into reading results for listeners. StartListening and
 * StartPrediction reset state and open a prediction window; ProcessReading then routes each sample
 * by probe type, temperature samples to a TemperaturePredictor and oral or vaginal samples to an
 * OvaCuePredictor, and maps each predictor status to a status and result kind sent through
 * TemperatureProcessed. A prediction window that runs past three minutes yields Exceeded_Max_Time.
 * The debug report is available only after listening stops, and only if listening started with
 * debug on.
 */
using Selridex;
using System;
using System.Text;

namespace DradaVia.MobileAdapter
{
    public class SYLABEXMobileAdapterReadingModel
    {
        public bool IsListening { get; set; }
        public int ReadingsTaken { get; private set; }
        public MobileAdapterSensorType ProbeType { get; private set; }

        public delegate void TemperatureProcessedDelegate(MobileAdapterResult result);
        public TemperatureProcessedDelegate TemperatureProcessed;
        public SYLABEXMobileAdapterReadingModel()
        {
            IsListening = false;
        }

        /// <summary>
        /// The finalizer only clears IsListening, since StopListening does nothing else.
        /// </summary>
        ~SYLABEXMobileAdapterReadingModel()
        {
            if (IsListening)
                StopListening();
        }

        public void StartListening(bool debugEnabled = false, bool autoStartPrediction = true)
        {
            // A second call while listening is ignored, keeping the original debug flag and
            // prediction start.
            if (this.IsListening)
                return;

            // Saving the previous debug flag lets ProcessReading rebuild the temperature predictor
            // when the debug setting changes.
            _wasDebug = _isDebug;
            _isDebug = debugEnabled;

            this.IsListening = true;
            Reset();

            if(autoStartPrediction)
            {
                m_startedPrediction = Environment.TickCount;
                m_inPredictionMode = true;
            }
            else
            {
                m_inPredictionMode = false;
            }

            // Sent after Reset, so the Initialize result always carries probe type None.
            NotifyListeners(new MobileAdapterResult(StatusTypes.Processing, ProbeType, ResultTypes.Initialize, 0, "", ""));
        }
        public void StartPrediction()
        {
            // Unlike StartListening, this neither checks nor changes IsListening and sends no
            // Initialize result; it only restarts the three-minute window.
            Reset();
            m_startedPrediction = Environment.TickCount;
            m_inPredictionMode = true;
        }
        public void StopPrediction()
        {
            m_inPredictionMode = false;
        }

        public void StopListening()
        {
            // Only clears the flag; predictors keep their data, which the debug report then reads.
            if (!this.IsListening)
                return;

            this.IsListening = false;
        }

        public string GetTemperatureDebugReport(bool simple)
        {
            // Each precondition throws: listening must be stopped, the last StartListening must
            // have enabled debug, and a temperature predictor must exist.
            if (IsListening)
            {
                throw new Exception("Cannot get debug report when listening");
            }

            if (!_isDebug)
            {
                throw new Exception("Cannot get debug report when listening was not started with debug enabled");
            }

            if (_temperaturePredictor == null)
            {
                throw new Exception("cannot get debug report when temperature predictor not initialized");
            }

            StringBuilder sb = new StringBuilder();

            sb = _temperaturePredictor.BuildReport(sb, simple, ',');

            return sb.ToString();
        }

        /// <summary>
        /// Clears the count and probe type and resets any existing predictors, which are kept
        /// rather than discarded.
        /// </summary>
        void Reset()
        {
            ReadingsTaken = 0;
            ProbeType = MobileAdapterSensorType.None;

            if (_temperaturePredictor != null)
                _temperaturePredictor.Reset();

            if (m_ovaCuePredictor != null)
                m_ovaCuePredictor.Reset();
        }

        public const int DEF_MIN_READINGS = 10;
        /// <summary>
        /// ProcessReading compares this against seconds as 3 * 60 = 180.
        /// </summary>
        public const double MAX_READING_MINS = 3.0;

        //predictors
        TemperaturePredictor _temperaturePredictor;
        OvaCuePredictor m_ovaCuePredictor;

        public float CurrentTemperatureBestFit
        {
            get
            {
                // Returns -1 until the first temperature sample in prediction mode creates the
                // predictor.
                if (_temperaturePredictor == null)
                {
                    return -1;
                }

                return (float)_temperaturePredictor.Estimate;
            }
        }

        private float ElapsedSeconds(int startTicks, int stopTicks)
        {
            // Same wrap handling as the data model: masked counts, and a start above stop is moved
            // down by int.MaxValue.
            startTicks &= 0x7fffffff; //make unsigned by masking
            stopTicks &= 0x7fffffff;

            while (startTicks > stopTicks)//if we rolled over, start again from zero
                startTicks -= int.MaxValue;

            return (stopTicks - startTicks) / 1000.0f;
        }

        bool _wasDebug = false;
        bool _isDebug = false;
        int m_startedPrediction;
        bool m_inPredictionMode;

        public void ProcessReading(SYLABEXMobileAdapterData data)
        {
            // do not process unless sensor connected
            StatusTypes status = StatusTypes.None;
            ResultTypes result = ResultTypes.None;
            // Used only by the oral or vaginal Unstable result, which reports float.MinValue as
            // its value.
            float newTempValue = float.MinValue;

            ProbeType = data.SensorType;
            // A None probe ends processing with Probe_Not_Recognized and is not counted.
            if (ProbeType == MobileAdapterSensorType.None)
            {
                status = StatusTypes.NotProcessing;
                result = ResultTypes.Probe_Not_Recognized;

                NotifyListeners(new MobileAdapterResult(status, ProbeType, result, 0, data.SerialNumber, ""));
                return;
            }

            // Counted before the time check, so samples rejected by the timeout still count.
            ReadingsTaken++;

            // Once more than 180 s have passed since the prediction started, each further sample
            // yields Exceeded_Max_Time; prediction mode stays on, so this repeats until prediction
            // is restarted.
            if (m_inPredictionMode && ElapsedSeconds(m_startedPrediction, Environment.TickCount) > (MAX_READING_MINS * 60))
            {
                status = StatusTypes.NotProcessing;
                result = ResultTypes.Exceeded_Max_Time;
                NotifyListeners(new MobileAdapterResult(status, ProbeType, result, 0f, data.SerialNumber, ""));
                return;
            }

            if (ProbeType == MobileAdapterSensorType.Temperature)
            {
                // Outside prediction mode the smoothed value is reported as Idle with result None
                // and zero progress.
                if(!m_inPredictionMode)
                {
                    status = StatusTypes.Idle;
                    NotifyListeners(new MobileAdapterResult(status, ProbeType, result, (float)data.Value, data.SerialNumber, "") {
                        Progress = 0
                    });
                    return;
                }

                // Recreated when missing or when the debug flag changed since it was built, then
                // reset.
                if (_temperaturePredictor == null || _wasDebug != _isDebug)
                {
                    _temperaturePredictor = new TemperaturePredictor(2, SYLABEXMobileAdapterDataModel.MIN_TEMP_READING, SYLABEXMobileAdapterDataModel.MAX_TEMP_READING, _isDebug);
                    _wasDebug = _isDebug;
                    _temperaturePredictor.Reset();
                }

                var temperaturePredictionResult = _temperaturePredictor.Add(data.Elapsed, data.Value);

                // Success reports the predictor's estimate and elapsed time; out-of-range,
                // extreme-temperature and trend-reversal statuses end with
                // TemperaturePredictionError and the status name; any other status is Unstable
                // with the sample value.
                switch (temperaturePredictionResult)
                {
                    case PredictionStatus.PredictionAvailable:
                        {
                            status = StatusTypes.NotProcessing;
                            result = ResultTypes.Success;
                            NotifyListeners(new MobileAdapterResult(status, ProbeType, result, _temperaturePredictor.Estimate, data.SerialNumber, "") {
                                Progress = _temperaturePredictor.Progress,
                                Elapsed = data.Elapsed
                            });
                            break;
                        }
                    case PredictionStatus.OutOfRangeData:
                    case PredictionStatus.ExtremeTemperatureAbort:
                    case PredictionStatus.DataTrendReversal:
                        {
                            status = StatusTypes.NotProcessing;
                            result = ResultTypes.TemperaturePredictionError;
                            NotifyListeners(new MobileAdapterResult(status, ProbeType, result, data.Value, data.SerialNumber, "") {
                                ResultMessage = temperaturePredictionResult.ToString(),
                                Progress = _temperaturePredictor.Progress
                            });
                            break;
                        }
                    default:
                        {
                            status = StatusTypes.Processing;
                            result = ResultTypes.Unstable;
                            NotifyListeners(new MobileAdapterResult(status, ProbeType, result, data.Value, data.SerialNumber, "") {
                                Progress = _temperaturePredictor.Progress
                            });
                            break;
                        }
                }
            }
            else if (ProbeType == MobileAdapterSensorType.Oral || ProbeType == MobileAdapterSensorType.Vaginal)
            {
                // Created once with 3 and reused, with Reset only resetting it. Oral and vaginal
                // samples are processed whether or not prediction mode is on.
                if (m_ovaCuePredictor == null)
                {
                    m_ovaCuePredictor = new OvaCuePredictor(3);
                }

                var ocResult = m_ovaCuePredictor.AddPoint(data.Value);
                PredictionStatus oCstatus = ocResult.Status;

                // Out-of-range keeps processing, unlike the temperature path; spike and trend
                // reversal end with TemperaturePredictionError; Unstable reports float.MinValue
                // instead of the predictor value.
                switch (oCstatus)
                {
                    case PredictionStatus.PredictionAvailable:
                        status = StatusTypes.NotProcessing;
                        result = ResultTypes.Success;
                        NotifyListeners(new MobileAdapterResult(status, ProbeType, result, (float)ocResult.Value, data.SerialNumber, "") {
                            Progress = ocResult.Progress,
                            Elapsed = data.Elapsed
                        });
                        break;
                    case PredictionStatus.OutOfRangeData:
                        status = StatusTypes.Processing;
                        result = ResultTypes.Out_Of_Range;
                        NotifyListeners(new MobileAdapterResult(status, ProbeType, result, (float)ocResult.Value, data.SerialNumber, "") {
                            Progress = ocResult.Progress,
                            Elapsed = data.Elapsed
                        });
                        break;
                    case PredictionStatus.TemperatureSpikeAbort:
                    case PredictionStatus.DataTrendReversal:
                        status = StatusTypes.NotProcessing;
                        result = ResultTypes.TemperaturePredictionError;
                        NotifyListeners(new MobileAdapterResult(status, ProbeType, result, (float)ocResult.Value, data.SerialNumber, "") {
                            ResultMessage = ocResult.Status.ToString(),
                            Progress = ocResult.Progress
                        });
                        break;
                    default:
                        status = StatusTypes.Processing;
                        result = ResultTypes.Unstable;
                        NotifyListeners(new MobileAdapterResult(status, ProbeType, result, newTempValue, data.SerialNumber, "") {
                            Progress = ocResult.Progress
                        });
                        break;
                }
            }
        }

        /// <summary>
        /// The delegate runs synchronously on the caller's thread; with no subscriber the result is
        /// dropped.
        /// </summary>
        void NotifyListeners(MobileAdapterResult result)
        {
            if (TemperatureProcessed != null)
                TemperatureProcessed(result);
        }
    }
}
