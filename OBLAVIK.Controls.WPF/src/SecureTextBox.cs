using System.Windows.Controls;

namespace OBLAVIK.Controls.WPF
{
    /// <summary>
    /// A password entry box: the text is shown masked, and InternalPassword holds it in plain form
    /// for the window's code. A value set on InternalPassword from code is shown once
    /// SetDataToInternalControls is called.
    /// </summary>
    public class SecureTextBox : ContentControl
    {
        private readonly PasswordBox passwordBox = new PasswordBox();
        private bool updating;

        public string InternalPassword { get; set; }

        public SecureTextBox()
        {
            Content = passwordBox;
            passwordBox.PasswordChanged += (s, e) =>
            {
                if (!updating)
                {
                    InternalPassword = passwordBox.Password;
                }
            };
            Loaded += (s, e) => SetDataToInternalControls();
        }

        public void SetDataToInternalControls()
        {
            updating = true;
            passwordBox.Password = InternalPassword ?? string.Empty;
            updating = false;
        }
    }
}
