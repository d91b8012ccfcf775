/*
 * Shows the user's active custom chart fields in a list and lets the user add, edit and remove
 * them. Each change is made on the cached user model in App.LastUserInfo, the whole model is then
 * sent to the server with UpdateUserModelAsync, and the list is rebuilt from that cache. Rows are
 * light view items that carry only an Id, which maps back to the model field. Editing opens a
 * separate edit page whose dismissal reason decides whether the field is saved, left alone or
 * disabled.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using DradaVia.OvaGraphApi;
using DradaVia.OvaGraphApi.Models;

using DradaVia.Utils;

namespace DradaVia.OvaGraphMobile.Pages
{
    /// <summary>
    /// List page for custom chart fields, built entirely in code, with a "+" toolbar button and a
    /// pull-to-refresh list.
    /// </summary>
    public class CustomChartFieldListPage : ExtendedContentPage
    {
        /// <summary>
        /// List view whose ItemsSource is m_items and whose pull-to-refresh reloads the fields from
        /// the server.
        /// </summary>
        ListView                                            m_dataList;
        /// <summary>
        /// Rows on display, one per field whose State is 1, rebuilt in place so the bound ListView
        /// sees the changes.
        /// </summary>
        ObservableCollection<CustomFieldDataItem>           m_items;

        /// <summary>
        /// True until the first OnAppearing has run, so the empty-list reload is only tried once.
        /// </summary>
        Boolean                                             m_firstAppearing;

        /// <summary>
        /// Runs DeleteFieldByItem with the row passed as the command parameter.
        /// </summary>
        readonly Command             m_deleteFieldCommand;
        readonly Command             m_itemTappedCommand;

        /// <summary>
        /// Edit page that is open now, or null. While it is set, further taps do not push a second
        /// editor.
        /// </summary>
        private CustomChartFieldEditPage                     m_fieldEditPage;

        private ToolbarItem _addToolbarItem;

        /// <summary>
        /// Row view model. Id links the row back to a CustomChartFieldModel. Name, NameColor and
        /// Value are bound to the cell.
        /// </summary>
        private class CustomFieldDataItem
        {
            public String   Id          { get; set; }
            public String   Name        { get; set; }
            public Color    NameColor   { get; set; }
            /// <summary>
            /// Holds the field's own colour, parsed from its hex string, and is bound to the cell's
            /// ValueProperty.
            /// </summary>
            public Color    Value       { get; set; }
            public Color    ItemColor   { get; set; }

            public CustomFieldDataItem()
            {
                NameColor = ColorPalette.GetCurrentColor(ColorType.CellValueText);
                Value     = ColorPalette.GetCurrentColor(ColorType.CellValueText);
                ItemColor = ColorPalette.GetCurrentColor(ColorType.CellValueBackground);
            }
        }

        /// <summary>
        /// Clears the rows and refills them from the user's chart fields. A null user or a missing
        /// field list leaves the list empty.
        /// </summary>
        private void AssembleChartDataItemList(ObservableCollection<CustomFieldDataItem> items, UserModel user)
        {
            items.Clear();
            if (user != null && user.CustomDataTypes != null && user.CustomDataTypes.CustomChartFields != null)
            {
                foreach (var field in user.CustomDataTypes.CustomChartFields)
                {
                    // State 1 marks an active field. Deletion sets State to 0 and keeps the field,
                    // so disabled fields are filtered out here.
                    if (field.State == 1)
                    {
                        m_items.Add(new CustomFieldDataItem{ Id = field.Id, Name = field.Label, Value = Color.FromHex(field.Color)});
                    }
                }
            }
        }

        private async Task UpdateChartDataItemList(ObservableCollection<CustomFieldDataItem> items, bool forceUpdate = false)
        {
            // The cached user model is reused unless there is none yet or a refresh is forced.
            // Pull-to-refresh always forces a new query.
            if (App.LastUserInfo == null || forceUpdate)
            {
                App.LastUserInfo = await OvaGraphRestInterface.QueryUserAsync(AppSettings.OvaGraph.LoginCookie, false);
            }

            AssembleChartDataItemList(items, App.LastUserInfo);
        }

        /// <summary>
        /// Soft-deletes a field by setting State to 0 on every cached field with a matching Id. The
        /// change stays local until the model is sent to the server.
        /// </summary>
        private void DisableCustomFieldById(String id)
        {
            if (App.LastUserInfo != null && App.LastUserInfo.CustomDataTypes != null && App.LastUserInfo.CustomDataTypes.CustomChartFields != null)
            {
                foreach (var field in App.LastUserInfo.CustomDataTypes.CustomChartFields)
                {
                    if (field.Id == id)
                    {
                        field.State = 0;
                    }
                }
            }
        }

        /// <summary>
        /// Looks up a cached field by Id. Disabled fields are skipped unless allow_disabled is
        /// true. If Ids repeat, the last qualifying match wins. Returns null if no field matches.
        /// </summary>
        private CustomChartFieldModel FindFieldById(String id, Boolean allow_disabled = false)
        {
            CustomChartFieldModel field = null;
            if (App.LastUserInfo != null && App.LastUserInfo.CustomDataTypes != null && App.LastUserInfo.CustomDataTypes.CustomChartFields != null)
            {
                foreach (var tmp in App.LastUserInfo.CustomDataTypes.CustomChartFields)
                {
                    if (tmp.Id == id)
                    {
                        if (allow_disabled || tmp.State == 1)
                        {
                            field = tmp;
                        }
                    }
                }
            }
            return field;
        }

        /// <summary>
        /// Finds the lowest free "custom_id_N", starting at 1. For example, if custom_id_1 and
        /// custom_id_2 exist, the first two passes reset id to null and the third returns
        /// custom_id_3. Disabled fields still hold their Ids.
        /// </summary>
        private String GenerateUniqueId(List<CustomChartFieldModel> fields)
        {
            String id     = null;
            Int32  suffix = 0;
            while (String.IsNullOrEmpty(id))
            {
                id = String.Format("custom_id_{0}", ++suffix);
                if (fields != null)
                {
                    foreach (var field in fields)
                    {
                        if (field.Id == id)
                        {
                            id = null;
                        }
                    }
                }
            }
            return id;
        }

        /// <summary>
        /// Same search as GenerateUniqueId, but over labels of the form "User Field N".
        /// </summary>
        private String GenerateUniqueLabel(List<CustomChartFieldModel> fields)
        {
            String label     = null;
            Int32  suffix = 0;
            while (String.IsNullOrEmpty(label))
            {
                label = String.Format("User Field {0}", ++suffix);
                if (fields != null)
                {
                    foreach (var field in fields)
                    {
                        if (field.Label == label)
                        {
                            label = null;
                        }
                    }
                }
            }
            return label;
        }

        /// <summary>
        /// Adds an active yes_no field with a default label and a grey colour to the cached model,
        /// creating the containers if they are missing. Returns null and adds nothing when no user
        /// model is cached.
        /// </summary>
        private CustomChartFieldModel AddNewField()
        {
            CustomChartFieldModel new_field = null;

            if (App.LastUserInfo != null)
            {
                if (App.LastUserInfo.CustomDataTypes == null)
                {
                    App.LastUserInfo.CustomDataTypes = new CustomDataTypeModel();
                }
                if (App.LastUserInfo.CustomDataTypes.CustomChartFields == null)
                {
                    App.LastUserInfo.CustomDataTypes.CustomChartFields = new CustomChartFieldListModel();
                }

                new_field = new CustomChartFieldModel{Id = GenerateUniqueId(App.LastUserInfo.CustomDataTypes.CustomChartFields), Label = "Custom Label", Type = "yes_no", Color = "#808080", State = 1};

                App.LastUserInfo.CustomDataTypes.CustomChartFields.Add(new_field);
            }

            return new_field;
        }

        /// <summary>
        /// Disables the field, logs the event and pushes the model to the server. Errors only raise
        /// an alert. The row is removed after the try/catch, so it leaves the list whether or not
        /// the upload worked.
        /// </summary>
        private async Task DeleteFieldByItem(CustomChartFieldListPage.CustomFieldDataItem item)
        {
            if (item != null)
            {
                // Update on the server
                try
                {
                    // Disable the custom_field
                    DisableCustomFieldById(item.Id);

                    //Event log
                    AppDebug.Event("custom_field", "deleted", item.Name);

                    //Update user for settings
                    await OvaGraphRestInterface.UpdateUserModelAsync(App.LastUserInfo, AppSettings.OvaGraph.LoginCookie);
                }
                catch (Exception e)
                {
                    await DisplayAlert("Error", "Error updating user settings. Please check your internet connection and try again.\r\n" + e.Message, "Ok");
                }

                // Delete the gui element
                m_items.Remove(item);
            }
        }

        /// <summary>
        /// Opens the editor for a tapped row. Only active fields are found, so a row whose field
        /// has been disabled opens nothing.
        /// </summary>
        private async void ShowFieldEditor(CustomFieldDataItem item)
        {
            if (item != null)
            {
                AppDebug.Info("Item Tapped");

                CustomChartFieldModel chartField = FindFieldById(item.Id);

                // The null check on m_fieldEditPage blocks a second push from quick repeated taps
                // until the open editor has been popped.
                if (chartField != null && m_fieldEditPage == null)
                {
                    m_fieldEditPage = new CustomChartFieldEditPage(chartField);

                    m_fieldEditPage.OnDismisalRequested += async (sender, e) =>
                    {
                        AppDebug.Info("OnDismisalRequested: {0}", e);
                        switch (e)
                        {
                            case DismisalReason.Cancel:
                                // The IsTopOfNavStack check keeps a repeated or late dismissal
                                // from popping some other page.
                                if (m_fieldEditPage != null && m_fieldEditPage.IsTopOfNavStack)
                                {
                                    //Pop the page without changing anything
                                    await Navigation.PopAsync();
                                }
                                break;
                            case DismisalReason.Accept:
                                if (m_fieldEditPage != null && m_fieldEditPage.IsTopOfNavStack)
                                {
                                    //Update the custom field
                                    chartField.Label = String.IsNullOrEmpty(m_fieldEditPage.Label) ? "Custom Label" : m_fieldEditPage.Label;
                                    // Label and colour are written straight onto the cached model
                                    // object, so the next update sends them along with the whole
                                    // user model.
                                    chartField.Color = ColorToHex(m_fieldEditPage.Color);

                                    await Navigation.PopAsync();

                                    // The editor is popped before the upload, so the user is not
                                    // kept waiting on the network.
                                    await OvaGraphRestInterface.UpdateUserModelAsync(App.LastUserInfo, AppSettings.OvaGraph.LoginCookie);

                                    // BeginRefresh runs the list's RefreshCommand, which reloads
                                    // the rows through RefreshPulled.
                                    m_dataList.BeginRefresh();
                                }
                                break;
                            // Remove pops without the top-of-stack check, then soft-deletes the
                            // field through the same path as the delete command.
                            case DismisalReason.Remove:
                                await Navigation.PopAsync();
                                await DeleteFieldByItem(item);
                                m_dataList.BeginRefresh();
                                break;
                        }
                    };

                    // Clears the reference once the editor leaves the navigation stack, so the
                    // next tap can open a new editor.
                    m_fieldEditPage.OnNavigationPopped += (sender, e) =>
                    {
                        m_fieldEditPage = null;
                    };

                    await Navigation.PushAsync(m_fieldEditPage);
                }
            }
        }

        // Constructor
        public CustomChartFieldListPage(UserModel user = null)
        {
            AppDebug.Info("CustomChartFieldListPage Constructor");

            Title = "Custom Chart Fields";

            m_firstAppearing = true;

            m_items = new ObservableCollection<CustomFieldDataItem>();

            // CustomFieldDataItem is cast with "as", so a wrong parameter becomes null, and
            // DeleteFieldByItem ignores null.
            m_deleteFieldCommand = new Command(async obj => await DeleteFieldByItem(obj as CustomFieldDataItem));

            m_itemTappedCommand = new Command(obj => ShowFieldEditor(obj as CustomFieldDataItem));

            // The return value of AddNewField is not used. The refresh afterwards rebuilds the
            // rows from the server, which shows the new field.
            _addToolbarItem = new ToolbarItem("+", null, async () => 
            {
                AddNewField();
                AppDebug.Event("custom_field", "added", null);

                await OvaGraphRestInterface.UpdateUserModelAsync(App.LastUserInfo, AppSettings.OvaGraph.LoginCookie);

                m_dataList.BeginRefresh(); 
            });
            ToolbarItems.Add(_addToolbarItem);

            m_dataList = new ListView { Margin = new Thickness(1),
                                        ItemsSource = m_items,
                                        HasUnevenRows = true,
                                        ItemTemplate = new DataTemplate(typeof(NameColorCell))
                                        {
                                            Bindings = { { NameColorCell.NameProperty, new Binding("Name") },
                                                         { NameColorCell.NameColorProperty, new Binding("NameColor") },
                                                         { NameColorCell.ValueProperty, new Binding("Value") },
                                                         { ExtendedViewCell.CommandParameterProperty, new Binding(".") }
                                                       },
                                            Values = { { ExtendedViewCell.CommandProperty, m_itemTappedCommand } }
                                        },
                                        SeparatorColor = ColorPalette.GetCurrentColor(ColorType.CellDivider),
                                        IsPullToRefreshEnabled = true,
                                        RefreshCommand = new Command(RefreshPulled)
                                      };

            // Clears the selection right away so no row stays highlighted. Taps are handled by the
            // cell command, not by selection.
            m_dataList.ItemSelected += new EventHandler<SelectedItemChangedEventArgs>((sender, e) =>
            {
                m_dataList.SelectedItem = null;
            });

            Content = m_dataList;

            // Fills the list at once from the user passed in, if any, before any network call.
            AssembleChartDataItemList(m_items, user);
        }

        /// <summary>
        /// Handler for pull-to-refresh and BeginRefresh. It always queries the server, then leaves
        /// the refreshing state.
        /// </summary>
        async void RefreshPulled()
        {
            AppDebug.Info("Refreshing Cycle List");
            await UpdateChartDataItemList(m_items, true);
            m_dataList.EndRefresh();
        }

        /// <summary>
        /// Scales each 0–1 channel by 255 and truncates. For example, R=1, G=0.5, B=0 gives 255,
        /// 127 (from 127.5) and 0, so "#FF7F00". Alpha is not written into the string.
        /// </summary>
        private String ColorToHex(Color color)
        {
            // Convert color values from 0-1 to 0-255  
            int   r = (int)(color.R * 255);
            int   g = (int)(color.G * 255);
            int   b = (int)(color.B * 255);
            float a = (float)color.A;

            return String.Format("#{0:X2}{1:X2}{2:X2}", r, g, b);
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // The idea here is to have a quick active display at startup, then refresh it.
            // Doing it this way, with onAppearing, allows it to update back into the cached infomation when the user presses the back button
            if (m_firstAppearing)
            {
                // A non-empty list (from the constructor's user) is kept as is. Only an empty list
                // starts a server reload on first appearance.
                if (m_items.Count == 0)
                {
                    RefreshPulled();
                }

                // Later appearances, such as coming back from the editor, do not reload here.
                m_firstAppearing = false;
            }
        }
    }
}
