using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

#pragma warning disable CS0618

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.Helpers
{
    public class PasswordBoxMonitor : DependencyObject
    {
        /// <summary>
        /// The on/off switch for monitoring; its change callback does all the subscribing, so the
        /// value only has an effect when it is set on a PasswordBox.
        /// </summary>
        public static readonly DependencyProperty IsMonitoringProperty =
            DependencyProperty.RegisterAttached(
                "IsMonitoring", typeof(bool),
                typeof(PasswordBoxMonitor), 
                new UIPropertyMetadata(false, OnIsMonitoringChanged));
    
        public static bool GetIsMonitoring(DependencyObject obj)
        {
            return (bool)obj.GetValue(IsMonitoringProperty);
        }
 
        public static void SetIsMonitoring(DependencyObject obj, bool value)
        {
            obj.SetValue(IsMonitoringProperty, value);
        }

        /// <summary>
        /// Holds the current password's character count, written on every PasswordChanged while
        /// monitoring; it stays 0 until the first change because nothing sets it when monitoring
        /// starts.
        /// </summary>
        public static readonly DependencyProperty PasswordLengthProperty = 
            DependencyProperty.RegisterAttached(
                "PasswordLength", 
                typeof(int),
                typeof(PasswordBoxMonitor), 
                new UIPropertyMetadata(0));
    
        public static int GetPasswordLength(DependencyObject obj)
        {
            return (int)obj.GetValue(PasswordLengthProperty);
        }
 
        public static void SetPasswordLength(DependencyObject obj, int value)
        {
            obj.SetValue(PasswordLengthProperty, value);
        }

        /// <summary>
        /// True once the password reaches 10 characters: a length of 9 gives false and 10 gives
        /// true.
        /// </summary>
        public static readonly DependencyProperty GreaterThanMaskProperty = 
            DependencyProperty.RegisterAttached(
                "GreaterThanMask", 
                typeof(bool),
                typeof(PasswordBoxMonitor), 
                new UIPropertyMetadata(false));
    
        public static bool GetGreaterThanMask(DependencyObject obj)
        {
            return (bool)obj.GetValue(GreaterThanMaskProperty);
        }
 
        public static void SetGreaterThanMask(DependencyObject obj, bool value)
        {
            obj.SetValue(GreaterThanMaskProperty, value);
        }

        /// <summary>
        /// Holds Caps Lock as sampled at the last key press or focus change on the box; it is not
        /// tracked continuously.
        /// </summary>
        public static readonly DependencyProperty CapsOnProperty = 
            DependencyProperty.RegisterAttached(
                "CapsOn", 
                typeof(bool),
                typeof(PasswordBoxMonitor), 
                new UIPropertyMetadata(false));
    
        public static bool GetCapsOn(DependencyObject obj)
        {
            return (bool)obj.GetValue(CapsOnProperty);
        }
 
        public static void SetCapsOn(DependencyObject obj, bool value)
        {
            obj.SetValue(CapsOnProperty, value);
        }


        static void OnIsMonitoringChanged(
            DependencyObject d, 
            DependencyPropertyChangedEventArgs e)
        {
            // Any element that is not a PasswordBox is ignored, so attaching IsMonitoring
            // elsewhere does nothing.
            var pwdBox = d as PasswordBox;

            if (pwdBox == null)
            {
                return;
            }
            
            if ((bool)e.NewValue)
            {
                // The handlers are static and shared by every monitored box, and each one recovers
                // its box from sender.
                pwdBox.PasswordChanged += PasswordChanged;
                pwdBox.KeyDown += CheckCaps;
                pwdBox.GotKeyboardFocus += CheckCapsFocus;
                pwdBox.LostKeyboardFocus += CheckCapsFocus;
            }
            else
            {
                // The property system only calls this method when the value actually changes, so
                // these removals always pair with an earlier set of additions.
                pwdBox.PasswordChanged -= PasswordChanged;
                pwdBox.KeyDown -= CheckCaps;
                pwdBox.GotKeyboardFocus -= CheckCapsFocus;
                pwdBox.LostKeyboardFocus -= CheckCapsFocus;
            }
        }

        /// <summary>
        /// Handles both GotKeyboardFocus and LostKeyboardFocus, so CapsOn is refreshed both on
        /// entering and on leaving the box.
        /// </summary>
        private static void CheckCapsFocus(object sender, RoutedEventArgs e)
        {
            var passwordBox = sender as PasswordBox;
            
            if (passwordBox == null)
            {
                return;
            }
            
            SetCapsOn(passwordBox, Console.CapsLock);
        }

        private static void CheckCaps(object sender, KeyEventArgs e)
        {
            var passwordBox = sender as PasswordBox;
            
            if (passwordBox == null)
            {
                return;
            }
            
            SetCapsOn(passwordBox, Console.CapsLock);
        }

        static void PasswordChanged(object sender, RoutedEventArgs e)
        {
            var passwordBox = sender as PasswordBox;

            if (passwordBox == null)
            {
                return;
            }

            // Example: typing the 10th character sets PasswordLength to 10 and GreaterThanMask to
            // true, and deleting one character then sets 9 and false.
            SetPasswordLength(passwordBox, passwordBox.Password.Length);
            SetGreaterThanMask(passwordBox, passwordBox.Password.Length >= 10);
        }
    }
}
