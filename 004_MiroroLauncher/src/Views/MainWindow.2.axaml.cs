using Miroro.Launcher.ViewModels;
using Miroro.Launcher.Services;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;

namespace Miroro.Launcher.Views
{
    public partial class MainWindow : Window
    {
        private void WireLoginHoverControls()
        {
            _loginButton = this.FindControl<Button>("LoginButton");
            _createAccountButton = this.FindControl<Button>("CreateAccountButton");
            _forgotPasswordButton = this.FindControl<Button>("ForgotPasswordButton");

            // FindControl gives null when no control has that name, so a button missing from the
            // markup is simply left unstyled.
            if (_loginButton != null)
            {
                _loginButton.PointerEntered += (_, _) => ApplyPrimaryButtonState(_loginButton, "hover");
                _loginButton.PointerExited += (_, _) => ApplyPrimaryButtonState(_loginButton, "normal");
                // Pressed replaces the hover colours for as long as the pointer is held down.
                _loginButton.PointerPressed += (_, _) => ApplyPrimaryButtonState(_loginButton, "pressed");
                // A release outside the button goes back to normal rather than hover, so the
                // button is not left highlighted after the pointer has moved away.
                _loginButton.PointerReleased += (_, _) => ApplyPrimaryButtonState(_loginButton, _loginButton.IsPointerOver ? "hover" : "normal");
                _loginButton.GotFocus += (_, _) => ApplyPrimaryButtonState(_loginButton, "focus");
                // Leaving focus goes back to hover or normal depending on where the pointer is
                // now, not on the state before focus.
                _loginButton.LostFocus += (_, _) => ApplyPrimaryButtonState(_loginButton, _loginButton.IsPointerOver ? "hover" : "normal");
                // Sets the normal colours once at wiring time, so the button looks right before
                // any pointer or focus event arrives.
                ApplyPrimaryButtonState(_loginButton, "normal");
            }

            if (_createAccountButton != null)
            {
                // The link buttons follow the same event rules as the login button but use the
                // link colour set.
                _createAccountButton.PointerEntered += (_, _) => ApplyLinkButtonState(_createAccountButton, "hover");
                _createAccountButton.PointerExited += (_, _) => ApplyLinkButtonState(_createAccountButton, "normal");
                _createAccountButton.PointerPressed += (_, _) => ApplyLinkButtonState(_createAccountButton, "pressed");
                _createAccountButton.PointerReleased += (_, _) => ApplyLinkButtonState(_createAccountButton, _createAccountButton.IsPointerOver ? "hover" : "normal");
                _createAccountButton.GotFocus += (_, _) => ApplyLinkButtonState(_createAccountButton, "focus");
                _createAccountButton.LostFocus += (_, _) => ApplyLinkButtonState(_createAccountButton, _createAccountButton.IsPointerOver ? "hover" : "normal");
                ApplyLinkButtonState(_createAccountButton, "normal");
            }

            if (_forgotPasswordButton != null)
            {
                _forgotPasswordButton.PointerEntered += (_, _) => ApplyLinkButtonState(_forgotPasswordButton, "hover");
                _forgotPasswordButton.PointerExited += (_, _) => ApplyLinkButtonState(_forgotPasswordButton, "normal");
                _forgotPasswordButton.PointerPressed += (_, _) => ApplyLinkButtonState(_forgotPasswordButton, "pressed");
                _forgotPasswordButton.PointerReleased += (_, _) => ApplyLinkButtonState(_forgotPasswordButton, _forgotPasswordButton.IsPointerOver ? "hover" : "normal");
                _forgotPasswordButton.GotFocus += (_, _) => ApplyLinkButtonState(_forgotPasswordButton, "focus");
                _forgotPasswordButton.LostFocus += (_, _) => ApplyLinkButtonState(_forgotPasswordButton, _forgotPasswordButton.IsPointerOver ? "hover" : "normal");
                ApplyLinkButtonState(_forgotPasswordButton, "normal");
            }
        }

        /// <summary>
        /// Any state string other than the four named ones, including "normal", gets the default
        /// colours. In the focus state only the border differs from normal.
        /// </summary>
        private static void ApplyPrimaryButtonState(Button button, string state)
        {
            switch (state)
            {
                case "hover":
                    button.Background = new SolidColorBrush(Color.Parse("#BDE653"));
                    button.Foreground = new SolidColorBrush(Color.Parse("#071006"));
                    button.BorderBrush = new SolidColorBrush(Color.Parse("#BDE653"));
                    break;
                case "pressed":
                    button.Background = new SolidColorBrush(Color.Parse("#94B82F"));
                    button.Foreground = new SolidColorBrush(Color.Parse("#071006"));
                    button.BorderBrush = new SolidColorBrush(Color.Parse("#94B82F"));
                    break;
                case "focus":
                    button.Background = new SolidColorBrush(Color.Parse("#A9CF3B"));
                    button.Foreground = new SolidColorBrush(Color.Parse("#071006"));
                    button.BorderBrush = new SolidColorBrush(Color.Parse("#D4F06B"));
                    break;
                case "disabled":
                    button.Background = new SolidColorBrush(Color.Parse("#52652B"));
                    button.Foreground = new SolidColorBrush(Color.Parse("#D8E6B9"));
                    button.BorderBrush = new SolidColorBrush(Color.Parse("#52652B"));
                    break;
                default:
                    button.Background = new SolidColorBrush(Color.Parse("#A9CF3B"));
                    button.Foreground = new SolidColorBrush(Color.Parse("#071006"));
                    button.BorderBrush = new SolidColorBrush(Color.Parse("#A9CF3B"));
                    break;
            }
        }

        /// <summary>
        /// Link buttons have a fully transparent background and border in the normal and disabled
        /// states, so only the text shows. Hover, pressed and focus share one dark background and
        /// change only the text colour.
        /// </summary>
        private static void ApplyLinkButtonState(Button button, string state)
        {
            switch (state)
            {
                case "hover":
                    button.Background = new SolidColorBrush(Color.Parse("#10151D"));
                    button.Foreground = new SolidColorBrush(Color.Parse("#D8F27A"));
                    button.BorderBrush = new SolidColorBrush(Color.Parse("#10151D"));
                    break;
                case "pressed":
                    button.Background = new SolidColorBrush(Color.Parse("#10151D"));
                    button.Foreground = new SolidColorBrush(Color.Parse("#DDEB8A"));
                    button.BorderBrush = new SolidColorBrush(Color.Parse("#10151D"));
                    break;
                case "focus":
                    button.Background = new SolidColorBrush(Color.Parse("#10151D"));
                    button.Foreground = new SolidColorBrush(Color.Parse("#A9CF3B"));
                    button.BorderBrush = new SolidColorBrush(Color.Parse("#10151D"));
                    break;
                case "disabled":
                    button.Background = new SolidColorBrush(Color.Parse("#00000000"));
                    button.Foreground = new SolidColorBrush(Color.Parse("#78838F"));
                    button.BorderBrush = new SolidColorBrush(Color.Parse("#00000000"));
                    break;
                default:
                    button.Background = new SolidColorBrush(Color.Parse("#00000000"));
                    button.Foreground = new SolidColorBrush(Color.Parse("#A9CF3B"));
                    button.BorderBrush = new SolidColorBrush(Color.Parse("#00000000"));
                    break;
            }
        }
    }
}
