/*
 * Shows the signed-in user's cycles from the OvaGraph REST service as a list, with a tap that
 * opens an edit page and context actions to delete a cycle or view its chart. On first appearance
 * RefreshPulled fetches the cycles and turns each one into a CycleDataItem in a single
 * ObservableCollection section, which is the ListView's ItemsSource. Tapping a row runs that
 * item's CellTapped delegate. That delegate pushes a CycleEditPage, and m_editPage stays set until
 * the page pops. If the edit page reports a changed day, m_firstAppearing is set again so the next
 * OnAppearing refetches. Pushes made by this page set m_ourNavigation, so OnDisappearing can tell
 * them apart from the page being left.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Xamarin.Forms;

using DradaVia.OvaGraphApi;
using DradaVia.Utils;

namespace DradaVia.OvaGraphMobile.Pages
{
    /// <summary>
    /// Reloads only on first appearance or after the edit page reports a change, and lets only one
    /// edit page be open at a time.
    /// </summary>
    public class CycleListPage : ExtendedContentPage
    {
        private ListView m_dataList;
        private CycleListRoot m_itemRoot;
        /// <summary>
        /// The only child of m_itemRoot and the ListView's ItemsSource, so adding or removing items
        /// here updates the visible list directly.
        /// </summary>
        private CycleListSection m_dataSection;

        /// <summary>
        /// Stays true until a refresh finishes without throwing, and the edit page's dismissal
        /// handler can set it back to true to force a reload.
        /// </summary>
        private bool m_firstAppearing;
        /// <summary>
        /// Non-null while an edit page is pushed, which blocks a second push from repeated taps;
        /// the page's navigation-popped event clears it.
        /// </summary>
        private CycleEditPage m_editPage;
        /// <summary>
        /// Set just before this page pushes another page and cleared in OnAppearing, so during
        /// OnDisappearing it is true only when leaving for a page pushed from here.
        /// </summary>
        private bool m_ourNavigation;
        /// <summary>
        /// Set only after a successful delete; OnDisappearing reads it.
        /// </summary>
        private bool m_needsUpdate;

        public CycleListPage()
        {
            AppDebug.Info("CycleListPage Constructor");
            Title = "Cycle List";
            m_firstAppearing = true;

            m_itemRoot = new CycleListRoot();
            m_itemRoot.Add(m_dataSection = new CycleListSection(String.Empty));

            // Cell properties and both context actions are configured on this single template, so
            // every row gets the same Delete and View Chart actions.
            m_dataList = new ListView(ListViewCachingStrategy.RetainElement)
            {
                ItemsSource = m_dataSection,
                HasUnevenRows = true,
                ItemTemplate = new DataTemplate(typeof(NameValueDescriptionCellWithAction))
            };
            // Clearing SelectedItem after each tap removes the highlight, so the same row can be
            // tapped again.
            m_dataList.ItemTapped += (sender, e) =>
                {
                    CycleDataItem item = e.Item as CycleDataItem;
                    if (item.CellTapped != null)
                    {
                        item.CellTapped(item);
                    }
                    m_dataList.SelectedItem = null;
                };

            // Binding paths are CycleDataItem property names; IconSource, AccessorySource and
            // AccessoryTapped are not bound here.
            m_dataList.ItemTemplate.SetBinding(NameValueDescriptionCell.NameProperty, new Binding("Name"));
            m_dataList.ItemTemplate.SetBinding(NameValueDescriptionCell.NameColorProperty, new Binding("NameColor"));
            m_dataList.ItemTemplate.SetBinding(NameValueDescriptionCell.ValueProperty, new Binding("Value"));
            m_dataList.ItemTemplate.SetBinding(NameValueDescriptionCell.ValueColorProperty, new Binding("ValueColor"));
            m_dataList.ItemTemplate.SetBinding(NameValueDescriptionCell.DescProperty, new Binding("Desc"));
            m_dataList.ItemTemplate.SetBinding(NameValueDescriptionCell.DescColorProperty, new Binding("DescColor"));
            m_dataList.ItemTemplate.SetBinding(NameValueDescriptionCell.BackgroundColorProperty, new Binding("ItemColor"));

            // The "." path passes the whole CycleDataItem as the command parameter, which the
            // Command<CycleDataItem> lambdas receive as item.
            m_dataList.ItemTemplate.SetBinding(NameValueDescriptionCellWithAction.ContextAction1CommandParameterProperty, new Binding("."));
            m_dataList.ItemTemplate.SetValue(NameValueDescriptionCellWithAction.ContextAction1TextProperty, "Delete Cycle");
            m_dataList.ItemTemplate.SetValue(NameValueDescriptionCellWithAction.ContextAction1IsDestructiveProperty, true);
            // The handler does nothing without a login cookie. Only cycles whose ReadingIdList is
            // null or empty reach the confirmation prompt; any cycle with readings gets the
            // refusal alert instead.
            m_dataList.ItemTemplate.SetValue(NameValueDescriptionCellWithAction.ContextAction1CommandProperty,
                new Command<CycleDataItem>(async (item) =>
                    {
                        var cookie = AppSettings.OvaGraph.LoginCookie;
                        if (cookie != null)
                        {
                            int readingCount = (item.Cycle.ReadingIdList == null) ? (0) : (item.Cycle.ReadingIdList.Count);
                            if (readingCount == 0)
                            {
                                bool confirmDeletion = await this.DisplayAlert("Delete Confirmation", "Are you sure you want to delete this cycle from your account?", "Yes, Delete it.", "Cancel");
                                if (confirmDeletion)
                                {
                                    await OvaGraphRestInterface.DeleteCyclesInList(new[] { item.Cycle }, cookie);
                                    // The local removal and the m_needsUpdate flag come only after
                                    // the awaited server delete returns.
                                    m_dataSection.Remove(item);
                                    m_needsUpdate = true;
                                }
                            }
                            else
                            {
                                await this.DisplayAlert("Not Allowed", "As a precaution you are not allowed to delete cycles that contain cycle day data.", "OK");
                            }
                        }
                    }));

            m_dataList.ItemTemplate.SetBinding(NameValueDescriptionCellWithAction.ContextAction2CommandParameterProperty, new Binding("."));
            m_dataList.ItemTemplate.SetValue(NameValueDescriptionCellWithAction.ContextAction2TextProperty, "View Chart");
            m_dataList.ItemTemplate.SetValue(NameValueDescriptionCellWithAction.ContextAction2IsDestructiveProperty, false);
            // Goes through NavigateTo, so m_ourNavigation is set before the chart page is pushed.
            m_dataList.ItemTemplate.SetValue(NameValueDescriptionCellWithAction.ContextAction2CommandProperty,
                new Command<CycleDataItem>(async (item) =>
                    {
                        var cookie = AppSettings.OvaGraph.LoginCookie;
                        if (cookie != null)
                        {
                            await this.NavigateTo(new ViewChartPage(cookie, item.Cycle.Id));
                        }
                    }));

            this.Content = m_dataList;
            m_needsUpdate = false;            
        }

        /// <summary>
        /// Clears the list first, so a null result from the query leaves it empty rather than
        /// stale. EndRefresh is called at the end in every case that does not throw.
        /// </summary>
        private async Task RefreshPulled()
        {
            AppDebug.Info("Refreshing Cycle List");
            m_dataSection.Clear();
            // The query window runs from DateUtil.DATETIME_EPOCH to 30 days after the current
            // local time, capped at Constants.DEFAULT_MAX_RECORDS cycles.
            var cycleList = await OvaGraphRestInterface.QueryCyclesForDateSpanAsync(DateUtil.DATETIME_EPOCH, DateTime.Now.AddDays(30), AppSettings.OvaGraph.LoginCookie, Constants.DEFAULT_MAX_RECORDS);
            if (cycleList != null)
            {
                foreach (var cycle in cycleList)
                {
                    CycleDataItem item = new CycleDataItem
                    {
                        Cycle = cycle,
                        AccessorySource = ImageSource.FromFile("icon_chart_pastel.png"),
                    };

                    {
                        item.Name = string.Format("Cycle #{0}", cycle.CycleNumber);
                    }
                    {
                        StringBuilder sb = new StringBuilder();
                        sb.AppendFormat("Cycle started on {0:D}", cycle.DateBegin);
                        // Only finished cycles get a length, and it counts both ends: a DateEnd
                        // four days after DateBegin gives 4 + 1 = 5, "is 5 days long".
                        if (!cycle.IsCurrent)
                        {
                            int days = (cycle.DateEnd - cycle.DateBegin).Days + 1;
                            if (days == 1)
                            {
                                sb.AppendFormat(", is {0} day long", days);
                            }
                            else
                            {
                                sb.AppendFormat(", is {0} days long", days);
                            }
                        }

                        // A count of 1 picks the singular, so a finished 28-day cycle with one
                        // reading reads "Cycle started on <long date>, is 28 days long and
                        // contains 1 day with data."
                        int dataDays = (cycle.ReadingIdList == null) ? (0) : (cycle.ReadingIdList.Count);
                        if (dataDays == 1)
                        {
                            sb.AppendFormat(" and contains {0} day with data", dataDays);
                        }
                        else
                        {
                            sb.AppendFormat(" and contains {0} days with data", dataDays);
                        }

                        if (cycle.ExcludeFromAverage)
                        {
                            sb.Append(", is excluded from the average length calculations");
                        }

                        // Only a positive RevisedOvulation is mentioned; zero or a negative value
                        // adds nothing.
                        if (cycle.RevisedOvulation > 0)
                        {
                            sb.AppendFormat(", has a revised ovulation day set for cycle day {0}", cycle.RevisedOvulation);
                        }
                        sb.Append(".");    
 
                        item.Desc = sb.ToString();
                    }

                    // Each item's closure captures this page, so all rows share the single
                    // m_editPage guard.
                    item.CellTapped += async (i) => 
                    {
                        if (m_editPage == null)
                        {
                            m_editPage = new CycleEditPage(i.Cycle);
                            // The ChangedDay check happens before the pop, so m_firstAppearing is
                            // already true when this page reappears and OnAppearing reloads.
                            m_editPage.OnDismisalRequested += async (sender, e) =>
                            {
                                if (m_editPage != null && m_editPage.ChangedDay)
                                {
                                    m_firstAppearing = true;
                                }
                                
                                if (sender != null)
                                {
                                    await (sender as ExtendedContentPage).SafeNavPop();
                                }
                                else 
                                {
                                    AppDebug.Warn("m_editPage.OnDismisalRequested is NULL before dismiss.");
                                }
                            };
                            // Clearing m_editPage here, and not in the dismissal handler, keeps
                            // the guard in place until the pop has actually happened.
                            m_editPage.OnNavigationPopped += (sender, e) => 
                            {
                                m_editPage = null;
                            };
                            await this.NavigateTo(m_editPage);
                        }
                    };

                    m_dataSection.Add(item);
                }
            }
            AppDebug.Info("End Refresh");
            m_dataList.EndRefresh();
        }

        /// <summary>
        /// Because m_firstAppearing is cleared only after RefreshPulled returns, a refresh that
        /// throws is caught and ignored here and is retried on the next appearance.
        /// </summary>
        protected override async void OnAppearing()
        {
            base.OnAppearing();
            // Coming back to this page means any earlier push from it has ended.
            m_ourNavigation = false;

            try
            {
                if (m_firstAppearing)
                {
                    await RefreshPulled();
                    m_firstAppearing = false;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The flag is set before PushAsync because pushing makes this page disappear, and
        /// OnDisappearing reads the flag at that point.
        /// </summary>
        private async Task NavigateTo(Page newPage)
        {
            m_ourNavigation = true;
            await this.Navigation.PushAsync(newPage);
        }

        private async Task NavigateToModal(Page newPage)
        {
            m_ourNavigation = true;
            await this.Navigation.PushModalAsync(newPage);
        }

        /// <summary>
        /// When the page is left other than through its own pushes and a cycle was deleted during
        /// its lifetime, the stored login cookie is cleared.
        /// </summary>
        protected override void OnDisappearing()
        {
            if (!m_ourNavigation)
            {
                if (m_needsUpdate)
                {
                    AppSettings.OvaGraph.LoginCookie = null;
                }
            }
            base.OnDisappearing();
        }

        private delegate void CycleDataItemEventDelegate(CycleDataItem item);

        /// <summary>
        /// Row view model whose properties are read by name through the template bindings. Its
        /// colours are set from the current palette once, in the constructor.
        /// </summary>
        private class CycleDataItem
        {
            public DradaVia.OvaGraphApi.Models.CycleModel Cycle { get; set; }

            public ImageSource IconSource { get; set; }

            public string Name { get; set; }
            public Color NameColor { get; set; }

            public string Value { get; set; }
            public Color ValueColor { get; set; }

            public string Desc { get; set; }
            public Color DescColor { get; set; }

            public ImageSource AccessorySource { get; set; }

            public Color ItemColor { get; set; }

            public CycleDataItemEventDelegate CellTapped { get; set; }
            public CycleDataItemEventDelegate AccessoryTapped { get; set; }

            public CycleDataItem()
            {
                NameColor = ColorPalette.GetCurrentColor(ColorType.CellValueText);
                ValueColor = ColorPalette.GetCurrentColor(ColorType.CellValueText);
                DescColor = ColorPalette.GetCurrentColor(ColorType.CellValueDetail);

                ItemColor = ColorPalette.GetCurrentColor(ColorType.CellValueBackground);
            }
        }

        /// <summary>
        /// An ObservableCollection, so Add, Remove and Clear notify the ListView bound to it.
        /// </summary>
        private class CycleListSection : ObservableCollection<CycleDataItem>
        {
            public string Name { get; private set; }

            public CycleListSection(string name)
            {
                Name = name;
            }
        }

        /// <summary>
        /// Holds the sections; the constructor adds only m_dataSection to it.
        /// </summary>
        private class CycleListRoot : ObservableCollection<CycleListSection>
        {
            public CycleListRoot()
            { }
        }
    }
}
