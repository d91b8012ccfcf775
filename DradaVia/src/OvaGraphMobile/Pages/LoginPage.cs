/*
 * Builds a page that switches between a login form and an account-creation form by clearing one
 * StackLayout and refilling it from a fixed set of controls created once in the constructor. Every
 * entry's focus events slide that layout up so the focused field sits near the top quarter of the
 * page, and slide it back on unfocus. The shared action button gets a new command on each mode
 * switch, so pressing it runs the handler for the form that is shown. Both handlers mark empty
 * fields red, disable the buttons while the request runs, and on success save the user name and
 * credentials and raise an Accept dismissal; errors appear in an alert listing the whole
 * inner-exception chain.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using DradaVia.MobileAdapter;
using DradaVia.OvaGraphApi;
using DradaVia.OvaGraphApi.Models;
using DradaVia.Utils;
using Xamarin.Forms;

namespace DradaVia.OvaGraphMobile.Pages
{
    public class LoginPage : ExtendedContentPage
    {
        // user interface:

        ActivityIndicator m_activityIndicator;
        Label m_headerLabel;
        Label m_descLabel;
        Label m_modeLabel;
        PillButton m_actionButton;
        PillButton m_cancelButton;
        PillButton m_modeButton;
        PillButton m_forgotButton;
        Entry m_UserNameEntry;
        Entry m_PasswordEntry;
        Entry m_passwordVerifyEntry;
        Entry m_emailEntry;
        Entry m_firstNameEntry;
        Entry m_lastNameEntry;
        /// <summary>
        /// True while the create-account form is shown; only the two mode setups write it, at their
        /// end, and HandleModeCommand reads it to pick the opposite form.
        /// </summary>
        bool m_createUserMode;
        /// <summary>
        /// Root container of the page; its children are replaced on each mode switch, and it is the
        /// element the focus handlers translate.
        /// </summary>
        StackLayout m_layout;


        /// <summary>
        /// Adds up the Y of the focused element and of each ancestor, up to and including this
        /// page, to get its offset within the page. If that offset is below the first quarter of
        /// the page height, the layout slides up by the excess so the field lands on the quarter
        /// line. Example: page height 800 and a field at 500 give a quarter of 200, so the layout
        /// moves to -300 over 250 ms.
        /// </summary>
        async void HandleFocused(object sender, FocusEventArgs e)
        {
            //compute my absolute Y

            var y = 0.0;
            var visual = sender as VisualElement;
            while (visual != null)
            {
                y += visual.Y;

                // Stopping at the page keeps the offsets of anything above it out of the sum; if
                // the page is not an ancestor, the loop ends when Parent is no longer a
                // VisualElement.
                if (visual == this)
                {
                    visual = null;
                }
                else
                {
                    visual = visual.Parent as VisualElement;
                }
            }

            // Y is the layout position and does not include TranslationY, so the offset is the
            // same whether or not the layout is already slid up. Fields in the top quarter leave
            // it where it is.
            if (y > this.Height / 4)
            {
                y -= this.Height / 4;

                await m_layout.TranslateTo(0, -y, 250, Easing.CubicOut);
            }
        }

        /// <summary>
        /// Returns the layout to offset 0 over 250 ms with an ease-in curve, undoing whatever
        /// HandleFocused moved.
        /// </summary>
        async void HandleUnfocused(object sender, FocusEventArgs e)
        {
            await m_layout.TranslateTo(0, 0, 250, Easing.CubicIn);
        }

        /// <summary>
        /// Creates every control once and sets the root content. The Children list given to
        /// m_layout below is replaced straight away, because SetupLoginMode clears it and builds
        /// the login form.
        /// </summary>
        public LoginPage()
        {
            this.Title = "Login/Signup";

            this.BackgroundColor = ColorPalette.GetCurrentColor(ColorType.WindowBackground);

            m_activityIndicator = new ActivityIndicator()
            {
                Color = ColorPalette.GetCurrentColor(ColorType.CellDivider),
                IsRunning = true,
                IsVisible = false
            };

            // controls

            m_createUserMode = false;

            // Filled with the saved user name, which is also the key for the stored-password
            // lookup at the end of the constructor.
            m_UserNameEntry = new Entry()
            {
                TextColor = ColorPalette.GetCurrentColor(ColorType.CellActionText),
                PlaceholderColor = ColorPalette.CellInactiveText,
                BackgroundColor = ColorPalette.GetCurrentColor(ColorType.CellActionBackground),
                Text = AppSettings.OvaGraph.UserName,
                Placeholder = "Enter Username",
                Keyboard = Keyboard.Create(KeyboardFlags.None)
            };

            // Every entry shares these two handlers, so whichever field gains focus, the whole
            // layout is moved to suit it.
            m_UserNameEntry.Focused += HandleFocused;
            m_UserNameEntry.Unfocused += HandleUnfocused;

            m_PasswordEntry = new Entry()
            {
                TextColor = ColorPalette.GetCurrentColor(ColorType.CellActionText),
                PlaceholderColor = ColorPalette.CellInactiveText,
                BackgroundColor = ColorPalette.GetCurrentColor(ColorType.CellActionBackground),
                Placeholder = "Enter Password",
                IsPassword = true,
            };

            m_PasswordEntry.Focused += HandleFocused;
            m_PasswordEntry.Unfocused += HandleUnfocused;

            m_passwordVerifyEntry = new Entry()
            {
                TextColor = ColorPalette.GetCurrentColor(ColorType.CellActionText),
                PlaceholderColor = ColorPalette.CellInactiveText,
                BackgroundColor = ColorPalette.GetCurrentColor(ColorType.CellActionBackground),
                Placeholder = "Verify Password",
                IsPassword = true,
            };

            m_passwordVerifyEntry.Focused += HandleFocused;
            m_passwordVerifyEntry.Unfocused += HandleUnfocused;

            m_emailEntry = new Entry()
            {
                TextColor = ColorPalette.GetCurrentColor(ColorType.CellActionText),
                PlaceholderColor = ColorPalette.CellInactiveText,
                BackgroundColor = ColorPalette.GetCurrentColor(ColorType.CellActionBackground),
                Placeholder = "Enter Email",
                Keyboard = Keyboard.Email,
                IsPassword = false,
            };

            m_emailEntry.Focused += HandleFocused;
            m_emailEntry.Unfocused += HandleUnfocused;

            m_firstNameEntry = new Entry()
            {
                TextColor = ColorPalette.GetCurrentColor(ColorType.CellActionText),
                PlaceholderColor = ColorPalette.CellInactiveText,
                BackgroundColor = ColorPalette.GetCurrentColor(ColorType.CellActionBackground),
                Placeholder = "Enter First Name",
                Keyboard = Keyboard.Text,
                IsPassword = false,
            };

            m_firstNameEntry.Focused += HandleFocused;
            m_firstNameEntry.Unfocused += HandleUnfocused;

            m_lastNameEntry = new Entry()
            {
                TextColor = ColorPalette.GetCurrentColor(ColorType.CellActionText),
                PlaceholderColor = ColorPalette.CellInactiveText,
                BackgroundColor = ColorPalette.GetCurrentColor(ColorType.CellActionBackground),
                Placeholder = "Enter Last Name",
                Keyboard = Keyboard.Text,
                IsPassword = false,
            };

            m_lastNameEntry.Focused += HandleFocused;
            m_lastNameEntry.Unfocused += HandleUnfocused;

            // Added only by SetupLoginMode. Its command logs an event and opens a fixed web
            // address through Xamarin.Essentials Launcher, which leaves the app.
            m_forgotButton = new PillButton
            {
                FontAttributes = FontAttributes.None,
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Button)),
                TextColor = ColorPalette.BlueLight,
                BackgroundColor = Color.Transparent,
                BorderColor = Color.Transparent,
                Text = "Forgot Password?",
                Command = new Command(async () => {
                    AppDebug.Event("app", "forgot_password");
                    await Xamarin.Essentials.Launcher.OpenAsync(new Uri("https://www.cyclechart.example/user/password"));
                })
            };

            // The text here is a placeholder and there is no command yet; each mode setup assigns
            // the real label and handler.
            m_actionButton = new PillButton()
            {
                Text = "Action Button",
            };

            m_cancelButton = new PillButton()
            {
                Text = "Cancel",
                Command = new Command(HandleCancelCommand)
            };

            // Its label is set by the mode setups; its command toggles between the two forms.
            m_modeButton = new PillButton()
            {
                Text = "Mode Button?",
                Command = new Command(HandleModeCommand)
            };

            m_headerLabel = new Label
            {
                Text = "Header Label",
                TextColor = ColorPalette.GetCurrentColor(ColorType.CellValueText),
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center
            };

            m_descLabel = new Label
            {
                Text = "Desc Label",
                TextColor = ColorPalette.GetCurrentColor(ColorType.CellValueText),
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center
            };

            m_modeLabel = new Label
            {
                Text = "Mode Label",
                TextColor = ColorPalette.GetCurrentColor(ColorType.CellValueText),
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center
            };

            m_layout = new StackLayout()
            {
                VerticalOptions = LayoutOptions.StartAndExpand,
                BackgroundColor = ColorPalette.GetCurrentColor(ColorType.ContentBackground),
                Padding = 10.0,
                Children =
                {
                    m_headerLabel,
                    new BoxView(){
                            HeightRequest = 2,
                            BackgroundColor = ColorPalette.GetCurrentColor(ColorType.CellDivider),
                    },
                    m_UserNameEntry,
                    m_PasswordEntry,
                    m_passwordVerifyEntry,
                    m_emailEntry,
                    new BoxView(){
                            HeightRequest = 1,
                            BackgroundColor = ColorPalette.GetCurrentColor(ColorType.CellDivider),
                    },
                    m_activityIndicator,
                    m_actionButton,
                    m_cancelButton,
                    new BoxView(){
                            HeightRequest = 2,
                            BackgroundColor = ColorPalette.GetCurrentColor(ColorType.CellDivider),
                    },
                    m_modeLabel,
                    m_modeButton
                }
            };

            this.Padding = new Thickness(0, 0);

            Content = m_layout;

            // v2 - login only....
            SetupLoginMode();
            m_UserNameEntry.Focus();
            // Fetches the stored password for the saved user name and writes it into the password
            // field when the lookup finishes. The continuation runs on the captured UI
            // synchronization context because the Entry must be updated on the UI thread.
            AppCredentials.LookupCredentials(AppSettings.OvaGraph.UserName).ContinueWith((arg)=>{
               m_PasswordEntry.Text = arg.Result; 
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Builds the login form: description, divider, user name and password, the Login, Cancel
        /// and Forgot buttons, another divider, then the prompt and button for switching to account
        /// creation.
        /// </summary>
        void SetupLoginMode()
        {
            // Clearing first matters because both modes reuse the same control instances. Text
            // typed in an entry survives a mode switch.
            m_layout.Children.Clear();

            m_descLabel.Text = "Login to your existing OvaGraph account for access to charting and community on your mobile device.";
            m_layout.Children.Add(m_descLabel);

            m_layout.Children.Add(new BoxView()
            {
                HeightRequest = 2,
                BackgroundColor = ColorPalette.GetCurrentColor(ColorType.CellDivider),
            });

            m_layout.Children.Add(m_UserNameEntry);
            m_layout.Children.Add(m_PasswordEntry);

            m_actionButton.Text = "Login";
            // A new Command replaces the create handler, so the action button now logs in.
            m_actionButton.Command = new Command(HandleLoginCommand);
            m_layout.Children.Add(m_actionButton);
            m_layout.Children.Add(m_cancelButton);
            m_layout.Children.Add(m_forgotButton);

            m_layout.Children.Add(new BoxView()
            {
                HeightRequest = 2,
                BackgroundColor = ColorPalette.GetCurrentColor(ColorType.CellDivider),
            });

            m_modeLabel.Text = "Don't have an account yet?";
            m_layout.Children.Add(m_modeLabel);
            m_modeButton.Text = "Create account here";
            m_layout.Children.Add(m_modeButton);

            m_createUserMode = false;
        }

        /// <summary>
        /// Follows the same pattern as SetupLoginMode, but adds the verify, email, first-name and
        /// last-name fields, points the action button at HandleCreateCommand and leaves out the
        /// forgot button.
        /// </summary>
        void SetupCreateMode()
        {
            m_layout.Children.Clear();

            m_descLabel.Text = "Create a free OvaGraph account, and get immediate access to charting and a vibrant helpful community.";
            m_layout.Children.Add(m_descLabel);

            m_layout.Children.Add(new BoxView()
            {
                HeightRequest = 2,
                BackgroundColor = ColorPalette.GetCurrentColor(ColorType.CellDivider),
            });

            m_layout.Children.Add(m_UserNameEntry);
            m_layout.Children.Add(m_PasswordEntry);
            m_layout.Children.Add(m_passwordVerifyEntry);
            m_layout.Children.Add(m_emailEntry);
            m_layout.Children.Add(m_firstNameEntry);
            m_layout.Children.Add(m_lastNameEntry);

            m_actionButton.Text = "Create Account";
            m_actionButton.Command = new Command(HandleCreateCommand);
            m_layout.Children.Add(m_actionButton);
            m_layout.Children.Add(m_cancelButton);

            m_layout.Children.Add(new BoxView()
            {
                HeightRequest = 2,
                BackgroundColor = ColorPalette.GetCurrentColor(ColorType.CellDivider),
            });

            m_modeLabel.Text = "Already have an account?";
            m_layout.Children.Add(m_modeLabel);
            m_modeButton.Text = "Login here";
            m_layout.Children.Add(m_modeButton);

            m_createUserMode = true;
        }

        /// <summary>
        /// Only calls the setup for the other form; the setup updates m_createUserMode.
        /// </summary>
        void HandleModeCommand(object o)
        {
            if (m_createUserMode)
            {
                SetupLoginMode();
            }
            else
            {
                SetupCreateMode();
            }
        }

        void HandleCancelCommand(object o)
        {
            RaiseDismisalRequest(DismisalReason.Cancel);
        }

        /// <summary>
        /// Checks all six create fields and only when every check passes calls CreateUserAsync.
        /// After creation it logs in through the same App.TryLoginIfNeeded path as
        /// HandleLoginCommand, then saves the user name and credentials and raises Accept. Unlike
        /// login, the input is not trimmed here.
        /// </summary>
        async void HandleCreateCommand(object o)
        {
            var allGood = true;
            // Fields marked on an earlier try go back to their normal colour first.
            m_UserNameEntry.BackgroundColor = m_PasswordEntry.BackgroundColor = m_passwordVerifyEntry.BackgroundColor = m_emailEntry.BackgroundColor =
                m_firstNameEntry.BackgroundColor = m_lastNameEntry.BackgroundColor = ColorPalette.GetCurrentColor(ColorType.CellActionBackground);

            if (string.IsNullOrEmpty(m_UserNameEntry.Text))
            {
                m_UserNameEntry.BackgroundColor = Color.Red;
                allGood = false;
            }

            if (string.IsNullOrEmpty(m_PasswordEntry.Text))
            {
                m_PasswordEntry.BackgroundColor = Color.Red;
                allGood = false;
            }

            if (string.IsNullOrEmpty(m_passwordVerifyEntry.Text))
            {
                m_passwordVerifyEntry.BackgroundColor = Color.Red;
                allGood = false;
            }

            // A mismatch marks both password fields red. For example, "abc" and "abd" fail here
            // even though neither is empty.
            if (m_passwordVerifyEntry.Text != m_PasswordEntry.Text)
            {
                m_PasswordEntry.BackgroundColor = Color.Red;
                m_passwordVerifyEntry.BackgroundColor = Color.Red;
                allGood = false;
            }

            if (string.IsNullOrEmpty(m_emailEntry.Text))
            {
                m_emailEntry.BackgroundColor = Color.Red;
                allGood = false;
            }

            if (string.IsNullOrEmpty(m_firstNameEntry.Text))
            {
                m_firstNameEntry.BackgroundColor = Color.Red;
                allGood = false;
            }

            if (string.IsNullOrEmpty(m_lastNameEntry.Text))
            {
                m_lastNameEntry.BackgroundColor = Color.Red;
                allGood = false;
            }

            if (allGood)
            {
                // The label is kept so it can be put back after the request. Disabling both the
                // action and mode buttons stops a second submit or a form switch while the call is
                // awaited.
                var originalText = m_actionButton.Text;
                m_actionButton.Text = "Creating Account...";
                m_actionButton.SetEnabled(false);
                m_modeButton.SetEnabled(false);

                try
                {
                    var ret = await OvaGraphRestInterface.CreateUserAsync(m_UserNameEntry.Text,
                                                                         m_PasswordEntry.Text,
                                                                         m_emailEntry.Text,
                                                                         m_firstNameEntry.Text,
                                                                         m_lastNameEntry.Text);

                    if (ret)
                    {

                        var user = m_UserNameEntry.Text;
                        var pass = m_PasswordEntry.Text;

                        // Creating the account does not sign the user in, so the same credentials
                        // go through the normal login.
                        var loginResult = await App.TryLoginIfNeeded(user, pass);

                        if (loginResult.Result == App.LoginResult.Success)
                        {
                            AppDebug.Event("app", "account_created");
                            AppSettings.OvaGraph.UserName = m_UserNameEntry.Text;
                            await AppCredentials.StoreCredentials(m_UserNameEntry.Text, m_PasswordEntry.Text);
                            RaiseDismisalRequest(DismisalReason.Accept);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Joins the top message with each nested InnerException message on its own
                    // line, so an exception with one inner exception produces a two-line alert.
                    var innerExMessage = new System.Text.StringBuilder();
                    innerExMessage.Append(ex.Message);

                    var inner = ex.InnerException;

                    while (inner != null)
                    {
                        innerExMessage.AppendLine();
                        innerExMessage.Append(inner.Message);
                        inner = inner.InnerException;
                    }

                    await DisplayAlert("Creating User Error", innerExMessage.ToString(), "Ok");
                }

                // Runs after every outcome of the request, including after a dismissal has been
                // raised, so the button label and enabled state are always restored.
                m_actionButton.Text = originalText;
                m_actionButton.SetEnabled(true);
                m_modeButton.SetEnabled(true);
            }
        }

        /// <summary>
        /// Trims both fields and writes the trimmed text back into the entries, checks that neither
        /// is empty, then calls App.TryLoginIfNeeded. A result other than Success is turned into an
        /// exception carrying its message, so the same catch block reports it.
        /// </summary>
        async void HandleLoginCommand(object o)
        {
            var allGood = true;
            // Fields marked on an earlier try go back to their normal colour first.
            m_UserNameEntry.BackgroundColor = m_PasswordEntry.BackgroundColor = ColorPalette.GetCurrentColor(ColorType.CellActionBackground);

            // Entry.Text can be null, so the check has to come before Trim. For example, " user1 "
            // becomes "user1", and a field holding only spaces becomes empty and fails the check
            // below.
            if (m_UserNameEntry.Text != null)
            {
                m_UserNameEntry.Text = m_UserNameEntry.Text.Trim();
            }

            if (m_PasswordEntry.Text != null)
            {
                m_PasswordEntry.Text = m_PasswordEntry.Text.Trim();
            }
            if (string.IsNullOrEmpty(m_UserNameEntry.Text))
            {
                m_UserNameEntry.BackgroundColor = Color.Red;
                allGood = false;
            }

            if (string.IsNullOrEmpty(m_PasswordEntry.Text))
            {
                m_PasswordEntry.BackgroundColor = Color.Red;
                allGood = false;
            }

            if (allGood)
            {
                var originalText = m_actionButton.Text;
                m_actionButton.Text = "Logging In...";
                m_actionButton.SetEnabled(false);
                m_modeButton.SetEnabled(false);

                try
                {
                    var user = m_UserNameEntry.Text;
                    var pass = m_PasswordEntry.Text;

                    var loginResult = await App.TryLoginIfNeeded(user, pass);

                    if (loginResult.Result == App.LoginResult.Success)
                    {
                        // The trimmed name becomes the saved default and the pair is stored under
                        // it; this is the name the constructor uses for its password lookup next
                        // time.
                        AppSettings.OvaGraph.UserName = m_UserNameEntry.Text;
                        await AppCredentials.StoreCredentials(m_UserNameEntry.Text, m_PasswordEntry.Text);
                        RaiseDismisalRequest(DismisalReason.Accept);
                    }
                    else
                    {
                        // Routes a failed login into the catch block, so its message is shown in
                        // the same alert as network or other errors.
                        throw new Exception(loginResult.Message);
                    }
                }
                catch (Exception ex)
                {
                    var innerExMessage = new System.Text.StringBuilder();
                    innerExMessage.Append(ex.Message);

                    var inner = ex.InnerException;

                    while (inner != null)
                    {
                        innerExMessage.AppendLine();
                        innerExMessage.Append(inner.Message);
                        inner = inner.InnerException;
                    }

                    await DisplayAlert("Login Error", innerExMessage.ToString(), "Ok");
                }

                m_actionButton.Text = originalText;
                m_actionButton.SetEnabled(true);
                m_modeButton.SetEnabled(true);
            }
        }

        void RaiseLoginCompleted(OvaGraphLoginInfo loginInfo)
        {
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
        }
    }
}
