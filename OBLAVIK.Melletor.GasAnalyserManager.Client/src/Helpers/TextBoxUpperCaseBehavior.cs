/*
 * Makes a TextBox keep its text in upper case when an attached boolean property is set true on it.
 * The property's change callback sets CharacterCasing to Upper and subscribes a shared static
 * TextChanged handler. Setting the property false puts CharacterCasing back to Normal and
 * unsubscribes that handler.
 */
using System.Windows;
using System.Windows.Controls;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.Helpers
{
    public static class TextBoxUpperCaseBehavior
    {
        /// <summary>
        /// Registered with a default of false, so OnIsEnabledChanged first runs when the property
        /// is set to true.
        /// </summary>
        public static readonly DependencyProperty IsEnabledProperty = DependencyProperty.RegisterAttached("IsEnabled", // name of the property
            typeof(bool), // type of the property
            typeof(TextBoxUpperCaseBehavior), // type to register to
            new UIPropertyMetadata(false, OnIsEnabledChanged));

        [AttachedPropertyBrowsableForType(typeof(TextBox))]
        public static bool GetIsEnabled(TextBox textBox)
        {
            return (bool)textBox.GetValue(IsEnabledProperty);
        }

        public static void SetIsEnabled(TextBox textBox, bool value)
        {
            textBox.SetValue(IsEnabledProperty, value);
        }

        static void OnIsEnabledChanged(DependencyObject target, DependencyPropertyChangedEventArgs e)
        {
            var box = target as TextBox;

            // CharacterCasing converts typed characters, and the TextChanged handler also converts
            // text that reaches Text in any other way.
            if ((bool)e.NewValue)
            {
                box.CharacterCasing = CharacterCasing.Upper;
                box.TextChanged += new TextChangedEventHandler(textBox_TextChanged);
            }
            else
            {
                box.CharacterCasing = CharacterCasing.Normal;
                box.TextChanged -= new TextChangedEventHandler(textBox_TextChanged);
            }
        }

        static void textBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            var textBox = sender as TextBox;
            // Assigning Text raises TextChanged again, and this comparison ends that second call.
            // For example, "abc" becomes "ABC", and the next call finds the two strings equal.
            if (textBox.Text.ToUpper() != textBox.Text)
            {
                textBox.Text = textBox.Text.ToUpper();
            }

        }
    }
}
