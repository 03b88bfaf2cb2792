using System.Windows;
using System.Windows.Controls;

namespace OBLAVIK.Controls.WPF
{
    /// <summary>
    /// A password entry box: the text is shown masked, and InternalPassword holds it in plain form
    /// (bound two-way by default, so what is typed reaches the bound property). A value set on
    /// InternalPassword from code is shown once SetDataToInternalControls is called.
    /// </summary>
    public class SecureTextBox : ContentControl
    {
        public static readonly DependencyProperty InternalPasswordProperty = DependencyProperty.Register(
            nameof(InternalPassword), typeof(string), typeof(SecureTextBox),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        private readonly PasswordBox passwordBox = new PasswordBox();
        private bool updating;

        public string InternalPassword
        {
            get => (string)GetValue(InternalPasswordProperty);
            set => SetValue(InternalPasswordProperty, value);
        }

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
