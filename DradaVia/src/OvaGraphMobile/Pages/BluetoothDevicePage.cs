/*
 * Connects to a Bluetooth LE device chosen by id and shows its details in a grouped,
 * pull-to-refresh list: a device section (name, signal, state, advertisement records) and a
 * services section (one header row per service, then one row per characteristic). The constructor
 * builds the two sections inside a ListRoot bound to the ListView. The first OnAppearing calls
 * RefreshPulled just as a pull would. RefreshPulled connects with a five-second timeout and
 * rebuilds both sections. OnDisappearing disconnects and disposes the device and clears m_device,
 * so the next refresh reconnects.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DradaVia.OvaGraphApi;
using DradaVia.OvaGraphApi.Models;
using Plugin.BLE;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Xamarin.Forms;

namespace DradaVia.OvaGraphMobile.Pages
{
    public class BluetoothDevicePage : ExtendedContentPage
    {
        #region Inner Classes

        enum CycleDataType { Unknown = 0 };
        enum CellAppearanceType { Header, Data }

        /// <summary>
        /// Signature of an item's CellTapped handler; the page's ItemTapped handler calls it with
        /// the tapped item itself.
        /// </summary>
        delegate void ItemReadingEventDelegate (ListDataItem item);
        delegate string ItemReadingGetValueDelegate (ListDataItem item, ReadingModel reading);

        /// <summary>
        /// Builds one DataTemplate per CellAppearanceType in its constructor and returns that same
        /// instance on every selection, so no template is created per cell; the Header and Data
        /// templates share the same bindings and differ only in the Silver background on headers.
        /// </summary>
        class CellDataTemplateSelector : DataTemplateSelector
        {
            private Dictionary<CellAppearanceType, DataTemplate> CellTemplates = new Dictionary<CellAppearanceType, DataTemplate>();

            public CellDataTemplateSelector()
            {
                // Retain instances!
                var dataTypeValues = (CellAppearanceType[]) Enum.GetValues(typeof(CellAppearanceType));
                // Enum.GetValues yields every defined CellAppearanceType, so OnSelectTemplate
                // finds a template for any item built with a defined appearance type.
                foreach (var dataType in dataTypeValues)
                    CellTemplates[dataType] = InitTemplateFromDataType(dataType);
            }

            protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
            {
                DataTemplate template = null;

                // Items that are not ListDataItem get a null template.
                var listItem = item as ListDataItem;
                if (listItem != null) {
                    template = CellTemplates[listItem.AppearanceType];
                }

                return template;
            }

            private DataTemplate InitTemplateFromDataType(CellAppearanceType dataType)
            {
                DataTemplate template = null;

                switch (dataType)
                {
                    case CellAppearanceType.Header:
                        template = new DataTemplate(typeof(NameValueDescriptionCell));

                        template.Bindings.Add(NameValueCell.NameProperty, new Binding("Name"));
                        template.Bindings.Add(NameValueCell.NameColorProperty, new Binding("NameColor"));
                        template.Bindings.Add(NameValueCell.ValueProperty, new Binding("Value"));
                        template.Bindings.Add(NameValueCell.ValueColorProperty, new Binding("ValueColor"));
                        template.Bindings.Add(NameValueDescriptionCell.DescProperty, new Binding("Help"));
                        template.Bindings.Add(NameValueDescriptionCell.DescColorProperty, new Binding("HelpColor"));

                        template.Values.Add(ExtendedViewCell.BackgroundColorProperty, Color.Silver);
                        break;
                    case CellAppearanceType.Data:
                        template = new DataTemplate(typeof(NameValueDescriptionCell));

                        template.Bindings.Add(NameValueCell.NameProperty, new Binding("Name"));
                        template.Bindings.Add(NameValueCell.NameColorProperty, new Binding("NameColor"));
                        template.Bindings.Add(NameValueCell.ValueProperty, new Binding("Value"));
                        template.Bindings.Add(NameValueCell.ValueColorProperty, new Binding("ValueColor"));
                        template.Bindings.Add(NameValueDescriptionCell.DescProperty, new Binding("Help"));
                        template.Bindings.Add(NameValueDescriptionCell.DescColorProperty, new Binding("HelpColor"));
                        break;
                    default:
                        Utils.AppDebug.Warn("Unknown CellAppearanceType");
                        break;
                }

                return template;
            }
        }

        /// <summary>
        /// Row view model for the list. Only Help raises PropertyChanged, so the shown code changes
        /// Value by swapping in a clone through ListRoot.ReplaceValue, while Help can be updated in
        /// place on a live row.
        /// </summary>
        class ListDataItem : INotifyPropertyChanged
        {
            #region Public Properties

            public CellAppearanceType AppearanceType { get; private set; }

            public ReadingModel UserObject { get; set; }

            /// <summary>
            /// Key used by ListRoot's FindItemByDataType. Items built without a uid all share -1,
            /// so a lookup for -1 returns the first of them.
            /// </summary>
            public int UID { get; set; }
            public ImageSource IconSource { get; set; }
            public string Name { get; set; }
            public string Value { get; set; }
            string _help;
            public string Help { 
                get { return _help; }
                set {
                    // The equality check skips the event when the text is unchanged; the
                    // characteristic ValueUpdated handler relies on this setter to refresh its row
                    // without rebuilding the list.
                    if (_help != value) {
                        _help = value;
                        if (PropertyChanged != null) {
                            PropertyChanged(this, new PropertyChangedEventArgs("Help"));
                        }
                    }
                }
            }
            public ImageSource AccessorySource {get; set;}
            public ImageSource ClearSource { get; set; }
            public Color NameColor { get; set; }
            public Color ValueColor { get; set; }
            public Color HelpColor { get; set; }
            public Color ItemColor { get; set; }
            public ItemReadingGetValueDelegate CellValueFromReading { get; set; }
            public ItemReadingEventDelegate CellTapped { get; set;}
            public Command<ListDataItem> DeleteCommand { get; set; }

            #endregion

            #region Public Interface

            /// <summary>
            /// Colors are read from the palette once, here, so a palette change later does not
            /// recolor items that already exist.
            /// </summary>
            public ListDataItem(CellAppearanceType cellType, string name, int uid = -1, int editCount = 0)
            {
                AppearanceType = cellType;
                UID = uid;
                Name = name;
                NameColor = ColorPalette.GetCurrentColor(ColorType.CellValueText);
                ValueColor = ColorPalette.GetCurrentColor(ColorType.CellValueText);
                HelpColor = ColorPalette.GetCurrentColor(ColorType.CellValueDetail);
                ItemColor = ColorPalette.GetCurrentColor(ColorType.CellValueBackground);
            }

            /// <summary>
            /// Builds a new item that carries over the listed properties and takes the new Value.
            /// The accessory icon becomes the ClearSource image only when there is a ClearSource
            /// and the new value is non-empty. For example, "5" shows the clear icon, while "" or
            /// null clears the accessory.
            /// </summary>
            public ListDataItem CloneWithNewValue(string newValue)
            {
                ListDataItem newItem = new ListDataItem(AppearanceType, Name, UID) {
                    IconSource = IconSource,
                    Help = Help,
                    AccessorySource = AccessorySource,
                    NameColor = NameColor,
                    ValueColor = ValueColor,
                    HelpColor = HelpColor,
                    ItemColor = ItemColor,
                    ClearSource = ClearSource,
                    CellValueFromReading = CellValueFromReading,
                    CellTapped = CellTapped,
                    UserObject = UserObject
                };
                newItem.Value = newValue;
                if (newItem.ClearSource != null && !string.IsNullOrEmpty(newValue)) {
                    newItem.AccessorySource = newItem.ClearSource;
                } else {
                    newItem.AccessorySource = null;
                }

                return newItem;
            }

            #endregion

            public event PropertyChangedEventHandler PropertyChanged;
        }

        /// <summary>
        /// One group of rows; Name feeds the group header through the "Name" binding in
        /// GroupHeaderTemplate.
        /// </summary>
        class ListSection : ObservableCollection<ListDataItem>
        {
            #region Public Properties

            public string Name { get; private set; }

            #endregion

            #region Public Interface

            public ListSection(string name)
            {
                this.Name = name;
            }

            #endregion

            #region ObservableCollection<ListDataItem> overrides

            protected override void SetItem(int index, ListDataItem item)
            {
                base.SetItem(index, item);
            }

            #endregion
        }

        class ListRoot : ObservableCollection<ListSection>
        {
            #region Public Interface

            /// <summary>
            /// Returns String.Empty, not null, when no item has that UID; a found item's own Value
            /// can still be null.
            /// </summary>
            public string FindValueByDataType(int dataId)
            {
                var item = FindItemByDataType(dataId);
                if (item != null) {
                    return item.Value;
                } else {
                    return String.Empty;
                }
            }

            /// <summary>
            /// Linear search through sections in order, then items in order; the first UID match
            /// wins.
            /// </summary>
            public ListDataItem FindItemByDataType(int dataId)
            {
                foreach (var section in this)
                    foreach (var item in section)
                        if (item.UID == dataId) {
                            return item;
                        }

                return null;
            }

            public void ReplaceItem(int dataId, ListDataItem newItem)
            {
                var item = FindItemByDataType(dataId);
                if (item != null) {
                    ReplaceItem(item, newItem);
                }
            }

            /// <summary>
            /// Contains and IndexOf use reference equality here because ListDataItem does not
            /// override Equals, so oldItem must be the exact instance in the list. The indexed
            /// assignment raises a Replace change that makes the ListView redraw that row. An item
            /// found in no section leaves the list unchanged.
            /// </summary>
            public void ReplaceItem(ListDataItem oldItem, ListDataItem newItem)
            {
                foreach (var section in this) {
                    if (section.Contains(oldItem)) {
                        int index = section.IndexOf(oldItem);
                        section[index] = newItem;
                    }
                }
            }

            public void ReplaceValue(int dataId, string newValue)
            {
                var item = FindItemByDataType(dataId);
                if (item != null) {
                    ReplaceValue(item, newValue);
                }
            }

            /// <summary>
            /// Value changes go through a clone because Value raises no PropertyChanged; replacing
            /// the item is what makes the cell show the new text.
            /// </summary>
            public void ReplaceValue(ListDataItem item, string newValue)
            {
                ReplaceItem(item, item.CloneWithNewValue(newValue));
            }

            #endregion
        }

        #endregion

        #region Public Properties

        public bool ChangedDay { get; set;  }
        #endregion

        #region Private Interface

        /// <summary>
        /// Opens a modal numeric picker limited to 1..99, seeded with the item's current value. An
        /// unparsable value such as "abc" or null starts at 1. Ok writes the picked number back by
        /// replacing the item; any button closes the modal.
        /// </summary>
        private async void MedsStartCellTapped(ListDataItem item)
        {
            int minVal = 1;
            int maxVal = 99;
            int currVal;
            if (!int.TryParse(item.Value, out currVal)) {
                currVal = minVal;
            }

            var modalEditor = new NumericPickerPage( minVal, maxVal, currVal, true ) {
                Title = item.Name,
                Help = item.Help
            };
            modalEditor.ButtonTapped +=
                async (object sender, ExtendedPageButtonTappedEventArgs e) => {
                    if (e.ButtonType == ExtendedPageButtonType.Ok) {
                        m_itemRoot.ReplaceValue(item, e.Value.ToString());
                    }

                    await modalEditor.SafeModalPop();
                };

            await Navigation.PushModalAsync(modalEditor);
        }

        /// <summary>
        /// m_device is null while not connected. RefreshPulled sets it on a successful connect and
        /// reuses it on later refreshes, and OnDisappearing disposes and clears it.
        /// </summary>
        private ListView m_dataList;
        private ListRoot m_itemRoot;
        /// <summary>
        /// Limits the automatic refresh to the first appearance of the page.
        /// </summary>
        private bool m_first = true;
        private Guid m_deviceId;
        private ListSection m_servicesSection;
        private ListSection m_deviceSection;
        private IDevice m_device;

        #endregion

        #region Overrides

        public BluetoothDevicePage(Guid deviceId)
        {
            m_deviceId = deviceId;
            m_itemRoot = new ListRoot();
            // Sections are shown in insertion order: the device section, titled with the id, comes
            // first and the services section second.
            m_itemRoot.Add(m_deviceSection = new ListSection(string.Format("ID {0}",deviceId)));
            m_itemRoot.Add(m_servicesSection = new ListSection("Services"));

            // Data
            m_dataList = new ListView {
                ItemsSource = m_itemRoot,
                HasUnevenRows = true,
                IsGroupingEnabled = true,
                GroupHeaderTemplate = new DataTemplate(typeof(GroupHeaderCell)) {
                    Bindings = {
                        { GroupHeaderCell.TextProperty, new Binding("Name") }
                    }
                },
                ItemTemplate = new DataTemplate(typeof(NameValueDescriptionCell)),
                IsPullToRefreshEnabled = true,
                RefreshCommand = new Command(RefreshPulled)
            };
            // Replaces the plain ItemTemplate set in the initializer, so every row goes through
            // the selector.
            m_dataList.ItemTemplate = new CellDataTemplateSelector();

            // Runs the tapped item's own handler if it has one, then clears the selection so the
            // row does not stay highlighted and can be tapped again.
            m_dataList.ItemTapped += (sender, e) => {
                var tappedCell = e.Item as ListDataItem;
                if (tappedCell.CellTapped != null) {
                    tappedCell.CellTapped(tappedCell);
                }
                // Deselect Cell
                m_dataList.SelectedItem = null;
            };

            Content = m_dataList;
        }
                
        protected override void  OnAppearing()
        {
            base.OnAppearing();

            // Later appearances do not refresh; the user pulls to refresh instead.
            if (m_first) {
                m_first = false;
                // Trigger refresh as a user would
                RefreshPulled();
            }
        }

        /// <summary>
        /// Disconnects first and then disposes the device; clearing the field makes the next
        /// RefreshPulled connect again.
        /// </summary>
        protected override async void OnDisappearing()
        {
            base.OnDisappearing();

            if (m_device != null) {
                await CrossBluetoothLE.Current.Adapter.DisconnectDeviceAsync(m_device);
                m_device.Dispose();

                m_device = null;
            }
        }

        #endregion

        /// <summary>
        /// Hex-formats bytes with dashes between them: {0x0A, 0xFF} becomes "0A-FF". Null input
        /// gives null and an empty array gives "", so callers can tell the two apart.
        /// </summary>
        string ByteArrayToFormattedString(byte[] bytes)
        {
            if (bytes == null) {
                return null;
            }
            if (bytes.Length == 0) {
                return string.Empty;
            }

            StringBuilder sb = new StringBuilder();
            foreach (var b in bytes) {
                sb.AppendFormat("{0:X2}-", b);
            }
            return sb.ToString().TrimEnd(new char[] { '-' });
        }

        /// <summary>
        /// Runs from the pull-to-refresh command and from the first OnAppearing. It connects if
        /// needed and then rebuilds both sections inside one list batch. Connection and enumeration
        /// errors end in an alert, and the finally block always ends the refresh spinner and
        /// disposes the token source.
        /// </summary>
        private async void RefreshPulled()
        {
            Utils.AppDebug.Info("Refreshing Device Info List");

            var adapter = CrossBluetoothLE.Current.Adapter;
            var timeoutCancelSource = new CancellationTokenSource();
            try {
                if (m_device == null) {
                    // One-shot timer, because it returns false. After 5000 ms it cancels the token
                    // only if the connect has not produced a device yet, which makes the pending
                    // connect fail into one of the catch blocks below. ObjectDisposedException is
                    // ignored because the finally block may already have disposed the source when
                    // the refresh ends before the timer fires.
                    Device.StartTimer(TimeSpan.FromMilliseconds(5000), () => {
                        if (m_device == null) {
                            try {
                                timeoutCancelSource.Cancel();
                            } catch (ObjectDisposedException) {
                            }
                        }
                        return false;
                    });
                    m_device = await adapter.ConnectToKnownDeviceAsync(m_deviceId, ConnectParameters.None, timeoutCancelSource.Token);
                }

                // BatchCommit is in finally, so a path that leaves through an exception still
                // ends the batch.
                m_dataList.BatchBegin();
                // The device rows are rebuilt from scratch on each refresh: Name, Signal (the RSSI
                // value), State, then one row per advertisement record, labeled by record type and
                // showing its bytes in hex.
                m_deviceSection.Clear();
                m_deviceSection.Add(new ListDataItem(CellAppearanceType.Data,"Name") {
                    Value = m_device.Name
                });
                m_deviceSection.Add(new ListDataItem(CellAppearanceType.Data,"Signal") {
                    Value = string.Format("{0}",m_device.Rssi)
                });
                m_deviceSection.Add(new ListDataItem(CellAppearanceType.Data,"State") {
                    Value = string.Format("{0}",m_device.State)
                });
                foreach (var adv in m_device.AdvertisementRecords) {
                    m_deviceSection.Add(new ListDataItem(CellAppearanceType.Data,adv.Type.ToString()) {
                        Value = ByteArrayToFormattedString(adv.Data)
                    });
                }

                // Services are fetched again on every refresh, and the services section is cleared
                // only after that await returns.
                var servicesList = await m_device.GetServicesAsync();
                m_servicesSection.Clear();
                foreach (var service in servicesList) {
                    Utils.AppDebug.Info("Service: {0}",service.Id);
                    var characteristicsList = await service.GetCharacteristicsAsync();
                    // Counts by enumerating because only a foreach over the result is relied on;
                    // the same result is enumerated again below to build the rows.
                    int charCount = 0;
                    foreach (var c in characteristicsList) {
                        charCount++;
                    }
                    // The Help text puts id, IsPrimary and the characteristic count on separate
                    // lines; format slot {0} is Environment.NewLine.
                    m_servicesSection.Add(new ListDataItem(CellAppearanceType.Header,service.Name) {
                        Help = string.Format("{1}{0}IsPrimary: {2}{0}Characteristics: {3}",Environment.NewLine,service.Id,service.IsPrimary,charCount)
                    });

                    foreach (var characteristic in characteristicsList) {
                        // A failed read is logged and swallowed, so one unreadable characteristic
                        // does not stop the rest; the row then shows whatever Value the
                        // characteristic already holds.
                        try {
                            if (characteristic.CanRead) {
                                await characteristic.ReadAsync();
                            }
                        } catch {
                            Utils.AppDebug.Info("Error Reading {0}",characteristic.Name);
                        }
                        Utils.AppDebug.Info("Characteristic: {0}:{1}",characteristic.Id,characteristic.Value);
                        // The name column is left blank and the characteristic name goes in the
                        // Value column; Help lists id, string value, hex bytes and the CanRead,
                        // CanWrite and CanUpdate flags on separate lines.
                        var listItem = new ListDataItem(CellAppearanceType.Data,"") {
                            Value = characteristic.Name,
                            Help = string.Format("{1}{0}Value: {2}{0}Value: {3}{0}CanRead: {4}{0}CanWrite: {5}{0}CanUpdate:D {6}",Environment.NewLine,characteristic.Id,characteristic.StringValue,ByteArrayToFormattedString(characteristic.Value),characteristic.CanRead,characteristic.CanWrite,characteristic.CanUpdate)
                        };
                        m_servicesSection.Add(listItem);
                        // For notifying characteristics, the handler captures this row's item and
                        // overwrites its Help with the hex of each new value. Help's
                        // PropertyChanged then updates the visible cell without replacing the
                        // item.
                        if (characteristic.CanUpdate) {
                            characteristic.ValueUpdated += (sender, e) => {
                                Utils.AppDebug.Info("Characteristic Update: {0}:{1}",e.Characteristic.Id,e.Characteristic.Value);
                                listItem.Help = ByteArrayToFormattedString(e.Characteristic.Value);
                            };
                            await characteristic.StartUpdatesAsync();
                        }
                    }
                }
            } catch (System.Threading.Tasks.TaskCanceledException) {
                await DisplayAlert("Not Found","Could not connect.","Ok");
            } catch (Exception ex) {
                await DisplayAlert("Exception",ex.Message,"Ok");
            } finally {
                m_dataList.BatchCommit();
                m_dataList.EndRefresh();
                timeoutCancelSource.Dispose();
            }
        }
    }
}
