/*
 * Keeps a TextBox's text shaped by a fixed mask string. When IsEnabled turns true, the behavior
 * hooks TextChanged. On each change, if TextMask is set, the text is rebuilt character by
 * character against the mask and the caret is put back. In the mask, '.' marks positions the user
 * fills in, and every other character is a literal that is forced back into place. The rebuilt
 * text always has exactly the mask's length.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.Helpers
{
    public static class TextBoxMaskedBehavior
    {
        /// <summary>
        /// Mask positions holding this character accept input; every other mask character is fixed.
        /// </summary>
        public const char MaskPlaceholder = '.';
        
        public static readonly DependencyProperty IsEnabledProperty =
            DependencyProperty.RegisterAttached("IsEnabled", typeof(bool), typeof(TextBoxMaskedBehavior),
                new UIPropertyMetadata(false, OnIsEnabledChanged));

        [System.Windows.AttachedPropertyBrowsableForType(typeof(System.Windows.Controls.TextBox))]
        public static bool GetIsEnabled(TextBox textBox)
        {
            return (bool)textBox.GetValue(IsEnabledProperty);
        }

        public static void SetIsEnabled(TextBox textBox, bool value)
        {
            textBox.SetValue(IsEnabledProperty, value);
        }
        
        /// <summary>
        /// There is no default value, so the mask is null until set, and the TextChanged handler
        /// leaves the text unchanged while it is null.
        /// </summary>
        public static readonly DependencyProperty TextMaskProperty =
            DependencyProperty.RegisterAttached("TextMask", typeof(string), typeof(TextBoxMaskedBehavior));

        [System.Windows.AttachedPropertyBrowsableForType(typeof(System.Windows.Controls.TextBox))]
        public static string GetTextMask(DependencyObject obj)
        {
            return (string)obj.GetValue(TextMaskProperty);
        }

        public static void SetTextMask(TextBox textBox, string value)
        {
            textBox.SetValue(TextMaskProperty, value);
        }

        private static void OnIsEnabledChanged(DependencyObject target, DependencyPropertyChangedEventArgs e)
        {
            var textBox = target as TextBox;
            if ((bool)e.NewValue)
            {
                textBox.TextChanged += textBox_TextChanged;
            }
            else
            {
                textBox.TextChanged -= textBox_TextChanged;
            }
        }

        private static void textBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            var textBox = sender as TextBox;
            var text = GetTextMask(sender as TextBox);

            // The caret index is saved before Text is replaced, because assigning Text resets the
            // caret.
            var editPosition = textBox?.CaretIndex ?? 0;
            if (text != null)
            {
                // Assigning Text raises TextChanged again, so this handler runs a second time with
                // the rebuilt text.
                textBox.Text = ConvertTextAccordingMask(textBox.Text, text);
                
                // The caret returns to its old index, or moves to the last character when the old
                // index is no longer inside the text.
                textBox.CaretIndex = editPosition < textBox.Text.Length ? editPosition : textBox.Text.Length - 1;
            }
        }

        private static string ConvertTextAccordingMask(string text, string mask)
        {
            // Text equal to the mask is the unfilled mask itself and is returned unchanged.
            if (text.Equals(mask))
            {
                return text;
            }
            
            var result = new StringBuilder();
            // Counts the literal mask characters written over mismatched input so far; that count
            // shifts the lookup used to tell whether a placeholder position is still showing a
            // mask character.
            var deleted = 0;

            for (var i = 0; i < mask.Length; i++)
            {
                if (i < text.Length)
                {
                    if (text[i] != mask[i])
                    {
                        if (mask[i] == MaskPlaceholder)
                        {
                            // Example: with mask "..:.." and input "1..:.." (a '1' inserted at the
                            // start), i=0 keeps '1'; i=2 restores ':' and sets deleted to 1; at
                            // i=3 the ':' matches mask[2], so a '.' is written. The result is
                            // "1.:..".
                            bool placeholderDisplayed = false;
                            // Input that is at least as long as the mask (a character inserted) is
                            // compared against the mask shifted left by deleted. Shorter input (a
                            // character removed) is compared against the mask shifted right,
                            // clamped to the last mask index.
                            if(text.Length >= mask.Length)
                            {
                                var index = i - deleted;
                                if(index > 0)
                                {
                                    placeholderDisplayed = text[i] == mask[index];
                                }
                            }
                            else
                            {
                                var index = i + deleted < mask.Length ? i + deleted : mask.Length - 1;
                                placeholderDisplayed = text[i] == mask[index];
                            }
                            
                            // An input character that equals the shifted mask character is a
                            // displaced mask character, so the placeholder is shown; anything else
                            // is real input and is kept.
                            result.Append(placeholderDisplayed ? mask[i] : text[i]);
                        }
                        else
                        {
                            // A literal position always gets its mask character back, whatever was
                            // typed there.
                            result.Append(mask[i]);
                            deleted++;
                        }
                    }
                    else
                    {
                        result.Append(mask[i]);
                    }
                }
                else
                {
                    // Input shorter than the mask is padded with the remaining mask characters.
                    result.Append(mask[i]);
                }
            }

            return result.ToString();
        }
    }
}
