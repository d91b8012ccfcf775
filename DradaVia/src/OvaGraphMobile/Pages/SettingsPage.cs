/*
 * Builds the settings screen as a TableView of sections. Read-only rows show login, adapter and
 * app info. Action rows handle login or logout, open account and chart web pages and the custom
 * chart field editor, toggle the reading alert, and set audio sensitivity and the target server.
 * Cell commands read and write AppSettings directly, so a choice takes effect as soon as it is
 * made. Web pages are pushed through NavigateTo, which sets flags that OnDisappearing reads. After
 * the first such push, any later disappearance not started by NavigateTo clears the stored login
 * cookie.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using Plugin.Settings;
using Xamarin.Essentials;
using Xamarin.Forms;

using DradaVia.Utils;
using DradaVia.OvaGraphApi;
using DradaVia.OvaGraphMobile.Controls;
using FFImageLoading.Forms;

namespace DradaVia.OvaGraphMobile.Pages
{
	public class SettingsPage : ExtendedContentPage
	{
		Xamarin.Forms.TableView m_settingTableView;

		/// <summary>
		/// Kept in a field so its command can read its own Name to decide between logging in and
		/// logging out.
		/// </summary>
		NameValueCell m_loginCell = null;

		/// <summary>
		/// The account and chart cells share this field, so only one of those two web pages can be
		/// open at a time; it is non-null while that page is on the stack.
		/// </summary>
		ExtendedContentPage m_webPage = null;
		ExtendedContentPage m_customFieldListPage = null;

		/// <summary>
		/// m_ourNavigation is true from a NavigateTo push until this page appears again;
		/// m_needsUpdate turns true on the first NavigateTo and nothing here resets it.
		/// </summary>
		bool m_ourNavigation = false;
		bool m_needsUpdate = false;

		public SettingsPage()
		{
			this.Title = "Settings";
			this.IconImageSource = "icon_menu.png";

			TableRoot tableRoot = new TableRoot();
			TableSection section = null;


			section = new TableSection("Login Info");
			tableRoot.Add(section);
			// Read-only row: no Command, and the user name is read once when the page is built.
			section.Add(new NameValueCell()
			{
				BackgroundColor = ColorPalette.CellInactiveBackground,
				NameColor = ColorPalette.CellInactiveText,
				ValueColor = ColorPalette.CellInactiveText,
				Name = "Username",
				Value = AppSettings.OvaGraph.UserName
			});

			section.Add(m_loginCell = new NameValueCell()
			{
				BackgroundColor = ColorPalette.GetCurrentColor(ColorType.CellActionBackground),
				NameColor = ColorPalette.GetCurrentColor(ColorType.CellActionText),
				Name = (!App.HasUsername()) ? "Log In" : "Log Out",
				Command = new Command(async (obj) =>
				{
					// The branch follows the cell's label, which this page sets only at
					// construction; after login or logout it pops to root instead of relabelling.
					if (m_loginCell.Name == "Log In")
					{
						LoginPage loginPage = new LoginPage();

						loginPage.OnDismisalRequested += async (sender, e) =>
						{
							// The modal is dismissed for any reason, but only an Accept result
							// also pops back to the root page.
							await App.OurRoot.DismissModalDetailPage(loginPage);
							if (e == DismisalReason.Accept)
							{
								await this.Navigation.PopToRootAsync();
							}
						};

						await App.OurRoot.ShowModalDetailPage(loginPage);
					}
					else
					{
						var conf = await this.DisplayAlert("Log Out?", "Logging out will clear all the application data on this device.  All data in your charting-portal.example account will remain.  Do you want to logout?", "Log Me Out", "Stay Logged In");

						// Only a confirmed choice logs out; choosing to stay leaves data and
						// navigation unchanged.
						if (conf)
						{
							App.Logout();

							await this.Navigation.PopToRootAsync();
						}
					}
				})
			});


			section = new TableSection("Settings");
			tableRoot.Add(section);

			section.Add(new NameValueCell()
			{
				BackgroundColor = ColorPalette.GetCurrentColor(ColorType.CellActionBackground),
				NameColor = ColorPalette.GetCurrentColor(ColorType.CellActionText),
				ValueColor = ColorPalette.GetCurrentColor(ColorType.CellActionText),
				Name = "Account Settings",
				Command = new Command(async (obj) =>
				{
					// A null login cookie counts as not logged in, so an alert is shown and no
					// page is created.
					if (AppSettings.OvaGraph.LoginCookie != null)
					{
						if (m_webPage == null)
						{
							// The web page gets the session cookie, and the URL is the account
							// template filled with the user id.
							m_webPage = new NavWebViewPage(AppSettings.OvaGraph.LoginCookie)
							{
								Title = "Account Settings",
								TargetUri = String.Format(Constants.OVAGRAPH_ACCOUNT_SETTINGS_TEMPLATE, AppSettings.OvaGraph.UserId)
							};

							// Clearing the field when the page is popped lets the next tap open a
							// fresh page; while it is set, taps do nothing.
							m_webPage.OnNavigationPopped += (sender, e) =>
							{
								m_webPage = null;
							};

							await NavigateTo(m_webPage);
						}
					}
					else
					{
						await this.DisplayAlert("Not Logged In", "You must be logged in to access your account settings page.", "OK");
					}
				})
			});

			section.Add(new NameValueCell()
			{
				BackgroundColor = ColorPalette.GetCurrentColor(ColorType.CellActionBackground),
				NameColor = ColorPalette.GetCurrentColor(ColorType.CellActionText),
				ValueColor = ColorPalette.GetCurrentColor(ColorType.CellActionText),
				Name = "Chart Settings",
				Command = new Command(async (obj) =>
				{
					if (AppSettings.OvaGraph.LoginCookie != null)
					{
						if (m_webPage == null)
						{
							m_webPage = new NavWebViewPage(AppSettings.OvaGraph.LoginCookie)
							{
								Title = "Chart Settings",
								TargetUri = String.Format(Constants.OVAGRAPH_CHART_SETTINGS_TEMPLATE, AppSettings.OvaGraph.UserId)
							};

							m_webPage.OnNavigationPopped += (sender, e) => { m_webPage = null; };

							await NavigateTo(m_webPage);
						}
					}
					else
					{
						await this.DisplayAlert("Not Logged In", "You must be logged in to access your chart settings page.", "OK");
					}
				})
			});

			section.Add(new NameValueCell()
			{
				BackgroundColor = ColorPalette.GetCurrentColor(ColorType.CellActionBackground),
				NameColor = ColorPalette.GetCurrentColor(ColorType.CellActionText),
				ValueColor = ColorPalette.GetCurrentColor(ColorType.CellActionText),
				Name = "Custom Chart Fields",
				Command = new Command(async (obj) =>
				{
					if (AppSettings.OvaGraph.LoginCookie != null)
					{
						if (m_customFieldListPage == null)
						{
							// Built from App.LastUserInfo as it is at tap time.
							m_customFieldListPage = new CustomChartFieldListPage(App.LastUserInfo);

							// Dismissal pops the sender page; a null sender is only logged as a
							// warning and nothing is popped.
							m_customFieldListPage.OnDismisalRequested += async (sender, e) =>
							{
								if (sender != null)
								{
									await ((ExtendedContentPage)sender).SafeNavPop();
								}
								else
								{
									AppDebug.Warn("m_customFieldListPage.OnDismisalRequested is NULL before dismiss.");
								}

							};

							m_customFieldListPage.OnNavigationPopped += (sender, e) => { m_customFieldListPage = null; };
							// Pushed directly rather than through NavigateTo, so the navigation
							// flags are not changed for this page.
							await this.Navigation.PushAsync(m_customFieldListPage);
						}
					}
					else
					{
						await this.DisplayAlert("Not Logged In", "You must be logged in to edit your custom chart fields", "OK");
					}
				})
			});


			// Declared before the initializer so the command lambda can capture it and update the
			// cell's Value.
			NameSwitchCell ovacueAlertCell = null;
			section.Add(ovacueAlertCell = new NameSwitchCell()
			{
				BackgroundColor = ColorPalette.GetCurrentColor(ColorType.CellActionBackground),
				NameColor = ColorPalette.GetCurrentColor(ColorType.CellActionText),
				Name = "OvaCue Reading Alert",
				Value = (AppSettings.UserSettings.OvaCueAlertType == OvaCueAlertType.None) ? null : String.Empty,
				Command = new Command((obj) =>
				{
					// Vibrate turns into None; any other type, None included, turns into Vibrate.
					if(AppSettings.UserSettings.OvaCueAlertType == OvaCueAlertType.Vibrate)
						AppSettings.UserSettings.OvaCueAlertType = OvaCueAlertType.None;
					else
						AppSettings.UserSettings.OvaCueAlertType = OvaCueAlertType.Vibrate;

					ovacueAlertCell.Value = (AppSettings.UserSettings.OvaCueAlertType == OvaCueAlertType.Vibrate) ? String.Empty : null;				
				})
			});


			// The adapters section is added only when at least one device is known, with one
			// read-only row per device id.
			if (AppSettings.OvaGraph.Devices != null && AppSettings.OvaGraph.Devices.Count > 0)
			{
				section = new TableSection("OvaCue Mobile Adapters")
				{
					TextColor = ColorPalette.GetCurrentColor(ColorType.CellActionBackground)
				};

				tableRoot.Add(section);
				foreach (var device in AppSettings.OvaGraph.Devices)
				{
					section.Add(new NameValueCell()
					{
						BackgroundColor = ColorPalette.CellInactiveBackground,
						NameColor = ColorPalette.CellInactiveText,
						ValueColor = ColorPalette.CellInactiveText,
						Name = "Adapter ID:",
						Value = device.Id
					});
				}
			}


			section = new TableSection("Application Info");
			tableRoot.Add(section);
			section.Add(new NameValueCell()
			{
				BackgroundColor = ColorPalette.CellInactiveBackground,
				NameColor = ColorPalette.CellInactiveText,
				ValueColor = ColorPalette.CellInactiveText,
				Name = "Version",
				Value = App.Version
			});
			section.Add(new NameValueCell()
			{
				BackgroundColor = ColorPalette.CellInactiveBackground,
				NameColor = ColorPalette.CellInactiveText,
				ValueColor = ColorPalette.CellInactiveText,
				Name = "Build",
				Value = App.Build
			});
			section.Add(new NameValueCell()
			{
				BackgroundColor = ColorPalette.CellInactiveBackground,
				NameColor = ColorPalette.CellInactiveText,
				ValueColor = ColorPalette.CellInactiveText,
				Name = "Platform",
				Value = Device.RuntimePlatform
			});
			section.Add(new NameValueCell()
			{
				BackgroundColor = ColorPalette.CellInactiveBackground,
				NameColor = ColorPalette.CellInactiveText,
				ValueColor = ColorPalette.CellInactiveText,
				Name = "Device",
				Value = App.Model
			});


			// Kept so the Target Server cell can be added to this section further down.
			TableSection advancedSection = null;
			section = advancedSection = new TableSection("Advanced Settings");
			tableRoot.Add(section);

			NameValueCell audioCell = null;
			section.Add(audioCell = new NameValueCell()
			{
				BackgroundColor = ColorPalette.GetCurrentColor(ColorType.CellActionBackground),
				NameColor = ColorPalette.GetCurrentColor(ColorType.CellActionText),
				Name = "Audio Sensitivity",
				Value = AppSettings.UserSettings.AudioSensitivity.ToString(),
				Command = new Command(async (object obj) =>
				{
					// The picker is bounded 0 to 100 and starts at the current value; any returned
					// value outside that range leaves the setting and cell unchanged.
					int value = await RootPage.QueryIntegerModal(this, 0, 100, AppSettings.UserSettings.AudioSensitivity, "Audio Sensitivity", null);

					if (value >= 0 && value <= 100)
					{
						AppSettings.UserSettings.AudioSensitivity = value;
						audioCell.Value = value.ToString();
					}
				})
			});


			// The target server control shows when the dev server is already in use, or when the
			// user roles include administrator or active_on_dev; the null-conditional keeps a
			// missing OvaGraph or role list from throwing.
			bool shouldShowDevControl = AppSettings.UserSettings.UseDevServer;
			if (!shouldShowDevControl)
			{
				if (AppSettings.OvaGraph?.UserRoles != null)
				{
					shouldShowDevControl = AppSettings.OvaGraph.UserRoles.Contains("administrator") ||
										AppSettings.OvaGraph.UserRoles.Contains("active_on_dev");
				}
			}

			if (shouldShowDevControl)
			{
				string prodString = "Production";

				
				NameValueCell devCell = null;
				// Options are Production followed by each server key in enumeration order,
				// skipping any key already in the list, so a key named Production is not
				// duplicated.
				var options = new System.Collections.Generic.List<string>() { prodString };
				var servers = Constants.ServerUrls;
				string initialSetting = String.Empty;

				foreach(var kvp in servers)
				{
					if (!options.Contains(kvp.Key))
					{
						options.Add(kvp.Key);
					}
				}

				// With the dev server active, the shown value is the key whose URL equals the
				// stored URL. If no key matches, the stored URL itself is shown and appended as an
				// extra option so it can be picked again.
				if (AppSettings.UserSettings.UseDevServer)
				{
					string foundSetting = null;
					foreach (var kvp in servers)
					{
						if(kvp.Value == AppSettings.UserSettings.UseDevServerUrl)
						{
							foundSetting = kvp.Key;
							break;
						}
					}

					if(String.IsNullOrEmpty(foundSetting))
					{
						foundSetting = AppSettings.UserSettings.UseDevServerUrl;
						options.Add(AppSettings.UserSettings.UseDevServerUrl);
					}

					initialSetting = foundSetting;
				}
				else
				{
					initialSetting = prodString;
				}

				section = advancedSection;
				section.Add(devCell = new NameValueCell()
				{
					BackgroundColor = ColorPalette.GetCurrentColor(ColorType.CellActionBackground),
					NameColor = ColorPalette.GetCurrentColor(ColorType.CellActionText),
					Name = "Target Server",
					Value = initialSetting,
					Command = new Command(async (object obj) =>
					{
						// The picker is preselected with initialSetting, which this handler never
						// changes; a null result means no choice and returns early.
						var val = await RootPage.QueryStringOptionsModal(this, options, initialSetting, "Target Server", null);
						
						if (val == null)
						{
							return;
						}

						devCell.Value = val;

						if(val == prodString)
						{
							AppSettings.UserSettings.UseDevServer = false;
							AppSettings.UserSettings.UseDevServerUrl = string.Empty;
						}
						else
						{
							// A known key maps to its host; the raw URL option keeps its own text.
							string newUrl = val;
							// The loop does not stop at a match, so if a key occurs more than once
							// the last matching URL is used.
							foreach (var kvp in servers)
							{
								if (kvp.Key == val)
								{
									newUrl = kvp.Value;
								}
							}

							AppSettings.UserSettings.UseDevServer = true;
							AppSettings.UserSettings.UseDevServerUrl = newUrl;
						}
					})
				});
			}

			// The table uses the settings intent with fixed 50-unit rows.
			m_settingTableView = new TableView()
			{
				Intent = TableIntent.Settings,
				Root = tableRoot,
				RowHeight = 50
			};

			var stackLayout = new StackLayout();
			stackLayout.Children.Add(m_settingTableView);
			this.Content = stackLayout;
		}

		/// <summary>
		/// Flags are set before the push because pushing makes this page disappear, and
		/// OnDisappearing must already see m_ourNavigation as true.
		/// </summary>
		async Task NavigateTo(Page newPage)
		{
			m_ourNavigation = true;
			m_needsUpdate = true;
			await this.Navigation.PushAsync(newPage);
		}

		/// <summary>
		/// Same flag handling as NavigateTo, for a modal push.
		/// </summary>
		async Task NavigateToModal(Page newPage)
		{
			m_ourNavigation = true;
			m_needsUpdate = true;
			await this.Navigation.PushModalAsync(newPage);
		}

		protected override void OnDisappearing()
		{
			// Example: open Account Settings (both flags true), come back (OnAppearing resets
			// m_ourNavigation), then leave another way; now m_ourNavigation is false and
			// m_needsUpdate true, so the cookie is cleared. Before any NavigateTo, m_needsUpdate
			// is false and leaving keeps the cookie.
			if (!m_ourNavigation && m_needsUpdate)
			{
				// Session has ended
				AppSettings.OvaGraph.LoginCookie = null;
			}

			base.OnDisappearing();
		}

		protected override void OnAppearing()
		{
			// Reset on every appearance, so only a disappearance caused by the NavigateTo push
			// just before it counts as this page's own navigation.
			m_ourNavigation = false;
			base.OnAppearing();
		}

		/// <summary>
		/// An ObservableCollection with a Key, the shape a grouped ListView expects; the second
		/// constructor adds through Items, which skips the collection-changed events.
		/// </summary>
		public class Grouping<K, T> : System.Collections.ObjectModel.ObservableCollection<T>
		{
			public K Key { get; private set; }

			public Grouping(K key)
			{
				Key = key;
			}

			public Grouping(K key, System.Collections.Generic.IEnumerable<T> items)
				: this(key)
			{
				foreach (var item in items)
					this.Items.Add(item);
			}
		}

		public class SettingDescription
		{
			public string Title { get; set; }
			public string Value { get; set; }

			public object UserObject { get; set; }
		}

		public class SettingsListView : ListView
		{
			/// <summary>
			/// Uses RetainElement caching and fills the list with two fixed groups of three
			/// identical rows each.
			/// </summary>
			public SettingsListView() : base(ListViewCachingStrategy.RetainElement)
			{
				var settingsGroup = new System.Collections.ObjectModel.ObservableCollection<Grouping<string, SettingDescription>>();

				Grouping < string, SettingDescription>  group1;
				settingsGroup.Add(group1 = new Grouping<string, SettingDescription>("General Settings"));
				group1.Add(new SettingDescription() { Title = "Test", Value = "Value" });
				group1.Add(new SettingDescription() { Title = "Test", Value = "Value" });
				group1.Add(new SettingDescription() { Title = "Test", Value = "Value" });

				settingsGroup.Add(group1 = new Grouping<string, SettingDescription>("Account Settings"));
				group1.Add(new SettingDescription() { Title = "Test", Value = "Value" });
				group1.Add(new SettingDescription() { Title = "Test", Value = "Value" });
				group1.Add(new SettingDescription() { Title = "Test", Value = "Value" });

				this.ItemsSource = settingsGroup;
			}
		}
	}
}
