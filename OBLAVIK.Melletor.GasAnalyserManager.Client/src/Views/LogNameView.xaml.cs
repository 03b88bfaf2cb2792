/*
 * A user control that exposes two dependency properties, ConfigId and LogId, so a parent can bind
 * the configuration and log the control shows; the CLR wrappers only read and write those
 * properties.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.Views
{
    /// <summary>
    /// The name of the active log, for the configuration and log it belongs to.
    /// </summary>
    public partial class LogNameView : UserControl
    {
        /// <summary>
        /// Both are registered as object with no metadata, so each accepts any value, defaults to
        /// null and has no change callback.
        /// </summary>
        public static readonly DependencyProperty ConfigIdProperty = DependencyProperty.Register(nameof(ConfigId), typeof(object), typeof(LogNameView));
        public static readonly DependencyProperty LogIdProperty = DependencyProperty.Register(nameof(LogId), typeof(object), typeof(LogNameView));

        public LogNameView()
        {
            InitializeComponent();
        }

        public object ConfigId
        {
            get => GetValue(ConfigIdProperty);
            set => SetValue(ConfigIdProperty, value);
        }

        public object LogId
        {
            get => GetValue(LogIdProperty);
            set => SetValue(LogIdProperty, value);
        }
    }
}
