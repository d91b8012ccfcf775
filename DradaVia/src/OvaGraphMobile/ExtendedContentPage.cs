/*
 * A base page that places its real content in a RelativeLayout, so floating menu buttons can be
 * laid over it in a bottom-left and a bottom-right column. Subclasses set Content and
 * BackgroundColor through hiding properties that route into that layout. SetFlyMenu first animates
 * the current buttons away, then builds PillButtons from the option arrays and animates them in,
 * each column stacking upward from the bottom; a busy flag makes a second call wait for the first.
 * The page also has helpers that check or pop itself from the navigation and modal stacks, logs
 * when it appears, and raises events when it loses its parent or a subclass requests dismissal.
 */
using DradaVia.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;

namespace DradaVia.OvaGraphMobile
{
    public class ExtendedContentPage : ContentPage
    {
        /// <summary>
        /// Picks the column and decides how AnimateInAsync computes the button's position and
        /// width.
        /// </summary>
        public enum FlyMenuPlacement
        {
            BottomLeft,
            BottomRight
        };

        /// <summary>
        /// Settings for one menu button. A Height of zero is replaced by the menu's default item
        /// height, and Width is used only in the right column.
        /// </summary>
        public class FlyMenuOptions
        {
            public string Text { get; set; }
            public string Icon { get; set; }
            public ICommand Command { get; set; }
            public object CommandParameter { get; set; }
            public Color BackgroundColor { get; set; }
            public double Height { get; set; }
            public double? Width { get; set; }
        }

        /// <summary>
        /// Pairs one options object with the PillButton built for it; the button is created on the
        /// first animate-in and reused if AnimateInAsync runs again.
        /// </summary>
        private class FlyMenuItem
        {
            public FlyMenuOptions Options { get; set; }
            private View View;

            public FlyMenuItem(FlyMenuOptions options)
            {
                Options = options;
            }

            /// <summary>
            /// animateOffset is the translation the button slides to from its laid-out spot at the
            /// bottom; borderWidth sets the margins from the layout's edges.
            /// </summary>
            public async Task AnimateInAsync(RelativeLayout layout, Size animateOffset, FlyMenuPlacement menuPlacement, Size borderWidth)
            {
                PillButton pillButton = View as PillButton;
                if (pillButton == null)
                {
                    View = pillButton = new PillButton();
                }

                pillButton.ImageSource = Options.Icon;
                pillButton.Text = Options.Text;
                pillButton.FontAttributes = FontAttributes.Bold;
                pillButton.FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Button));
                // The fill uses 80% of the option colour's alpha while the border below keeps the
                // full colour.
                pillButton.BackgroundColor = Options.BackgroundColor.MultiplyAlpha(0.8);
                pillButton.EnabledBackgroundColor = Options.BackgroundColor.MultiplyAlpha(0.8);
                pillButton.DisabledBackgroundColor = Color.Gray;
                // The button starts invisible; the fade at the end of this method brings it to
                // full opacity.
                pillButton.Opacity = 0;
                pillButton.BlockedCommand = Options.Command;
                pillButton.BlockedCommandParameter = Options.CommandParameter;
                pillButton.BorderWidth = 1;
                pillButton.BorderColor = Options.BackgroundColor;
                switch (menuPlacement)
                {
                    case FlyMenuPlacement.BottomLeft:
                        // Left column: x sits at the side border, y puts the bottom edge one
                        // border height above the parent's bottom, and the width is half of what
                        // remains after three side borders, e.g. parent 400 wide with border 5
                        // gives (400 - 15) / 2 = 192.5.
                        layout.Children.Add(View,
                            Constraint.Constant(borderWidth.Width),
                            Constraint.RelativeToParent(parent => parent.Height - Options.Height - borderWidth.Height),
                            Constraint.RelativeToParent(parent => (parent.Width - (borderWidth.Width * 3)) / 2),
                            Constraint.Constant(Options.Height));
                        break;
                    case FlyMenuPlacement.BottomRight:
                        // Right column: without Width it starts at half the parent plus half a
                        // border (400 / 2 + 2.5 = 202.5) and takes the same 192.5 width, leaving 5
                        // between the columns and 5 at the right edge; with Width it is
                        // right-aligned one border in from the edge.
                        layout.Children.Add(View,
                          Constraint.RelativeToParent(parent => { if (Options.Width != null) { return parent.Width - borderWidth.Width - (double)Options.Width; } else { return parent.Width / 2 + borderWidth.Width / 2; } }),
                          Constraint.RelativeToParent(parent => parent.Height - Options.Height - borderWidth.Height),
                          Constraint.RelativeToParent(parent => { if (Options.Width != null) { return (double)Options.Width; } else { return (parent.Width - (borderWidth.Width * 3)) / 2; } }),
                          Constraint.Constant(Options.Height));
                        break;
                    default:
                        {
                            throw new Exception("Unknown FlyMenuPlacement");
                        }
                }

                // Raises the button above the content view and any items added earlier.
                layout.RaiseChild(View);

                // Fade and slide run together for 250 ms; the negative vertical offset lifts the
                // button to its place in the column.
                await Task.WhenAll(
                    View.FadeTo(1, 250),
                    View.TranslateTo(animateOffset.Width, animateOffset.Height, 250));
            }

            /// <summary>
            /// Reverses the animation back to no offset, then detaches the button from its
            /// RelativeLayout if it still has one.
            /// </summary>
            public async Task AnimateOutAsync()
            {
                await Task.WhenAll(
                    View.FadeTo(0, 250),
                    View.TranslateTo(0, 0, 250));

                var parent = View.Parent as RelativeLayout;
                if (parent != null)
                {
                    parent.Children.Remove(View);
                }
            }
        }

        /// <summary>
        /// Holds the items of both columns and the layout they are drawn into; each page creates
        /// one.
        /// </summary>
        private class FlyMenu
        {
            private List<FlyMenuItem> m_itemsLeft = new List<FlyMenuItem>();
            private List<FlyMenuItem> m_itemsRight = new List<FlyMenuItem>();

            private Size _borderSize;
            /// <summary>
            /// A new value only affects buttons placed by later SetFlyMenu calls; buttons already
            /// placed keep the margins their constraints captured.
            /// </summary>
            public Size BorderSize
            {
                get => _borderSize;
                set
                {
                    if (_borderSize != value)
                    {
                        _borderSize = value;
                    }
                }
            }
            private double _itemSpacing;
            private double _itemHeight;

            private RelativeLayout m_layout;

            public FlyMenu(RelativeLayout layout, double itemHeight, Size borderSize, double itemSpacing)
            {
                m_layout = layout;
                _borderSize = borderSize;
                _itemSpacing = itemSpacing;
                _itemHeight = itemHeight;
            }

            /// <summary>
            /// Set while SetFlyMenu runs; another call polls it every 50 ms and goes ahead once it
            /// is cleared.
            /// </summary>
            bool FlyMenuLocked = false;

            public async Task SetFlyMenu(FlyMenuOptions[] optionsLeft, FlyMenuOptions[] optionsRight)
            {
                while (FlyMenuLocked)
                {
                    await Task.Delay(50);
                }

                FlyMenuLocked = true;

                // Awaited first so both lists are empty before the new items are added.
                await ClearFlyMenu();

                List<Task> tasks = new List<Task>();

                if (optionsLeft != null)
                {
                    foreach (FlyMenuOptions options in optionsLeft) {
                        // An unset Height takes the default item height; the caller's options
                        // object is changed in place, so reusing it keeps that height.
                        if (options.Height == 0) {
                            options.Height = _itemHeight;
                        }
                        m_itemsLeft.Add(new FlyMenuItem(options));
                    }

                    // Offsets step by the default item height plus spacing, whatever each option's
                    // own Height is: with 48 and 10 the items slide to 0, -58 and -116, so the
                    // first option sits at the bottom.
                    double leftSideY = 0;
                    foreach (FlyMenuItem menuItem in m_itemsLeft)
                    {
                        tasks.Add(menuItem.AnimateInAsync(m_layout, new Size(0, leftSideY), FlyMenuPlacement.BottomLeft, _borderSize));
                        leftSideY -= (_itemHeight + _itemSpacing);
                    }
                }

                if (optionsRight != null)
                {
                    foreach (FlyMenuOptions options in optionsRight)
                    {
                        // In this column, heights at or below float.Epsilon count as unset.
                        if(options.Height <= float.Epsilon) {
                            options.Height = _itemHeight;
                        }
                        m_itemsRight.Add(new FlyMenuItem(options));
                    }

                    double rightSideY = 0;
                    foreach (FlyMenuItem menuItem in m_itemsRight)
                    {
                        tasks.Add(menuItem.AnimateInAsync(m_layout, new Size(0, rightSideY), FlyMenuPlacement.BottomRight, _borderSize));
                        rightSideY -= (_itemHeight + _itemSpacing);
                    }
                }

                // The animations of both columns run together, and the busy flag is cleared only
                // after all of them finish.
                await Task.WhenAll(tasks);

                FlyMenuLocked = false;
            }

            /// <summary>
            /// Animates all current items out in parallel, then empties both lists; with no items
            /// it completes at once. It does not check or set the busy flag.
            /// </summary>
            public async Task ClearFlyMenu()
            {
                List<Task> tasks = new List<Task>();
                foreach (FlyMenuItem menuItem in m_itemsLeft)
                {
                    tasks.Add(menuItem.AnimateOutAsync());
                }

                foreach (FlyMenuItem menuItem in m_itemsRight)
                {
                    tasks.Add(menuItem.AnimateOutAsync());
                }

                await Task.WhenAll(tasks);

                m_itemsLeft.Clear();
                m_itemsRight.Clear();
            }
        }


        /// <summary>
        /// The page's real root; the content view and the menu buttons are both its children.
        /// </summary>
        RelativeLayout m_contentLayout;

        public double FlyMenuBottomOffset { get; set; }

        View m_contentView;
        FlyMenu m_flyMenu;

        /// <summary>
        /// Hides the page's BackgroundColor so one assignment colours both the page and the layout;
        /// the getter reads the layout's colour.
        /// </summary>
        public new Color BackgroundColor
        {
            get => m_contentLayout.BackgroundColor;
            set
            {
                base.BackgroundColor = value;
                m_contentLayout.BackgroundColor = value;
            }
        }

        /// <summary>
        /// Setting this removes the old view from the layout and adds the new one, constrained to
        /// fill the layout; assigning null only removes.
        /// </summary>
        public new View Content
        {
            get => m_contentView;
            set
            {
                if (m_contentView != null)
                {
                    if (m_contentLayout.Children.Contains(m_contentView))
                    {
                        m_contentLayout.Children.Remove(m_contentView);
                    }
                }

                m_contentView = value;
                if (m_contentView != null)
                {
                    m_contentLayout.Children.Add(m_contentView,
                        Constraint.Constant(0),
                        Constraint.Constant(0),
                        Constraint.RelativeToParent(arg => arg.Width),
                        Constraint.RelativeToParent(arg => arg.Height));
                }
            }
        }

        public ExtendedContentPage()
        {
            m_contentLayout = new RelativeLayout
            {
                Padding = new Thickness(0),
            };

            // The base page only ever holds the layout; subclasses see the hiding Content property
            // instead.
            base.Content = m_contentLayout;

            // On models whose name contains "iPhone X" the bottom border is 20 instead of 5, so
            // the menu sits higher; item height 48 and spacing 10 are the same either way.
            if (App.Model.Contains("iPhone X"))
            {
                m_flyMenu = new FlyMenu(m_contentLayout, 48, new Size(5, 20), 10);
            }
            else
            {
                m_flyMenu = new FlyMenu(m_contentLayout, 48, new Size(5, 5), 10);
            }
        }

        public async Task SetFlyMenu(FlyMenuOptions[] optionsLeft, FlyMenuOptions[] optionsRight)
        {
            // Completes once the new buttons have finished animating in.
            await m_flyMenu.SetFlyMenu(optionsLeft, optionsRight);
        }

        public async Task ClearFlyMenu()
        {
            await m_flyMenu.ClearFlyMenu();
        }

        protected bool IsOnModalStack()
        {
            return Navigation.ModalStack.Contains(this);
        }

        protected bool IsOnNavStack()
        {
            return Navigation.NavigationStack.Contains(this);
        }

        /// <summary>
        /// Pops modal pages until this page is no longer on the modal stack, so any pages above it
        /// are popped first; if it is not on the stack, nothing happens.
        /// </summary>
        public async Task SafeModalPop()
        {
            while (Navigation.ModalStack.Contains(this))
            {
                await Navigation.PopModalAsync();
            }
        }

        /// <summary>
        /// Same as SafeModalPop, for the navigation stack.
        /// </summary>
        public async Task SafeNavPop()
        {
            while (Navigation.NavigationStack.Contains(this))
            {
                await Navigation.PopAsync();
            }
        }

        /// <summary>
        /// Raises OnNavigationPopped with null arguments whenever the parent becomes null, which
        /// covers any removal, not only a pop.
        /// </summary>
        protected override void OnParentSet()
        {
            base.OnParentSet();

            if (Parent == null)
            {
                if (OnNavigationPopped != null)
                {
                    OnNavigationPopped(this, null);
                }
            }
        }

        public event EventHandler OnNavigationPopped;
        /// <summary>
        /// Raised only when a subclass calls RaiseDismisalRequest.
        /// </summary>
        public event EventHandler<DismisalReason> OnDismisalRequested;

        protected override void OnAppearing()
        {
            base.OnAppearing();
            AppDebug.Screen(GetType().Name, Title);
            AppDebug.Info("{0}:OnAppearing", GetType().Name);
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
        }

        protected void RaiseDismisalRequest(DismisalReason reason)
        {
            // The request is logged with the full type name before handlers run, so it is logged
            // even when no handler is attached.
            AppDebug.Info("{0}:RaiseDismisalRequest - {1}", this.GetType().FullName, reason);
            if (OnDismisalRequested != null)
            {
                OnDismisalRequested(this, reason);
            }
        }

        /// <summary>
        /// True only when this page is the last entry of the modal stack; false when the stack is
        /// empty.
        /// </summary>
        public bool IsTopOfModalStack
        {
            get
            {
                var stackCount = Navigation.ModalStack.Count;
                if (stackCount > 0 && (Navigation.ModalStack[stackCount - 1] == this))
                    return true;
                return false;
            }
        }

        /// <summary>
        /// True only when this page is the last entry of the navigation stack; false when the stack
        /// is empty.
        /// </summary>
        public bool IsTopOfNavStack
        {
            get
            {
                var stackCount = Navigation.NavigationStack.Count;
                if (stackCount > 0 && (Navigation.NavigationStack[stackCount - 1] == this))
                    return true;
                return false;
            }
        }
    }
}
