/*
 * Drives a modal page that finds an OvaCue sensor over Bluetooth, connects to it and reports one
 * reading to listeners on OnAdapterResult. Each appearance resets the labels, subscribes to the
 * scanner's SensorFound event, checks location permission and Bluetooth state on the main thread,
 * then starts a scan. The first sensor reported stops the scan and is connected, and its
 * ResultReceived events then drive the message text and progress bar. A Success or failure result
 * disconnects the sensor, pops the page and raises OnAdapterResult, while the Cancel button raises
 * a Cancel result before popping. OnDisappearing undoes the subscriptions and disconnects any
 * connected sensor, so appearing and disappearing must stay paired.
 */
using System;
using System.Collections.Generic;

using Xamarin.Forms;

using DradaVia.Utils;

using DradaVia.OvaGraphApi;
using DradaVia.OvaGraphApi.Models;

using DradaVia.OvaCue;
using DradaVia.MobileAdapter;

using System.Threading.Tasks;
using Plugin.BLE.Abstractions.Contracts;

namespace DradaVia.OvaGraphMobile.Pages
{
    public class OvaCueBluetoothReadingPage : ExtendedContentPage
    {
        /// <summary>
        /// Raised with Cancel from the Cancel button, or with Success or Failure and the reading's
        /// type, value and source from a final sensor result; handlers receive the page as sender.
        /// </summary>
        public event EventHandler<MobileAdapterResultArgs> OnAdapterResult;

        readonly PillButton m_takeReadingButton;
        Label m_adapterStatus;
        Label m_bluetoothStatus;
        Label m_permissionStatus;
        Label m_readingStatus;

        Label m_header;
        Label m_footer;
        Label m_messageLabel;
        ProgressBar m_progressBar;

        /// <summary>
        /// Set only after a successful connect while the page is still on the modal stack;
        /// OnDisappearing uses it to detach the result handler and disconnect.
        /// </summary>
        OvaCueBluetoothSensor _sensor;

        /// <summary>
        /// Copied from the constructor argument and left null when none is given.
        /// </summary>
        List<string> SensorWhiteList;

        /// <summary>
        /// Returns the labels to their starting text and hides the message label at opacity 0, so
        /// the later fades bring it back in; called from the constructor, OnAppearing and
        /// OnDisappearing.
        /// </summary>
        void InitTextDisplay()
        {
            m_messageLabel.Opacity = 0;
            m_messageLabel.Text = "";
            m_bluetoothStatus.Text = "Bluetooth State: Unknown";
            m_permissionStatus.Text = "Location Permision: Unknown";
            m_adapterStatus.Text = "OvaCue Status: Searching";
            m_readingStatus.Text = "Reading Status: Searching";
            m_footer.Text = "";
        }

        /// <summary>
        /// Runs the animation on the main thread so it may be called from any thread; the 100 is
        /// the animation length in milliseconds, and the call returns before the animation ends.
        /// </summary>
        public void ProgressTo(double current)
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                await m_progressBar.ProgressTo(current, 100, Easing.CubicOut);
            });
        }

        /// <summary>
        /// Builds the whole layout up front; scanning does not start here but in OnAppearing.
        /// </summary>
        public OvaCueBluetoothReadingPage(List<string> sensorWhiteList=null)
            : base()
        {
            SensorWhiteList = sensorWhiteList;

            BackgroundColor = ColorPalette.GetCurrentColor(ColorType.WindowBackground);

            m_messageLabel = new Label()
            {
                Text = "Press Power Button On Sensor",
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                HeightRequest = 100,
                LineBreakMode = LineBreakMode.WordWrap,
                TextColor = ColorPalette.GetCurrentColor(ColorType.CellValueText),
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
                Opacity=0
            };

            m_bluetoothStatus = new Label()
            {
                Text = "Bluetooth State: Unknown",
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                LineBreakMode = LineBreakMode.WordWrap,
                TextColor = ColorPalette.GetCurrentColor(ColorType.CellValueText),
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
            };

            m_header = new Label()
            {
                Text = "New OvaCue Reading",
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                FontAttributes=FontAttributes.Bold,
                TextColor = ColorPalette.GetCurrentColor(ColorType.CellValueText),
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
            };

            m_adapterStatus = new Label()
            {
                Text = "OvaCue Status: Searching",
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                LineBreakMode = LineBreakMode.WordWrap,
                TextColor = ColorPalette.GetCurrentColor(ColorType.CellValueText),
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
            };

            m_permissionStatus = new Label()
            {
                Text = "Location Permision: Unknown",
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                LineBreakMode = LineBreakMode.WordWrap,
                TextColor = ColorPalette.GetCurrentColor(ColorType.CellValueText),
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
            };

            m_readingStatus = new Label()
            {
                Text = "Reading Status: Searching",
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                LineBreakMode = LineBreakMode.WordWrap,
                TextColor = ColorPalette.GetCurrentColor(ColorType.CellValueText),
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
            };

            m_footer = new Label()
            {
                TextColor = ColorPalette.CellInactiveText,
                HorizontalTextAlignment = TextAlignment.End,
                FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label)),
                Text=" ",
            };

            m_progressBar = new ProgressBar()
            {
                Progress=0
            };

            m_takeReadingButton = new PillButton()
            {
                Text = "Take Reading",
                Command = new Command(() =>
                {
                }),
                IsVisible=false,
            };

            StackLayout sl = new StackLayout()
            {
                BackgroundColor = ColorPalette.GetCurrentColor(ColorType.ContentBackground),
                Padding=5,
                Children=
                {
                    m_header,
                    new BoxView()
                    {
                        HeightRequest=2,
                        BackgroundColor=ColorPalette.GetCurrentColor(ColorType.CellDivider)
                    },
                    m_messageLabel,
                    m_progressBar,
                    new BoxView()
                    {
                        HeightRequest = 2,
                        BackgroundColor = ColorPalette.GetCurrentColor(ColorType.CellDivider)
                    },
                    m_takeReadingButton,
                    new PillButton()
                    {
                        Text="Cancel",
                        Command=new Command(async () =>
                        {
                            // The Cancel result is raised before the pop and carries an Unknown
                            // type, a NaN value and a null source from RaiseAdapterResult's
                            // defaults.
                            RaiseAdapterResult(DateTime.Now, MobileAdapterPageStatus.Cancel);
                            await SafeModalPop();
                        })
                    },
                    m_footer,
                }
            };
            Content = sl;
            Content.VerticalOptions = LayoutOptions.CenterAndExpand;

            // prime the display
            InitTextDisplay();
        }

        /// <summary>
        /// Handles whichever sensor the scanner reports: the scan is halted before the connect
        /// attempt and, on failure, restarted with the same argument OnAppearing uses.
        /// </summary>
        async void OvaCueBT_SensorFound(object sender, OvaCueBluetoothSensor e)
        {
            AppDebug.Info("OvaCueBT_SensorFound: {0}", e.Name);
            OvaCueBluetoothUtilities.StopScan();

            // give some UX feedback.  Fade out the message box, provide some new text, then fade it back in.
            await m_messageLabel.FadeTo(0, 250);
            m_messageLabel.Text = "OvaCue Sensor Found...";
            await m_messageLabel.FadeTo(1, 250);

            // we're going to try to connect to this one
            if (await e.ConnectAsync())
            {
                // A connection that completes after the page has gone is dropped, as
                // OnDisappearing would have done.
                if (!IsOnModalStack())
                {
                    await e.DisconnectAsync();
                    return;
                }
                // The sensor is stored before the handler is added so OnDisappearing can always
                // find and detach it.
                _sensor = e;
                _sensor.ResultReceived += OvaCueSensor_ResultReceived;
                m_footer.Text = string.Format("OvaCue: {0}", e.Name);
                // Logs the sensor's software, firmware and hardware revisions with the connect
                // event; the failure branch logs the same fields.
                AppDebug.Event("ovacue-bt-connect", e.Name, string.Format("sw:{0} fw:{1} hw:{2}", e.SoftwareRev, e.FirmwareRev, e.HardwareRev));
            }
            else
            {
                AppDebug.Event("ovacue-bt-failed", e.Name, string.Format("sw:{0} fw:{1} hw:{2}", e.SoftwareRev, e.FirmwareRev, e.HardwareRev));

                // give some UX feedback.  Fade out the message box, provide some new text, then fade it back in.
                await m_messageLabel.FadeTo(0, 250);
                m_messageLabel.Text = "OvaCue Sensor Failed to Connect.";
                await m_messageLabel.FadeTo(1, 250);

                // lesgo again.
                await OvaCueBluetoothUtilities.StartScan(60);
            }
        }

        void OvaCueSensor_DataReceived(object sender, byte[] data)
        {
        }
        void OvaCueSensor_PacketReceived(object sender, MobileAdapterPacket e)
        {
        }

        /// <summary>
        /// Receives every result the connected sensor reports, intermediate and final; the sensor
        /// is taken from sender, and all label, bar and navigation work is marshalled to the main
        /// thread.
        /// </summary>
        void OvaCueSensor_ResultReceived(object sender, MobileAdapterResult e)
        {
            OvaCueBluetoothSensor sensor = sender as OvaCueBluetoothSensor;
            AppDebug.Info("OvaCueSensor_ResultReceived: {0}:{1}", sensor.Name, e.Progress);
            // give some UX feedback.  Fade out the message box, provide some new text, then fade it back in.
            Device.BeginInvokeOnMainThread(async () =>
            {
                // A Progress of 0 or less shows the prompt to place the sensor; any positive
                // value, such as 35, shows the hold-still message instead.
                if (e.Progress > 0)
                {
                    m_messageLabel.Text = $"Taking {e.ProbeType} reading, please hold still.";
                }
                else
                {
                    m_messageLabel.Text = $"Place {e.ProbeType} sensor to begin reading.  It may take several seconds for the reading to start.";
                }
                // The same Progress value goes straight to the bar with a 100 ms ease-out
                // animation.
                await m_progressBar.ProgressTo(e.Progress, 100, Easing.CubicOut);

                AppDebug.Info("Result {0}, ResultType {1}, Progress {2}",e.FormattedResultValue, e.ResultType, e.Progress);
                // Only Success and the two failure types end the reading; every Continue type and
                // any other value leaves the page open for the next result.
                switch (e.ResultType)
                {
                    case ResultTypes.Success:
                        AppDebug.Event("ovacue-bt", "reading_succeeded", e.Source);
                        // On a final result the sensor is disconnected and the page popped before
                        // listeners hear of it, with the reading's probe type, value and source.
                        await sensor.DisconnectAsync();
                        await SafeModalPop();
                        RaiseAdapterResult(DateTime.Now, MobileAdapterPageStatus.Success, e.ProbeType, e.ResultValue, e.Source);
                        break;
                    case ResultTypes.Exceeded_Max_Time:
                    case ResultTypes.TemperaturePredictionError:
                        AppDebug.Event("ovacue-bt", "reading_failed", e.Source);
                        await sensor.DisconnectAsync();
                        await SafeModalPop();
                        RaiseAdapterResult(DateTime.Now, MobileAdapterPageStatus.Failure, e.ProbeType, e.ResultValue, e.Source);
                        break;
                    case ResultTypes.Continue_Highest_Peak:
                    case ResultTypes.Continue_Holding_Results:
                    case ResultTypes.Continue_Monitoring_Temperature:
                    case ResultTypes.Continue_Prediction_Mode:
                    case ResultTypes.Continue_Waiting_Engage:
                    case ResultTypes.Continue_Waiting_Exit:
                    default:
                        break;
                }
            });
        }

        /// <summary>
        /// The null-conditional invoke does nothing when no listener is attached, and the defaults
        /// describe a result that carries no reading.
        /// </summary>
        void RaiseAdapterResult(DateTime time,MobileAdapterPageStatus status, MobileAdapterSensorType sensorType=MobileAdapterSensorType.Unknown, double value = double.NaN,string source=null)
        {
            OnAdapterResult?.Invoke(this, new MobileAdapterResultArgs(status, sensorType, value,time, source));
        }

        /// <summary>
        /// Each appearance subscribes to SensorFound and OnDisappearing removes that subscription,
        /// so a page shown twice keeps a single handler; the checks and scan run later on the main
        /// thread, after this method has returned.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Reset first, because an earlier visit may have left red error text or a faded-in
            // message.
            InitTextDisplay();

            // Add some debuging text for users
            m_bluetoothStatus.Text = $"Bluetooth State: {OvaCueBluetoothUtilities.BluetoothState}";

            // subscribe to sensor found event
            OvaCueBluetoothUtilities.SensorFound += OvaCueBT_SensorFound;

            //start searching for sensors
            Xamarin.Essentials.MainThread.BeginInvokeOnMainThread(async () =>
            {
                // goOn turns false at the first failed check, which leaves its message in dark red
                // and skips the later check and the searching prompt; the scan call at the end
                // runs in every case.
                bool goOn = true;

                // FIRST CHECK PERMISSIONS.
                if (!await PlatformUtils.HasLocationPermission())
                {
                    m_messageLabel.TextColor = Color.DarkRed;
                    m_messageLabel.Text = $"Permission Status: Failed";
                    await m_messageLabel.FadeTo(1, 250);
                    goOn = false;
                }

                // SECOND CHECK BLUETOOTH STATUS
                if (goOn)
                {
                    await m_messageLabel.FadeTo(0, 250);
                    // Read once and used for both the message and the comparison; any state other
                    // than On counts as a failure.
                    var state = OvaCueBluetoothUtilities.BluetoothState;
                    m_messageLabel.Text = $"Bluetooth State: {state}";
                    if (state != BluetoothState.On)
                    {
                        m_messageLabel.TextColor = Color.DarkRed;
                        await m_messageLabel.FadeTo(1, 250);
                        goOn = false;
                    }
                }

                // IF WE GET HERE, IT'S SO WE CAN START SCANNING.
                if (goOn)
                {
                    // give some UX feedback.  Fade out the message box, provide some new text, then fade it back in.
                    await m_messageLabel.FadeTo(0, 250);
                    m_messageLabel.Text = "Searching For Sensor... Power it on now.";
                    // Restores the normal colour in case an earlier check or visit left it dark
                    // red.
                    m_messageLabel.TextColor = ColorPalette.GetCurrentColor(ColorType.CellValueText);
                    await m_messageLabel.FadeTo(1, 250);
                }

                // Kick off the scan.
                await OvaCueBluetoothUtilities.StartScan(60);
            });
        }

        /// <summary>
        /// Stops scanning, drops the SensorFound handler, and detaches and disconnects any sensor
        /// connected during this visit.
        /// </summary>
        protected override void OnDisappearing()
        {
            // unsubscribe
            OvaCueBluetoothUtilities.StopScan();
            OvaCueBluetoothUtilities.SensorFound -= OvaCueBT_SensorFound;
            if (_sensor != null)
            {
                // Detached before the disconnect so no late result can pop the page or raise
                // OnAdapterResult after it has gone.
                _sensor.ResultReceived -= OvaCueSensor_ResultReceived;
                // The disconnect runs on a thread-pool task that is not awaited, so OnDisappearing
                // returns without waiting for it.
                Task.Run(async () =>
                {
                    await _sensor.DisconnectAsync();
                });    
            }
            base.OnDisappearing();

            // Labels are reset after leaving so a reused page instance starts from the initial
            // text.
            InitTextDisplay();
        }
    }
}
