/*
 * Base view model for content pages: it holds a page title and a selected index, both raising
 * change notifications, and can bind a page's Title to PageTitle.
 */
using DradaVia.OvaGraphMobile.Helpers;
using Xamarin.Forms;

namespace DradaVia.OvaGraphMobile.Pages
{
    public class ContentPageViewModelBase : DisplayModelWithNotify
    {
        string _pageTitle;


        public string PageTitle
        {
            get => _pageTitle;
            set
            {
                // Notifies only on a real change, so setting the same title again raises no event.
                if (_pageTitle != value)
                {
                    _pageTitle = value;
                    OnPropertyChanged(nameof(PageTitle));
                }
            }
        }

        /// <summary>
        /// Starts at -1, meaning nothing is selected yet.
        /// </summary>
        private int _selectedItem = -1;
        public int SelectedIndex
        {
            get => _selectedItem;
            set => SetProperty(ref _selectedItem, value);
        }

        public ContentPageViewModelBase()
        {
            PageTitle = "ContentPageViewModelBase:Title";
        }

        /// <summary>
        /// The binding resolves against the page's BindingContext, so the page should use this view
        /// model as its context. A null page is ignored.
        /// </summary>
        public void SetBaseBindings(ContentPage page)
        {
            if (page != null)
            {
                page.SetBinding(Page.TitleProperty, new Binding(nameof(PageTitle)));
            }
        }
    }
}
