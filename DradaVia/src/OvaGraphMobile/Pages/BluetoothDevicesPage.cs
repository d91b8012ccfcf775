/*
 * Shows two grouped lists of OvaCue Bluetooth sensors, those linked to the user's account and
 * those found by a scan, and lets a tap link or unlink a sensor on the account. Pull-to-refresh
 * and the page's first appearance reload the account list from the server and start a new scan.
 * Sensors reported by the scan are added as they arrive. Linking and unlinking read the user
 * model, rewrite its Bluetooth device list by name, send it back, then update both sections and
 * the locally stored sensor names. Each row's Action text is its state: the tap handler compares
 * it to the link and unlink labels to decide what to do.
 */
using DradaVia.OvaCue;
using DradaVia.OvaGraphApi;
using DradaVia.OvaGraphApi.Models;
using DradaVia.OvaGraphMobile.Controls.Cells;
using DradaVia.Utils;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Xamarin.Forms;

namespace DradaVia.OvaGraphMobile.Pages
{
    public class BluetoothDevicesPage : ExtendedContentPage
    {
        /// <summary>
        /// Row model for one list cell. Name, Action and ActionColor raise change notifications, so
        /// a row already on screen is redrawn when the tap handler changes its Action to a progress
        /// label or back.
        /// </summary>
        public class BluetoothDeviceViewModel : CellViewModelBase
        {
            /// <summary>
            /// Only marks a row as a section's placeholder. A placeholder's Action stays null, so a
            /// tap on it matches neither the link nor the unlink label and does nothing.
            /// </summary>
            public bool IsPlaceholder { get; set; } = false;

            string _name;
            public string Name { get => _name; set { _name = value; NotifyPropertyChanged(nameof(Name)); } }

            Color _actionColor;
            string _action;
            public string Action { get => _action; set { _action = value; NotifyPropertyChanged(nameof(Action)); } }

            public Color ActionColor { get => _actionColor; set { _actionColor = value; NotifyPropertyChanged(nameof(ActionColor)); } }
        };

        /// <summary>
        /// One list group that shows its placeholder row whenever it has no real rows. Rows should
        /// be added and removed through the section methods below, because they keep the
        /// placeholder in step.
        /// </summary>
        public class BluetoothDeviceSection : ObservableCollection<BluetoothDeviceViewModel>
        {
            public string Name { get; private set; }
            public BluetoothDeviceViewModel Placeholder { get; private set; }

            public BluetoothDeviceSection(string name, BluetoothDeviceViewModel placeholder)
            {
                this.Name = name;
                this.Placeholder = placeholder;
                // A new section starts with only its placeholder, so the empty-state message
                // appears before any data arrives.
                this.Add(Placeholder);
            }

            public void ClearSection()
            {
                // ClearItems also removes the placeholder, so it is put back straight after.
                ClearItems();
                if (Placeholder != null) Add(Placeholder);
            }

            public void AddItemToSection(BluetoothDeviceViewModel item)
            {
                // The placeholder is dropped before the first real row, so a section never shows
                // the empty message next to a device.
                if(Placeholder != null && Contains(Placeholder)) Remove(Placeholder);
                Add(item);
            }

            public void RemoveItemFromSection(BluetoothDeviceViewModel item)
            {
                if(Contains(item)) Remove(item);
                if (Contains(Placeholder)) Remove(Placeholder);

                // For example, a section holding one device and no placeholder drops to a count of
                // 0 here and gets its placeholder back.
                if (Count == 0 && Placeholder != null) Add(Placeholder);
            }

            public bool ContainsNamedItem(string name)
            {
                return FindNamedItem(name) != null;
            }

            /// <summary>
            /// Returns the first row whose Name matches exactly, or null. The placeholder is
            /// searched too, so its message text would match as a name.
            /// </summary>
            public BluetoothDeviceViewModel FindNamedItem(string name)
            {
                foreach (BluetoothDeviceViewModel b in this)
                {
                    if (b.Name == name)
                        return b;
                }

                return null;
            }
        };

        private class BluetoothDeviceRoot : ObservableCollection<BluetoothDeviceSection>
        {
            /// <summary>
            /// Returns the first section whose Contains reports the item, or null. The tap handler
            /// uses the result to tell the account section from the scan section.
            /// </summary>
            public BluetoothDeviceSection FindSectionForItem(BluetoothDeviceViewModel item)
            {
                foreach (BluetoothDeviceSection section in this)
                {
                    if (section.Contains(item)) return section;
                }
                return null;
            }
        }

        delegate void ItemTappedDelegate(BluetoothDeviceViewModel item);

        readonly BluetoothDeviceSection ScanDevicesSection;
        readonly BluetoothDeviceSection AccountDevicesSection;

        ListView DevicesListView;
        BluetoothDeviceRoot DeviceDataSource;

        /// <summary>
        /// Action labels and their cell colors. The tap handler compares a row's Action against
        /// these labels, so any row meant to be tappable must carry one of them exactly.
        /// </summary>
        readonly Color UnlinkColor = Color.Red;
        readonly string UnlinkAction = "Unlink";
        readonly Color LinkColor = Color.DarkGreen;
        readonly string LinkAction = "Link";
        readonly Color LinkedColor = Color.Gray;
        readonly string LinkedAction = "Already Linked";

        public BluetoothDevicesPage() : base()
        {
            Title = "Bluetooth OvaCue Sensors";

            /* Prepare view */
            ScanDevicesSection = new BluetoothDeviceSection("Sensors Nearby",
                new BluetoothDeviceViewModel
                {
                    IsPlaceholder = true,
                    Name = "No bluetooth OvaCue devices Found."
                });

            AccountDevicesSection = new BluetoothDeviceSection("Sensors Linked With Account",
                new BluetoothDeviceViewModel
                {
                    IsPlaceholder = true,
                    Name = "No bluetooth OvaCue devices linked to your account yet."
                });

            // Account section first, so linked sensors appear above the scan results.
            DeviceDataSource = new BluetoothDeviceRoot
            {
                AccountDevicesSection,
                ScanDevicesSection,
            };

            // RetainElement keeps the cell created for each row object, and grouping uses each
            // section as a group with its Name shown in the header cell.
            DevicesListView = new ListView(ListViewCachingStrategy.RetainElement)
            {
                ItemsSource = DeviceDataSource,
                HasUnevenRows = true,
                IsGroupingEnabled = true,
                GroupHeaderTemplate = new DataTemplate(typeof(GroupHeaderCell)),
                Footer = new Frame(),
                FooterTemplate = new DataTemplate(typeof(GroupFooterCell)),
                ItemTemplate = new DataTemplate(typeof(NameValueCell))
                {
                    Bindings =
                    {
                        { NameValueCell.NameProperty, new Binding(nameof(BluetoothDeviceViewModel.Name)) },
                        { NameValueCell.ValueProperty, new Binding(nameof(BluetoothDeviceViewModel.Action)) },
                        { NameValueCell.ValueBackgroundColorProperty, new Binding(nameof(BluetoothDeviceViewModel.ActionColor)) },
                    },
                    Values =
                    {
                        { NameValueCell.ValueColorProperty, Color.White }
                    }
                },
                IsPullToRefreshEnabled = true,
                RefreshCommand = new Command(RefreshPulled),
            };

            DevicesListView.ItemTapped += DevicesListView_ItemTapped;

            Content = DevicesListView;

            /* Set up events */
            OvaCueBluetoothUtilities.SensorFound += (object sender, OvaCueBluetoothSensor e) =>
            {
                if (!AccountDevicesSection.ContainsNamedItem(e.Name))
                {
                    ScanDevicesSection.AddItemToSection(new BluetoothDeviceViewModel
                    {
                        Name = e.Name,
                        Action = LinkAction,
                        ActionColor = LinkColor
                    });
                }
                else
                {
                    ScanDevicesSection.AddItemToSection(new BluetoothDeviceViewModel
                    {
                        Name = e.Name,
                        Action = LinkedAction,
                        ActionColor = LinkedColor
                    });
                }
            };
        }

        async void DevicesListView_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            // The as-cast gives null for anything other than a row model, and that case is
            // ignored.
            BluetoothDeviceViewModel tappedItem = (e.Item as BluetoothDeviceViewModel);
            if (tappedItem != null)
            {
                BluetoothDeviceSection itemSection = DeviceDataSource.FindSectionForItem(tappedItem);
                if (itemSection == AccountDevicesSection)
                {
                    /* Handle interaction with what's already linked to the account */
                    if (tappedItem.Action == UnlinkAction)
                    {
                        // The progress label no longer equals UnlinkAction, so further taps on
                        // this row are ignored until the request finishes or the label is
                        // restored.
                        tappedItem.Action = "Unlinking...";

                        UserModel user = await OvaGraphRestInterface.QueryUserAsync(AppSettings.OvaGraph.LoginCookie);
                        if (user != null)
                        {
                            List<BluetoothDeviceInfo> oldDeviceInfo = new List<BluetoothDeviceInfo>();
                            List<BluetoothDeviceInfo> newDeviceInfo = user.CustomDataTypes.ReadBluetoothDeviceInfo();

                            /* This isn't quite safe, but if there are more than one associated
                             * BluetoothDeviceInfo's with the same device name, it would have to
                             * be an account conflict.
                             * 
                             * This is somewhat safer because devices names are unique identifiers
                             * for role or the app ( which must match the id in the OvaCue Bluetooth data )
                             * vs OvaGraph.
                             */
                            foreach(BluetoothDeviceInfo info in newDeviceInfo)
                            {
                                if(info.Name == tappedItem.Name)
                                {
                                    oldDeviceInfo.Add(info);
                                }
                            }

                            foreach(BluetoothDeviceInfo info in oldDeviceInfo)
                            {
                                newDeviceInfo.Remove(info);
                            }

                            user.CustomDataTypes.WriteBluetoothDeviceInfo(newDeviceInfo);

                            // The update result replaces user. A null result means the server
                            // change failed: the label is restored, so the row is tappable again,
                            // and the sections are left as they were.
                            user = await OvaGraphRestInterface.UpdateUserModelAsync(user, AppSettings.OvaGraph.LoginCookie);
                            if (user == null)
                            {
                                tappedItem.Action = UnlinkAction;
                                await DisplayAlert("Account Error", "Failed to unlink sensor.", "Ok");
                                return;
                            }
                            // The account row is removed only after the server accepts the change.
                            AccountDevicesSection.RemoveItemFromSection(tappedItem);

                            // A nearby row for the same sensor was marked Already Linked and now
                            // becomes linkable again.
                            BluetoothDeviceViewModel scanItem = ScanDevicesSection.FindNamedItem(tappedItem.Name);
                            if (scanItem != null)
                            {
                                scanItem.ActionColor = LinkColor;
                                scanItem.Action = LinkAction;
                            }

                            AppSettings.OvaGraph.RemoveBluetoothName(tappedItem.Name);

                            AppDebug.Info("Updated User: {0}", user);
                        }
                        else
                        {
                            tappedItem.Action = UnlinkAction;
                            await DisplayAlert("Account Error", "Failed to unlink sensor.", "Ok");
                        }
                    }
                }
                else if (itemSection == ScanDevicesSection)
                {
                    /* Handle interaction with what was found via scanning */
                    if (tappedItem.Action == LinkAction)
                    {
                        // As with unlinking, the progress label blocks further taps on this row
                        // while the request runs.
                        tappedItem.Action = "Linking...";

                        UserModel user = await OvaGraphRestInterface.QueryUserAsync(AppSettings.OvaGraph.LoginCookie);
                        if (user != null)
                        {
                            List<BluetoothDeviceInfo> oldDeviceInfo = new List<BluetoothDeviceInfo>();
                            // A null list from the account is treated as empty, so the first link
                            // on an account still works.
                            List<BluetoothDeviceInfo> newDeviceInfo = user.CustomDataTypes.ReadBluetoothDeviceInfo() ?? new List<BluetoothDeviceInfo>();
                            foreach(BluetoothDeviceInfo info in newDeviceInfo)
                            {
                                if(info.Name == tappedItem.Name)
                                {
                                    oldDeviceInfo.Add(info);
                                }
                            }

                            foreach(BluetoothDeviceInfo info in oldDeviceInfo)
                            {
                                newDeviceInfo.Remove(info);
                            }

                            // Any existing entries with this name are dropped above and a single
                            // new one is appended, so repeated links leave one entry per name.
                            // Only Name is set on it.
                            newDeviceInfo.Add(new BluetoothDeviceInfo
                            {
                                Name = tappedItem.Name
                            });

                            user.CustomDataTypes.WriteBluetoothDeviceInfo(newDeviceInfo);

                            user = await OvaGraphRestInterface.UpdateUserModelAsync(user, AppSettings.OvaGraph.LoginCookie);
                            if (user == null)
                            {
                                tappedItem.Action = LinkAction;
                                await DisplayAlert("Account Error", "Failed to link sensor.", "Ok");
                                return;
                            }

                            AppDebug.Info("Updated User: {0}", user);

                            // The tapped row is replaced, not just relabelled: the new Already
                            // Linked row is added at the end of the scan section, and the account
                            // section gets a matching Unlink row.
                            ScanDevicesSection.RemoveItemFromSection(tappedItem);
                            ScanDevicesSection.AddItemToSection(new BluetoothDeviceViewModel
                            {
                                Name = tappedItem.Name,
                                Action = LinkedAction,
                                ActionColor = LinkedColor,
                            });
                            AccountDevicesSection.AddItemToSection(new BluetoothDeviceViewModel
                            {
                                Name = tappedItem.Name,
                                Action = UnlinkAction,
                                ActionColor = UnlinkColor
                            });

                            AppSettings.OvaGraph.AddBluetoothName(tappedItem.Name);
                        }
                        else
                        {
                            tappedItem.Action = LinkAction;
                            await DisplayAlert("Account Error", "Failed to link sensor.", "Ok");
                        }
                    }
                }
                else
                {
                    throw new Exception("Unknown Section");
                }
            }
        }

        /// <summary>
        /// Shared by pull-to-refresh and the first OnAppearing. Both sections are cleared at once,
        /// then the account section is refilled from the server and a new scan is started; rows
        /// from the scan arrive later through the SensorFound handler.
        /// </summary>
        private async void RefreshPulled()
        {
            AppDebug.Info("Refreshing Cycle List");
            AccountDevicesSection.ClearSection();
            ScanDevicesSection.ClearSection();

            /* Restock with User's reported OvaCues */
            UserModel user = await OvaGraphRestInterface.QueryUserAsync(AppSettings.OvaGraph.LoginCookie);

            // A null user or null custom data leads to a null list, which the block below
            // replaces.
            List<BluetoothDeviceInfo> deviceInfo = user?.CustomDataTypes?.ReadBluetoothDeviceInfo();

            // When the account lists no sensors, two fixed default entries are added. Only Id and
            // Model are set on them, and an entry with no name is neither shown as linked nor
            // stored.
            if (deviceInfo == null || deviceInfo.Count == 0)
            {
                if (deviceInfo == null) deviceInfo = new List<BluetoothDeviceInfo>();
                deviceInfo.Add(new BluetoothDeviceInfo
                {
                    Id = "08000000",
                    Model = "Oral Sensor V1"
                });

                deviceInfo.Add(new BluetoothDeviceInfo
                {
                    Id = "08000001",
                    Model = "Vaginal Sensor V1"
                });
            }

            if(deviceInfo != null)
            {
                foreach (BluetoothDeviceInfo info in deviceInfo)
                {
                    // Entries without a name, such as the default ones, are skipped: they get no
                    // row and are not added to the stored names.
                    if (string.IsNullOrEmpty(info.Name))
                        continue;
                    BluetoothDeviceViewModel viewModel = new BluetoothDeviceViewModel
                    {
                        Name = info.Name,
                        Action = "Unlink",
                        ActionColor = UnlinkColor
                    };

                    AccountDevicesSection.AddItemToSection(viewModel);
                    AppSettings.OvaGraph.AddBluetoothName(viewModel.Name);
                }
            }

            // The scan is stopped before starting, so a refresh during a running scan begins a
            // fresh one. The value 60 is passed to StartScan as given.
            OvaCueBluetoothUtilities.Init();
            OvaCueBluetoothUtilities.StopScan();
            await OvaCueBluetoothUtilities.StartScan(60);

            // Runs only after the awaited StartScan task completes, so the refresh indicator stays
            // visible until then.
            DevicesListView.EndRefresh();
        }

        bool FirstAppearing = true;

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Later appearances keep the existing lists; only the first one loads automatically,
            // and after that the user must pull to refresh.
            if(FirstAppearing)
            {
                RefreshPulled();
                FirstAppearing = false;
            }
        }

        protected override void OnDisappearing()
        {
            // Stops scanning while the page is off screen; the next scan starts only on a refresh.
            OvaCueBluetoothUtilities.StopScan();
            base.OnDisappearing();
        }
    }
}
