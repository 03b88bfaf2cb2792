using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace OBLAVIK.Instruments.Communications.Data
{
    /// <summary>
    /// Represents the set of configuration settings available for this instrument
    /// </summary>
    public class InstrumentConfiguration : Dictionary<ConfigurationId, ConfigurationSetting>
    {

        public InstrumentConfiguration()
        {
            Settings = new Dictionary<ConfigurationId, ConfigurationSetting>();
        }

        public Dictionary<ConfigurationId, ConfigurationSetting> Settings { get; set; }
    }

    public class ConfigurationSetting
    {
        public bool IsDirty { get; set; } = false;
        public bool IsReadOnly { get; set; } = false;
        public object? Value { get; set; } = null;

        /// <summary>
        /// Contains the lambda to call to write the config back to the instrument.
        /// </summary>
        public Func<object, Task>? Writer { get; set; } = null;
        /// <summary>
        /// Every constructor starts a setting clean, with IsDirty false. Only UpdateValue and the
        /// int conversion mark a setting dirty.
        /// </summary>
        internal ConfigurationSetting(object value, bool isReadOnly = false, Func<object, Task>? commitWriter = null)
        {
            this.IsDirty = false;
            this.IsReadOnly = isReadOnly;
            this.Value = value;
            this.Writer = commitWriter;
        }

        internal ConfigurationSetting( bool value, bool isReadOnly = false, Func<object, Task>? commitWriter = null )
        {
            this.IsDirty = false;
            this.IsReadOnly = isReadOnly;
            this.Value = value;
            this.Writer = commitWriter;
        }

        internal ConfigurationSetting( short i16Value, bool isReadOnly = false, Func<object, Task>? commitWriter = null )
        {
            this.IsDirty = false;
            this.IsReadOnly = isReadOnly;
            this.Value = i16Value;
            this.Writer = commitWriter;
        }

        internal ConfigurationSetting( int i32Value, bool isReadOnly = false, Func<object, Task>? commitWriter = null )
        {
            this.IsDirty = false;
            this.IsReadOnly = isReadOnly;
            this.Value = i32Value;
            this.Writer = commitWriter;
        }

        public ConfigurationSetting() { }

        // We definitely want to keep this, as it's super handy when we want to pass through a config setting
        // that was previously an int, so this supports the dynamic typing required.
        public static implicit operator ConfigurationSetting( int intValue )
        {
            return new ConfigurationSetting { Value = intValue, IsDirty = true };
        }

        internal void SetWriter( Func<object, Task> p )
        {
            this.Writer = p;
        }

        /// <summary>
        /// Throws NullReferenceException if no Writer has been set.
        /// </summary>
        internal Task Write()
        {
            return Writer.Invoke(Value);
        }

        public void UpdateValue(object newValue)
        {
            Value = newValue;
            IsDirty = true;
        }
    }
}
