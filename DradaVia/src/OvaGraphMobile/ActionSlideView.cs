/*
 * Builds a card-style view that stacks four layers in a RelativeLayout: a full-size image, a 25%
 * black dimming box, a translucent banner, and an activity indicator on top. The banner holds a
 * text label and any extra views, framed by two thin accent bars. Each bindable property's change
 * callback copies the new value onto the matching CLR property. That property reads and writes a
 * child control directly, so the children must exist before any property is set. ViewList is the
 * only property that keeps its own field, and setting it rebuilds the banner's contents.
 */
using DradaVia.OvaGraphMobile;
using FFImageLoading.Forms;
using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace DradaVia.OvaGraphMobile
{
    public class ActionSlideView : ContentView
    {
        /// <summary>
        /// Each change callback casts the bindable back to ActionSlideView and assigns the CLR
        /// property, so a binding reaches the child control only through the setter. Setting the
        /// CLR property in code updates the control but not the BindableProperty's stored value.
        /// </summary>
        public static BindableProperty BusyProperty =
            BindableProperty.Create("Busy", typeof(Boolean), typeof(ActionSlideView), false, BindingMode.OneWay, null, null, (bindable, oldValue, newValue) => { (bindable as ActionSlideView).Busy = (Boolean)newValue; });

        public static BindableProperty TextProperty =
            BindableProperty.Create("Text", typeof(string), typeof(ActionSlideView), null, BindingMode.OneWay, null, null, (bindable, oldValue, newValue) => { (bindable as ActionSlideView).Text = (string)newValue; });

        public static BindableProperty ViewListProperty =
            BindableProperty.Create("ViewList", typeof(List<View>), typeof(ActionSlideView), null, BindingMode.OneWay, null, null, (bindable, oldValue, newValue) => { (bindable as ActionSlideView).ViewList = (List<View>)newValue; });
        public static BindableProperty AccentColorProperty =
            BindableProperty.Create("AccentColor", typeof(Color), typeof(ActionSlideView), Color.Default, BindingMode.OneWay, null, null, (bindable, oldValue, newValue) => { (bindable as ActionSlideView).AccentColor = (Color)newValue; });

        /// <summary>
        /// The default comes from the palette once, when the static field is initialized, not each
        /// time a view is created.
        /// </summary>
        public static BindableProperty BannerBackgroundColorProperty =
            BindableProperty.Create("BannerBackgroundColor", typeof(Color), typeof(ActionSlideView), ColorPalette.GetCurrentColor(ColorType.ContentBackground), BindingMode.OneWay, null, null, (bindable, oldValue, newValue) => { (bindable as ActionSlideView).BannerBackgroundColor = (Color)newValue; });

        public static BindableProperty ImageSourceProperty =
            BindableProperty.Create("ImageSource", typeof(ImageSource), typeof(ActionSlideView), null, BindingMode.OneWay, null, null, (bindable, oldValue, newValue) => { (bindable as ActionSlideView).ImageSource = (ImageSource)newValue; });

        /// <summary>
        /// Holds the last list given to ViewList. The banner is rebuilt only when the property is
        /// assigned, so adding items to this list afterwards changes nothing on screen.
        /// </summary>
        List<View> m_viewList;
        CachedImage m_image;
        Label m_title, m_label;
        BoxView m_headBox, m_footBox;
        StackLayout m_contentStack, m_itemStack;
        ActivityIndicator m_activity;

        #region Properties

        /// <summary>
        /// Busy reports the indicator's visibility. The indicator is created with IsRunning already
        /// true, so making it visible is enough to show it spinning.
        /// </summary>
        public Boolean Busy
        {
            get
            {
                return m_activity.IsVisible;
            }
            set
            {
                m_activity.IsVisible = value;
                m_activity.IsEnabled = value;
            }
        }

        public String Text
        {
            get
            {
                return m_label.Text;
            }
            set
            {
                m_label.Text = value;
            }
        }

        public List<View> ViewList
        {
            get
            {
                return m_viewList;
            }
            set
            {
                // Clearing and then re-adding m_label keeps the text label first in the stack.
                // Views follow in list order. A null list leaves only the label, and null entries
                // are skipped, so a list of [a, null, b] yields label, a, b.
                m_viewList = value;

                m_itemStack.Children.Clear();
                m_itemStack.Children.Add(m_label);

                if (m_viewList != null)
                {
                    foreach (View view in m_viewList)
                    {
                        if (view != null)
                        {
                            m_itemStack.Children.Add(view);
                        }
                    }
                }

            }
        }

        /// <summary>
        /// Both accent bars are set to the same color, and the getter reads only the head bar.
        /// </summary>
        public Color AccentColor
        {
            get
            {
                return m_headBox.BackgroundColor;
            }
            set
            {
                m_headBox.BackgroundColor = value;
                m_footBox.BackgroundColor = value;
            }
        }

        /// <summary>
        /// Setting this replaces the 60% black the constructor gives the banner.
        /// </summary>
        public Color BannerBackgroundColor
        {
            get
            {
                return m_contentStack.BackgroundColor;

            }
            set
            {
                m_contentStack.BackgroundColor = value;
            }
        }

        public ImageSource ImageSource
        {
            get
            {
                return m_image.Source;
            }
            set
            {
                m_image.Source = value;
            }
        }
        #endregion


        /// <summary>
        /// Every child control is created here before Content is assigned, because every property
        /// accessor dereferences one of them.
        /// </summary>
        public ActionSlideView()
        {

            m_title = new Label
            {
                Text = "title",
                FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)),
                TextColor = Color.White,
                HorizontalTextAlignment = TextAlignment.Center,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand
            };

            // The margin puts 25 units above and below the text. Together with the minimum height,
            // this keeps the banner from collapsing when Text is empty and ViewList adds nothing.
            m_label = new Label
            {
                Margin = new Thickness(0, 25),
                MinimumHeightRequest = 100,
                TextColor = ColorPalette.OffWhite,
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                FontAttributes = FontAttributes.Bold,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.EndAndExpand
            };

            // AspectFill scales the image to cover the whole view, which may crop its edges.
            m_image = new CachedImage { Aspect = Aspect.AspectFill };

            m_activity = new ActivityIndicator { IsVisible = false, IsRunning = true };

            // Both bars are 2 units tall and transparent until AccentColor sets them.
            m_headBox = new BoxView
            {
                BackgroundColor = Color.Transparent,
                HeightRequest = 2
            };

            m_footBox = new BoxView
            {
                BackgroundColor = Color.Transparent,
                HeightRequest = 2
            };

            m_itemStack = new StackLayout
            {
                Padding = new Thickness(10, 10),
                Spacing = 10,
                Children = { m_label }
            };

            // The banner stacks the head bar, the items and the foot bar with no spacing, so the
            // bars sit flush against the content.
            m_contentStack = new StackLayout
            {
                VerticalOptions = LayoutOptions.EndAndExpand,
                Padding = new Thickness(0),
                Spacing =0,
                BackgroundColor = Color.FromRgba(0,0,0,.6),
                Children= { m_headBox, m_itemStack,m_footBox }
            };


            // Later children draw over earlier ones, so the indicator sits above everything. The
            // image, the dim box and the indicator fill the parent. The banner starts at the top
            // and is 95% of the parent's height, so with a 400-unit-high parent it is 380 high and
            // the bottom 20 shows only the image and the dim box.
            Content = new RelativeLayout
            {
                Children = {
                    {
                        m_image,
                        Constraint.RelativeToParent(parent => { return 0; }),
                        Constraint.RelativeToParent(parent => { return 0; }),
                        Constraint.RelativeToParent(parent => { return parent.Width; } ),
                        Constraint.RelativeToParent(parent => { return parent.Height; } )
                    },
                    {
                        new BoxView
                        {
                            // This box is 25% black and sits between the image and the banner,
                            // darkening the whole image.
                            BackgroundColor =   Color.FromRgba(0,0,0,.25)
                        },
                        Constraint.RelativeToParent(parent => { return 0; }),
                        Constraint.RelativeToParent(parent => { return 0; }),
                        Constraint.RelativeToParent(parent => { return parent.Width; } ),
                        Constraint.RelativeToParent(parent => { return parent.Height; } )
                    },
                    {
                        m_contentStack,
                        Constraint.RelativeToParent(parent => { return 0; }),
                        Constraint.RelativeToParent(parent => { return 0; }),
                        Constraint.RelativeToParent(parent => { return parent.Width; } ),
                        Constraint.RelativeToParent(parent => { return parent.Height*.95; } )
                    },
                    {
                        m_activity,
                        Constraint.RelativeToParent(parent => { return 0; }),
                        Constraint.RelativeToParent(parent => { return 0; }),
                        Constraint.RelativeToParent(parent => { return parent.Width; } ),
                        Constraint.RelativeToParent(parent => { return parent.Height; } )
                    }
                }
            };
        }
    }
}
