/*
 * Drives a modal page that walks the user through taking a sensor reading with a mobile adapter
 * that works through the device audio system, then reports the outcome to OnAdapterResult
 * subscribers. OnAppearing starts a one-second timer that calls DoPeriodic, a state machine over
 * TaskState. It checks microphone permission, adapter connection, volume, adapter identity and
 * attached sensor before it shows the Take Reading button, and it pairs unknown serial numbers
 * through the REST interface. The button starts the adapter's prediction, and the adapter's
 * TempProcessed callback stores each result in m_lastResult. Later ticks read that result to
 * update progress and to finish with Success or Failure. When the page disappears, the timer stops
 * after one final forced Reset that turns the audio off.
 */
using DradaVia.MobileAdapter;
using DradaVia.OvaGraphApi;
using DradaVia.Utils;
using System;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace DradaVia.OvaGraphMobile.Pages
{
    public class MobileAdapterPage : ExtendedContentPage
    {
        /// <summary>
        /// Declaration order matters: the code steps forward with m_taskState++ and uses &gt; to
        /// test for states past PluggedCheck and past VolumeCheck. Inserting or reordering members
        /// therefore changes both the step sequence and which states are reset when the adapter or
        /// the volume is lost.
        /// </summary>
        private enum TaskState
        {
            Unknown,
            Wait,
            Init,
            MicPermission,
            PluggedCheck,
            VolumeCheck,
            AdapterCheck,
            SensorCheck,
            Ready,
            ReadingInProcess,
            ReadingComplete,
            Cancel,
            Reset,
            MAX
        };

        /// <summary>
        /// Overwritten with Init on every OnAppearing, so each showing of the page restarts the
        /// checks from the beginning.
        /// </summary>
        private TaskState m_taskState = TaskState.Init;

        private PillButton m_takeReadingButton;
        private Label m_adapterStatus, m_header, m_footer;
        private ProgressBar m_progressBar;
        private SYLABEXMobileAdapter m_adapter;
        private IMobileAdapterAudio m_audioInterface;
        private bool m_visible;
        /// <summary>
        /// Latest result from the adapter's TempProcessed callback. Null means no result has
        /// arrived since the reading started or since the state machine last passed through Wait.
        /// </summary>
        private MobileAdapterResult m_lastResult;
        public event EventHandler<MobileAdapterResultArgs> OnAdapterResult;
        /// <summary>
        /// Re-entry guard. The timer does not await DoPeriodic, so a tick that arrives while an
        /// earlier call is suspended (awaiting pairing or a modal pop) returns at once instead of
        /// running the state machine a second time.
        /// </summary>
        private bool m_taskBusy;
        /// <summary>
        /// Reset to 0 in Init and counted up on each AdapterCheck pass that sees a serial number.
        /// </summary>
        private int m_pairAttempt = 0;

        public MobileAdapterPage()
        {
            m_visible = false;

            // The platform's audio implementation is resolved through DependencyService and handed
            // to the adapter, which uses it for its audio.
            m_audioInterface = DependencyService.Get<IMobileAdapterAudio>();
            m_adapter = new SYLABEXMobileAdapter(m_audioInterface);

            // The callback only stores the result. DoPeriodic reads m_lastResult on its one-second
            // ticks, so progress updates and completion can lag the callback by up to one tick.
            m_adapter.TempProcessed += new DradaVia.MobileAdapter.SYLABEXMobileAdapterReadingModel.TemperatureProcessedDelegate((MobileAdapterResult result) =>
            {
                AppDebug.Info("Adapter Result Received");
                m_lastResult = result;
            });

            BackgroundColor = ColorPalette.GetCurrentColor(ColorType.WindowBackground);

            m_header = new Label
            {
                Text = "New Mobile Adapter Reading",
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                FontAttributes = FontAttributes.Bold,
                TextColor = ColorPalette.GetCurrentColor(ColorType.CellValueText),
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center
            };

            m_adapterStatus = new Label
            {
                Text = "Checking Mobile Adapter Status",
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                HeightRequest = 100,
                LineBreakMode = LineBreakMode.WordWrap,
                TextColor = ColorPalette.GetCurrentColor(ColorType.CellValueText),
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center
            };

            m_footer = new Label
            {
                TextColor = ColorPalette.CellInactiveText,
                HorizontalTextAlignment = TextAlignment.End,
                FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label)),
                Text = ""
            };

            m_progressBar = new ProgressBar
            {
                Progress = 0,
            };
            m_takeReadingButton = new PillButton
            {
                Text = "Take Reading",
                Command = new Command(() =>
                {
                    // The command acts only in Ready, where ++ moves to ReadingInProcess.
                    // m_lastResult is cleared before StartPrediction so that a result left from an
                    // earlier reading can't be taken as this reading's outcome.
                    if (m_taskState == TaskState.Ready)
                    {
                        m_taskState++;
                        m_takeReadingButton.MakeVisible(false);
                        m_lastResult = null;
                        m_adapter.StartPrediction();
                    }
                }),
                IsVisible = false
            };

            var stack = new StackLayout
            {
                BackgroundColor = ColorPalette.GetCurrentColor(ColorType.ContentBackground),
                Padding = 5
            };

            stack.Children.Add(m_header);
            stack.Children.Add(new BoxView
            {
                BackgroundColor = ColorPalette.GetCurrentColor(ColorType.CellDivider),
                HeightRequest = 2,
            });

            stack.Children.Add(m_adapterStatus);
            stack.Children.Add(m_progressBar);
            stack.Children.Add(new BoxView
            {
                BackgroundColor = ColorPalette.GetCurrentColor(ColorType.CellDivider),
                HeightRequest = 2,
            });

            stack.Children.Add(m_takeReadingButton);

            var cancel = new PillButton
            {
                Text = "Cancel",
                Command = new Command(async () =>
                {
                    // Cancel reports to subscribers before popping the page, while the success and
                    // failure paths in DoPeriodic pop first and report after. Popping leads to
                    // OnDisappearing, which makes the timer run one final Reset that turns the
                    // audio off.
                    RaiseAdapterResult(DateTime.Now, MobileAdapterPageStatus.Cancel);
                    await SafeModalPop();
                })
            };

            stack.Children.Add(cancel);

            stack.Children.Add(m_footer);

            Content = stack;
            Content.VerticalOptions = LayoutOptions.CenterAndExpand;
        }

        /// <summary>
        /// The args are built only when there is a subscriber. Cancel callers leave out sensor
        /// type, value and source, so those arrive as Unknown, NaN and null.
        /// </summary>
        private void RaiseAdapterResult(DateTime time, MobileAdapterPageStatus status, MobileAdapterSensorType sensorType = MobileAdapterSensorType.Unknown, double value = Double.NaN, string source = null)
        {
            if (OnAdapterResult != null)
            {
                MobileAdapterResultArgs args = new MobileAdapterResultArgs(status, sensorType, value, time, source);
                OnAdapterResult(this, args);
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            m_visible = true;
            m_taskState = TaskState.Init;
            // The setting is a percentage scaled to a fraction; for example, 75 gives 0.75.
            float sensitivity = AppSettings.UserSettings.AudioSensitivity / (float)100f;
            m_adapter.SetAudioSensitivity(sensitivity);
            m_footer.Text = $"Audio Sensitivity: {AppSettings.UserSettings.AudioSensitivity} {(PlatformUtils.GetStereoCapable() ? "Stereo" : "Mono")}";

            // Returning true keeps the timer running. Once OnDisappearing clears m_visible, the
            // next tick forces Reset (audio off) and returns false, which ends this timer. A later
            // OnAppearing starts a fresh one. The Task that DoPeriodic returns is discarded; only
            // the lambda's own return value controls the timer.
            Device.StartTimer(TimeSpan.FromSeconds(1), () =>
            {
                if (m_visible)
                {
                    DoPeriodic();
                    return true;
                }
                else
                {
                    DoPeriodic(TaskState.Reset);
                    return false;
                }
            });
        }

        /// <summary>
        /// One timer tick of the state machine. A forceState other than Unknown replaces the
        /// current state after the loss checks run, which is how the final tick reaches Reset.
        /// </summary>
        private async System.Threading.Tasks.Task<bool> DoPeriodic(TaskState forceState = TaskState.Unknown)
        {
            if (m_taskBusy)
                return true;

            m_adapter.Tick();
            // Loss checks run before the switch. From VolumeCheck onward, including during a
            // reading, an adapter that looks unplugged forces Reset. From AdapterCheck onward,
            // volume that drops too low does the same. Reset then leads back to Init on the
            // following tick.
            if (m_taskState > TaskState.PluggedCheck && !m_adapter.AdapterMightBeConnected())
                m_taskState = TaskState.Reset;
            else if (m_taskState > TaskState.VolumeCheck && !m_adapter.VolumeHighEnough())
                m_taskState = TaskState.Reset;

            try
            {
                m_taskBusy = true;
                bool runImmediately = true;

                if (forceState != TaskState.Unknown)
                {
                    m_taskState = forceState;
                }

                // States that set runImmediately chain into the next state within the same tick, so
                // Init through VolumeCheck can all complete in one second when nothing is wrong.
                while (runImmediately)
                {
                    runImmediately = false;

                    // For example, starting at Init with permission granted, the adapter plugged
                    // in and the volume high, one tick runs Init, MicPermission, PluggedCheck and
                    // VolumeCheck, then one pass of AdapterCheck, which does not chain further.
                    switch (m_taskState)
                    {
                        // Unknown and Wait clear the status, the button and the last result, then
                        // step forward: Unknown goes to Wait, and Wait goes to Init.
                        case TaskState.Unknown:
                        case TaskState.Wait:
                        default:
                            m_adapterStatus.Text = "";
                            m_takeReadingButton.MakeVisible(false);
                            m_lastResult = null;
                            m_taskState++;
                            break;

                        case TaskState.Init:
                            m_pairAttempt = 0;
                            m_adapterStatus.Text = "Init Audio System";
                            // Audio switched on here is switched off by Reset or by the success
                            // and failure branches of ReadingInProcess.
                            m_adapter.SetAudio(true);
                            m_taskState++;
                            runImmediately = true;
                            m_progressBar.Progress = 0;
                            break;


                        case TaskState.MicPermission:
                            var permTask = m_adapter.CheckMicPermission();
                            // Wait() blocks the calling thread until the permission check
                            // finishes. On denial the state stays put, so the check repeats on
                            // each tick.
                            permTask.Wait();
                            if (!permTask.Result)
                            {
                                m_adapterStatus.Text = "Check Microphone Permissions";
                                break;
                            }

                            m_adapterStatus.Text = "Microphone permissions ok.";
                            m_taskState++;
                            runImmediately = true;
                            break;

                        case TaskState.PluggedCheck:
                            // On failure this check and VolumeCheck leave the state unchanged, so
                            // their message stays and the check repeats on the next tick.
                            if (m_adapter.AdapterMightBeConnected())
                            {
                                m_adapterStatus.Text = "Mobile adapter plugged in.";
                                m_taskState++;
                                runImmediately = true;
                                break;
                            }

                            m_adapterStatus.Text = "Check adapter connection.";
                            break;

                        case TaskState.VolumeCheck:
                            if (m_adapter.VolumeHighEnough())
                            {
                                m_adapterStatus.Text = "Volume Settings OK.";
                                m_taskState++;
                                runImmediately = true;
                                break;
                            }

                            m_adapterStatus.Text = "Volume too low.";

                            break;

                        case TaskState.AdapterCheck:
                            // Until the adapter reports that it is connected with a non-empty
                            // serial number, the page keeps listening.
                            if (m_adapter.Connected && !String.IsNullOrEmpty(m_adapter.ConnectedAdapterSerialNumberString))
                            {
                                m_pairAttempt++;

                                // An unknown serial number is paired once. After the REST call,
                                // whatever its result, the id is stored locally and the tick ends
                                // without advancing. The next tick finds the id and takes the
                                // found branch, so pairing costs one extra tick.
                                if (!AppSettings.OvaGraph.HasDeviceId(m_adapter.ConnectedAdapterSerialNumberString))
                                {
                                    m_adapterStatus.Text = $"Pairing {m_adapter.ConnectedAdapterSerialNumberString}...";
                                    // The adapter is paired as a mobile adapter device. The page
                                    // waits here, and m_taskBusy keeps later ticks from
                                    // re-entering meanwhile.
                                    var result = await OvaGraphRestInterface.PairDevicesAsync(new OvaGraphApi.Models.DeviceModel[] { new OvaGraphApi.Models.DeviceModel { Id = m_adapter.ConnectedAdapterSerialNumberString, Type = Constants.DEF_MOBILE_ADAPTER_DEVICE } }, AppSettings.OvaGraph.LoginCookie);
                                    // A null or empty result list logs neither event.
                                    if ((result != null) && (result.Count > 0))
                                    {
                                        if (result[0] == OvaGraphRestInterface.PairResult.Success)
                                        {
                                            AppDebug.Event("ovacue", "pair_succeeded", m_adapter.ConnectedAdapterSerialNumberString, long.MinValue);
                                        }
                                        else
                                        {
                                            AppDebug.Event("ovacue", "pair_failed", m_adapter.ConnectedAdapterSerialNumberString, long.MinValue);
                                        }
                                    }
                                    AppSettings.OvaGraph.AddDeviceId(m_adapter.ConnectedAdapterSerialNumberString);
                                    break;
                                }
                                else
                                {
                                    AppDebug.Event("ovacue", "adapter_found", m_adapter.ConnectedAdapterSerialNumberString, long.MinValue);
                                    m_adapterStatus.Text = "Mobile Adapter found.";
                                    // No runImmediately here, so SensorCheck runs on the next
                                    // tick.
                                    m_taskState++;
                                    break;
                                }
                            }

                            m_adapterStatus.Text = "Listening for Mobile Adapter.";
                            break;

                        case TaskState.SensorCheck:

                            // None and Unknown both count as no usable sensor, and the page waits
                            // until the adapter reports a specific type.
                            if ((m_adapter.SensorType == MobileAdapterSensorType.None) ||
                                (m_adapter.SensorType == MobileAdapterSensorType.Unknown))
                            {
                                m_adapterStatus.Text = "Attach Sensor.";
                                break;
                            }

                            m_adapterStatus.Text = $"{m_adapter.SensorType} sensor ready.";
                            m_taskState++;

                            break;

                        // The state stays in Ready; only the Take Reading command moves it on.
                        case TaskState.Ready:
                            m_adapterStatus.Text = $"Ready to take {m_adapter.SensorType} sensor reading.  Place sensor and Press Take Reading when ready.";
                            m_takeReadingButton.MakeVisible(true);
                            break;

                        case TaskState.ReadingInProcess:
                            // Null means the adapter has not reported anything since
                            // StartPrediction.
                            if (m_lastResult != null)
                            {
                                m_progressBar.Progress = m_lastResult.Progress;

                                if (m_lastResult.Progress > 0)
                                    m_adapterStatus.Text = $"Taking {m_adapter.SensorType} reading, please hold still.";
                                else
                                    m_adapterStatus.Text = $"Place {m_adapter.SensorType} sensor to begin reading.  It may take several seconds for the reading to start.";

                                AppDebug.Info("Result {0}, ResultType {1}, Progress {2}", m_lastResult.FormattedResultValue,
                                    m_lastResult.ResultType, m_lastResult.Progress);

                                // Any result type other than Success, Exceeded_Max_Time or
                                // TemperaturePredictionError leaves the state in ReadingInProcess,
                                // so the page keeps showing progress.
                                if (m_lastResult.ResultType == ResultTypes.Success)
                                {
                                    m_adapter.SetAudio(false);
                                    // Awaiting the pop suspends this call while m_taskBusy stays
                                    // set, so timer ticks in between return at once. The pop also
                                    // clears m_visible, so the timer's next tick forces Reset and
                                    // stops.
                                    await SafeModalPop();
                                    RaiseAdapterResult(DateTime.Now, MobileAdapterPageStatus.Success, m_lastResult.ProbeType, m_lastResult.ResultValue, m_lastResult.Source);
                                    m_taskState = TaskState.Reset;
                                }
                                else if ((m_lastResult.ResultType == ResultTypes.Exceeded_Max_Time) ||
                                        (m_lastResult.ResultType == ResultTypes.TemperaturePredictionError))
                                {
                                    m_adapter.SetAudio(false);
                                    await SafeModalPop();

                                    RaiseAdapterResult(DateTime.Now, MobileAdapterPageStatus.Failure, m_lastResult.ProbeType, m_lastResult.ResultValue, m_lastResult.Source);
                                    m_taskState = TaskState.Reset;
                                }
                            }
                            else
                            {
                                m_adapterStatus.Text = $"Starting Reading...";
                                m_progressBar.Progress = 0;
                            }
                            break;

                        // ReadingComplete has no handling, and the state stays put.
                        case TaskState.ReadingComplete:
                            break;

                        case TaskState.Cancel:
                            m_adapterStatus.Text = "Cancelling reading.";
                            // runImmediately makes Cancel fall straight through to Reset in the
                            // same tick.
                            runImmediately = true;

                            // Subscribers get a Cancel status with the default sensor type, value
                            // and source.
                            RaiseAdapterResult(DateTime.Now, MobileAdapterPageStatus.Cancel);
                            m_taskState++;
                            break;

                        case TaskState.Reset:
                            m_adapterStatus.Text = "Resetting Audio System.";
                            runImmediately = true;
                            m_adapter.SetAudio(false);
                            // Going to Wait with runImmediately set clears the status and button
                            // and then advances to Init.
                            m_taskState = TaskState.Wait;
                            break;

                        // MAX only marks the end of the enum; landing on it wraps back to Wait.
                        case TaskState.MAX:
                            m_taskState = TaskState.Wait;
                            break;
                    }
                }
            }
            catch(Exception e)
            {
                // An exception is logged together with the state it happened in, and the tick
                // ends. The state keeps whatever value it had when the exception hit, so the
                // machine resumes from there on the next tick.
                AppDebug.Warn("Exception in Audio Statue Machine: {0}", m_taskState);
                AppDebug.Exception(e);
            }
            finally
            {
                // Cleared in finally so that an exception can't leave every later tick skipped.
                m_taskBusy = false;
            }

            return true;
        }

        protected override void OnDisappearing()
        {
            // Only clears the flag. The timer's next tick sees it, runs the final Reset and stops.
            m_visible = false;
            base.OnDisappearing();
        }
    }
}
