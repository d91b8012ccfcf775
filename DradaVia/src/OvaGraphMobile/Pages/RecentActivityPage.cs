/*
 * Shows the user's recent activity as a pull-to-refresh list, one row per node with its title and
 * a short summary of its comments. The first appearance fills the list from App.LastUserInfo; a
 * pull refresh passes no user, so RefreshPulled queries the server with the stored login cookie.
 * Each row carries its own tap action, and the list's ItemTapped handler runs it to open the
 * node's community page in a NavWebViewPage.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Collections.ObjectModel;

using Xamarin.Forms;

using DradaVia.Utils;

using Newtonsoft.Json.Converters;

using DradaVia.OvaGraphMobile;

using DradaVia.OvaGraphApi;
using DradaVia.OvaGraphApi.Models;

namespace DradaVia.OvaGraphMobile.Pages
{
    public class RecentActivityPage : ExtendedContentPage
    {
        private delegate void NodeDataItemEventDelegate(NodeDataItem item);

        /// <summary>
        /// Row model the cell template binds to by property name; the constructor gives each row
        /// the palette's default colours.
        /// </summary>
        private class NodeDataItem
        {
            public CommentableNodeDescription Node { get; set; }

            public ImageSource IconSource { get; set; }

            public string Name { get; set; }

            public Color NameColor { get; set; }

            public string Value { get; set; }

            public Color ValueColor { get; set; }

            public string Desc { get; set; }

            public Color DescColor { get; set; }

            public ImageSource AccessorySource { get; set; }

            public Color ItemColor { get; set; }

            public NodeDataItemEventDelegate CellTapped { get; set; }

            public NodeDataItemEventDelegate AccessoryTapped { get; set; }

            public NodeDataItem()
                : base()
            {
                NameColor = ColorPalette.GetCurrentColor(ColorType.CellValueText);
                ValueColor = ColorPalette.GetCurrentColor(ColorType.CellValueText);
                DescColor = ColorPalette.GetCurrentColor(ColorType.CellValueDetail);
                ItemColor = ColorPalette.GetCurrentColor(ColorType.CellValueBackground);
            }
        }

        /// <summary>
        /// A named group of rows; the page uses a single section with an empty name.
        /// </summary>
        private class CycleListSection : ObservableCollection<NodeDataItem>
        {
            public string Name { get; private set; }

            public CycleListSection(string name)
                : base()
            {
                Name = name;
            }
        }

        private class CycleListRoot : ObservableCollection<CycleListSection>
        {
            public CycleListRoot()
                : base()
            {
            }
        }

        private ListView m_dataList;

        private CycleListRoot m_itemRoot;
        private CycleListSection m_dataSection;


        /// <summary>
        /// True until the first OnAppearing has filled the list.
        /// </summary>
        private bool m_firstAppearing;

        public RecentActivityPage()
            : base()
        {

            AppDebug.Info("RecentActivityPage Constructor");

            Title = "Recent Activity";
     
            m_firstAppearing = true;
           
            m_itemRoot = new CycleListRoot();
            // The list binds to this section directly rather than to m_itemRoot, so rows added to
            // it show up as a flat list.
            m_itemRoot.Add(m_dataSection = new CycleListSection(string.Empty));

            // set up the list view.
            m_dataList = new ListView(ListViewCachingStrategy.RetainElement)
            {
                ItemsSource = m_dataSection,
                HasUnevenRows=true,
                ItemTemplate = new DataTemplate(typeof(NameValueDescriptionCell)),
                IsPullToRefreshEnabled = true,
                RefreshCommand = new Command<UserModel>(RefreshPulled),
            };

            // Runs the row's own CellTapped delegate, set in RefreshPulled, then clears
            // SelectedItem so the same row can be tapped again without staying highlighted.
            m_dataList.ItemTapped += (object sender, ItemTappedEventArgs e) =>
            {
                NodeDataItem item = e.Item as NodeDataItem;

                // just invoke the cell tapped event
                if (item.CellTapped != null)
                {
                    item.CellTapped(item);
                }

                // clear the last selected item
                m_dataList.SelectedItem = null;

            };

            // set up the bindings for our cells that we'll be using here
            m_dataList.ItemTemplate.SetBinding(NameValueCell.NameProperty, new Binding("Name"));
            m_dataList.ItemTemplate.SetBinding(NameValueCell.NameColorProperty, new Binding("NameColor"));

            m_dataList.ItemTemplate.SetBinding(NameValueCell.ValueProperty, new Binding("Value"));
            m_dataList.ItemTemplate.SetBinding(NameValueCell.ValueColorProperty, new Binding("ValueColor"));

            m_dataList.ItemTemplate.SetBinding(NameValueDescriptionCell.DescProperty, new Binding("Desc"));
            m_dataList.ItemTemplate.SetBinding(NameValueDescriptionCell.DescColorProperty, new Binding("DescColor"));

            m_dataList.ItemTemplate.SetBinding(ExtendedViewCell.BackgroundColorProperty, new Binding("ItemColor"));

            m_dataList.ItemTemplate.SetBinding(ExtendedViewCell.CommandProperty, new Binding("CellTapped"));
            m_dataList.ItemTemplate.SetBinding(ExtendedViewCell.CommandParameterProperty, new Binding("."));
            // Set as a fixed value rather than a binding, so every row shows the same icon;
            // IconSource and AccessorySource are not bound.
            m_dataList.ItemTemplate.SetValue(NameValueCell.LeftImageSourceProperty,"icon_star_yellow.png");

            Content = m_dataList;
        }

        /// <summary>
        /// Flattens text to one line and caps its length: "a\r\nb" becomes "a  b" and then "a b",
        /// and with maxLength 30 a 40-character subject keeps its first 27 characters plus "...",
        /// 30 in all.
        /// </summary>
        string MakeSafeSummary(string value, int maxLength)
        {
            string safePost = value;
            safePost = safePost.Replace("\r", " ").Replace("\n", " ").Replace("  ", " ");
            if (safePost.Length > maxLength)
            {
                safePost = safePost.Substring(0, maxLength - 3) + "...";
            }
            return safePost;
        }

        /// <summary>
        /// Also the pull-to-refresh command, which passes no parameter, so a pull fetches fresh
        /// user data. The section is cleared first and rebuilt with one row per recent node, or
        /// left empty when no user or activity comes back.
        /// </summary>
        private async void RefreshPulled(UserModel userInfoParam = null)
        {
            AppDebug.Info("Refreshing Cycle List");

            // start by clearing our data
            m_dataSection.Clear();

            // if we weren't given user info fetch it
            var userInfo = userInfoParam;
            if(userInfo==null)
            {
                userInfo = await OvaGraphRestInterface.QueryUserAsync(AppSettings.OvaGraph.LoginCookie);
            }
            if (userInfo != null && userInfo.RecentActivity != null)
            {
                foreach(CommentableNodeDescription node in userInfo.RecentActivity)
                {
                    NodeDataItem item = new NodeDataItem()
                    {
                        Name = node.Title,
                        Node = node,
                    };
                    

                    StringBuilder commentSummaryText = new StringBuilder();
                    if(node.Comments!=null)
                    {
                        foreach(var comment in node.Comments)
                        {
                            commentSummaryText.AppendFormat("{0} said \"{1}\"{2}", comment.Author, MakeSafeSummary(comment.Subject,30), Environment.NewLine);
                        }
                    }
                    // Each comment adds a line of the form author said "subject" followed by a
                    // newline; the trim drops the newline after the last one, and a node without
                    // comments gets an empty description.
                    item.Desc = commentSummaryText.ToString().TrimEnd(new char[] { '\r', '\n',' ' });

                    // handle click by going to community page
                    item.CellTapped += async (NodeDataItem) =>
                    {
                        // The captured item, not the handler's parameter, supplies the node Id, so
                        // each row opens the page for its own node, with the login cookie handed
                        // to the web view.
                        NavWebViewPage communityPage = new NavWebViewPage(AppSettings.OvaGraph.LoginCookie)
                        {
                            Title = "Community",
                            TargetUri = $"{Constants.OVAGRAPH_BASE_URL}/node/{item.Node.Id}",
                        };
                        await NavigateTo(communityPage);
                    };

                    m_dataSection.Add(item);
                    
                }
            }

            // Called after the loop even when the user query returned null, so the pull indicator
            // stops.
            m_dataList.EndRefresh();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            
            // Only the first appearance fills the list; later ones keep what a refresh brought.
            if (m_firstAppearing)
            {
                // RefreshPulled is async void and not awaited, so the flag flips while the list
                // may still be filling; when LastUserInfo is null it queries the server instead.
                RefreshPulled(App.LastUserInfo);
                m_firstAppearing = false;
            }
        }

        private async System.Threading.Tasks.Task NavigateTo(Page newPage)
        {
            await Navigation.PushAsync(newPage);
        }

        private async System.Threading.Tasks.Task NavigateToModal(Page newPage)
        {
            await Navigation.PushModalAsync(newPage);
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
        }
    }
}
