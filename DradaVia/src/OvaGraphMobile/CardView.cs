/*
 * Draws a rounded card: a header label over a diagonal gradient sits above a body stack that shows
 * the View of each CardItem in Items, inside a 1-unit border, with colours read from ColorPalette
 * once at construction. Assigning Items clears the body, adds each item's view in collection order
 * and moves the CollectionChanged subscription from the old collection to the new one. After that,
 * Add events insert new views at the reported index and every other change rebuilds the body. Text
 * and TextColor pass through to the header label, and the bindable properties forward bound values
 * to them and to Items.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using Xamarin.Forms;

namespace DradaVia.OvaGraphMobile
{
    /// <summary>
    /// Pairs the view shown in the card body with an arbitrary object; CardView reads only View.
    /// </summary>
    public class CardItem
    {
        public View View { get; set; }
        public object User { get; set; }

        public CardItem ()
        {
        }
    }

    public class CardView : Frame
    {
        public string Text {
            // Null label text, for example after Text has been set to null, reads back as null.
            get { return m_label.Text?.TrimEnd (); }
            set { m_label.Text = value; }
        }
        public Color TextColor {
            get { return m_label.TextColor; }
            set { m_label.TextColor = value; }
        }
        /// <summary>
        /// Reassigning the same collection does nothing. Setting null clears the body and
        /// unsubscribes. Setting a new collection clears the body first, so views left from the old
        /// collection or from the constructor are removed.
        /// </summary>
        public ObservableCollection<CardItem> Items {
            get => _items;
            set {
                if (_items != value) {
                    ClearItems ();
                    if (_items != null)
                        _items.CollectionChanged -= _items_CollectionChanged;
                    _items = value;
                    if (_items != null) {
                        AddItems (_items);
                        _items.CollectionChanged += _items_CollectionChanged;
                    }
                }
            }
        }
        void _items_CollectionChanged (object sender, NotifyCollectionChangedEventArgs e)
        {
            // Add is mirrored into the stack in place. Remove, Replace, Move and Reset rebuild the
            // views from the collection.
            switch (e.Action) {
            case NotifyCollectionChangedAction.Add:
                // NewStartingIndex is -1 when the source gives no position, and AddItems then
                // appends instead of inserting.
                AddItems (e.NewItems, e.NewStartingIndex);
                break;

            case NotifyCollectionChangedAction.Remove:
            case NotifyCollectionChangedAction.Replace:
            case NotifyCollectionChangedAction.Move:
            case NotifyCollectionChangedAction.Reset:
                // Example: removing the middle item of three clears all three views and adds back
                // the two that remain.
                ClearItems ();
                AddItems (_items);
                break;
            }
        }
        /// <summary>
        /// A non-negative idx is advanced per item so a batch keeps its order: two items reported
        /// at index 3 go to positions 3 and 4. With -1, every item is appended.
        /// </summary>
        void AddItems (System.Collections.IList Items, int idx)
        {
            foreach (var i in Items) {
                var l = i as CardItem;
                AddViewToList (l.View, idx);
                if (idx >= 0)
                    idx++;
            }
        }
        void AddItems (IEnumerable<object> Items, int idx)
        {
            foreach (var i in Items) {
                var l = i as CardItem;
                AddViewToList (l.View, idx);
                if (idx >= 0)
                    idx++;
            }
        }
        void AddItems (IEnumerable<CardItem> Items, int idx = -1)
        {
            foreach (var l in Items) {
                AddViewToList (l.View, idx);
                if (idx >= 0)
                    idx++;
            }
        }
        void AddItem (CardItem item, int idx = -1)
        {
            AddViewToList (item.View, idx);
        }
        void ClearItems ()
        {
            MainStack.Children.Clear ();
        }
        /// <summary>
        /// Views added directly are not in Items. The next Items assignment or non-Add change
        /// removes them, and they shift the positions at which later Add events insert.
        /// </summary>
        public void AddViewToList (View view, int idx = -1)
        {
            if (idx >= 0)
                MainStack.Children.Insert (idx, view);
            else
                MainStack.Children.Add (view);
        }
        public static BindableProperty TextProperty = BindableProperty.Create (
            propertyName: "Text",
            returnType: typeof (string),
            declaringType: typeof (CardView),
            defaultValue: null,
            defaultBindingMode: BindingMode.TwoWay,
            propertyChanging: (bindable, oldValue, newValue) => {
                var cell = bindable as CardView;
                cell.Text = (string) newValue;
            });
        public static BindableProperty TextColorProperty = BindableProperty.Create (
            propertyName: "TextColor",
            returnType: typeof (Color),
            declaringType: typeof (CardView),
            defaultValue: Color.Default,
            defaultBindingMode: BindingMode.TwoWay,
            propertyChanging: (bindable, oldValue, newValue) => {
                var cell = bindable as CardView;
                cell.TextColor = (Color) newValue;
            });
        /// <summary>
        /// Forwards to the Items setter, which does the clearing, filling and subscription swap.
        /// </summary>
        public static BindableProperty ItemsProperty = BindableProperty.Create (
            propertyName: "Items",
            returnType: typeof (ObservableCollection<CardItem>),
            declaringType: typeof (CardView),
            defaultValue: null,
            defaultBindingMode: BindingMode.TwoWay,
            propertyChanging: (bindable, oldValue, newValue) => {
                var cell = bindable as CardView;
                cell.Items = (ObservableCollection<CardItem>) newValue;
            });

        Label m_label;
        ObservableCollection<CardItem> _items;
        StackLayout MainStack;
        public CardView ()
        {
            // Starts with Text "User" while TextProperty's default is null. Text therefore reads
            // "User" before any binding, even though GetValue(TextProperty) returns null.
            m_label = new Label {
                Margin = 0,
                Padding = 5,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
                TextColor = ColorPalette.GetCurrentColor (ColorType.CardHeaderText),
                FontSize = Device.GetNamedSize (NamedSize.Medium, typeof (Label)),
                FontAttributes = FontAttributes.Bold,
                Text = "User"
            };
            // Runs diagonally from top-left to bottom-right: the full header colour at 0, 80% of
            // its alpha at 0.25, and full again at 0.5, with the last colour continuing to the
            // end.
            LinearGradientBrush background=new LinearGradientBrush()
            {
                StartPoint=new Point(0,0),
                EndPoint=new Point(1,1),
                GradientStops=new GradientStopCollection
                {
                    new GradientStop(ColorPalette.GetCurrentColor(ColorType.CardHeaderBackground),0.0f),
                    new GradientStop(ColorPalette.GetCurrentColor(ColorType.CardHeaderBackground).MultiplyAlpha(.8),0.25f),
                    new GradientStop(ColorPalette.GetCurrentColor(ColorType.CardHeaderBackground),0.5f)
                }
            };
            Margin = new Thickness (5, 0, 5, 5);
            // The 1-unit padding shows this frame's CardBorderColor background as the card
            // outline. The inner frame's radius of 4 is one less than this 5, matching that inset.
            Padding = new Thickness (1);
            CornerRadius = 5;
            IsClippedToBounds = true;
            HasShadow = false;
            BackgroundColor = ColorPalette.GetCurrentColor (ColorType.CardBorderColor);
            // The body frame's -1 margin and its inner frame's 1 margin cancel, so the rounded
            // body lines up with the stack's edges. MainStack is assigned inside this initializer,
            // so the initializer must come before any use of MainStack below.
            Frame v = new Frame
            {
                HasShadow = false,
                IsClippedToBounds = true,
                CornerRadius = 4,
                Margin = new Thickness (0),
                Padding = new Thickness (0, 0, 0, 0),
                Content = new StackLayout
                {
                    Margin = new Thickness (0),
                    Padding = new Thickness (0, 0, 0, 0),
                    Background = background,
                    IsClippedToBounds=true,
                    Children =
                    {
                        m_label,
                        new Frame
                        {
                            Margin=new Thickness(-1),
                            Padding = new Thickness(0,0,0,0),
                            HasShadow = false,
                            Content = new Frame
                            {
                                Margin = new Thickness (1),
                                Padding = new Thickness (0),
                                HasShadow = false,
                                CornerRadius=3,
                                BackgroundColor = ColorPalette.GetCurrentColor(ColorType.CardBodyBackground),
                                IsClippedToBounds = true,
                                Content = MainStack = new StackLayout()
                            }
                        }
                    }
                }
            };
            var favorite = new SwipeItem
            {
                Text = "Favorite",
                IconImageSource = "favorite.png",
                BackgroundColor=Color.LightGreen
            };

            var delete = new SwipeItem
            {
                Text = "Delete",
                IconImageSource = "delete.png",
                BackgroundColor=Color.LightPink
            };
            MainStack.Padding = 0;
            // These two fixed views stay in the body until Items is first set to a collection,
            // when the Items setter's ClearItems removes them.
            MainStack.Children.Add (new SwipeView { Content = new Label { Text = "First Label" },
                RightItems = new SwipeItems (new List<SwipeItem> { favorite, delete })
            });
            MainStack.Children.Add (new Label { Text = "Second Label" });

            Content = v;
            IsEnabled = false;
        }

        protected override void OnBindingContextChanged ()
        {
            base.OnBindingContextChanged ();
        }



    }
}
