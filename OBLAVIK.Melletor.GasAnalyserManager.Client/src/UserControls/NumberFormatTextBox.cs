/*
 * Filters keystrokes in a text box so only a small set of sign, separator and navigation keys get
 * through, and upper-cases the text after each change. The key handler marks rejected keys as
 * handled, which stops WPF from entering them. The text handler moves the caret to the end before
 * rewriting the text.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.UserControls
{
    public class NumberFormatTextBox : TextBox
    {
        public NumberFormatTextBox()
        {
            TextChanged += new TextChangedEventHandler(NumberFormatTextBox_TextChanged);
            KeyDown += new KeyEventHandler(NumberFormatTextBox_KeyDown);
        }

        private void NumberFormatTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Shift with D3 is let through before the allowed-key check, which would otherwise
            // reject it.
            if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
            {
                if (e.Key == Key.D3)
                {
                    e.Handled = false;
                    return;
                }
            }

            if (e.Key != Key.OemPlus && e.Key != Key.Add && e.Key != Key.Oem3 && e.Key != Key.Decimal && e.Key != Key.OemPeriod && e.Key != Key.Tab && e.Key != Key.OemBackTab && e.Key != Key.OemMinus && e.Key != Key.Subtract)
            {
                e.Handled = true;
                return;
            }

            NumberFormatTextBox box = sender as NumberFormatTextBox;
            // A minus is accepted only as the first character and only once: it is rejected if the
            // text already starts with one or the caret is not at index 0.
            if ((e.Key == Key.OemMinus || e.Key == Key.Subtract) && box != null)
            {
                if (box.Text.StartsWith("-"))
                {
                    e.Handled = true;
                    return;
                }

                if (box.CaretIndex != 0)
                {
                    e.Handled = true;
                    return;
                }
            }
            // Plus follows the same rule: with text 12 and the caret at 0 it is accepted, but once
            // the text reads +12 a second plus is rejected.
            if ((e.Key == Key.OemPlus || e.Key == Key.Add) && box != null)
            {
                if (box.Text.StartsWith("+"))
                {
                    e.Handled = true;
                    return;
                }

                if (box.CaretIndex != 0)
                {
                    e.Handled = true;
                    return;
                }
            }
        }

        private void NumberFormatTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            CaretIndex = Text.Length;

            NumberFormatTextBox box = sender as NumberFormatTextBox;
            if (box != null && box.Text.Length > 0)
            {
                box.Text = box.Text.ToUpper();
            }
        }
    }
}
