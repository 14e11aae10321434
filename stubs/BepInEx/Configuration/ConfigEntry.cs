// Stand-in for BepInEx.Configuration: one bound setting of a config file, its value and its change event.
using System;

namespace BepInEx.Configuration
{
    /// <summary>A bound setting, seen without its type.</summary>
    public abstract class ConfigEntryBase
    {
        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType,
            object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            Description = configDescription ?? ConfigDescription.Empty;
            if (Description.AcceptableValues != null && !settingType.IsAssignableFrom(Description.AcceptableValues.ValueType))
                throw new ArgumentException("The acceptable values are not of the setting's type", nameof(configDescription));
            DefaultValue = defaultValue;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        /// <summary>The value as it is written in the file.</summary>
        public string GetSerializedValue() => ValueText.Write(BoxedValue, SettingType);

        /// <summary>Sets the value from its text in the file; a text that does not read as the setting's type is ignored.</summary>
        public void SetSerializedValue(string value)
        {
            if (ValueText.TryRead(value, SettingType, out object read)) BoxedValue = read;
        }

        /// <summary>The value brought inside the acceptable values, if the description sets any.</summary>
        protected T ClampValue<T>(T value) =>
            Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;

        /// <summary>Raises the entry's own event, then the file's, and saves the file when it saves on every change.</summary>
        protected void OnSettingChanged(object sender)
        {
            RaiseOwnEvent(sender);
            ConfigFile?.OnSettingChanged(sender, this);
        }

        private protected abstract void RaiseOwnEvent(object sender);

        /// <summary>Takes the value read from the file when the setting is bound, with no event.</summary>
        internal void Load(string text)
        {
            if (ValueText.TryRead(text, SettingType, out object read)) LoadValue(read);
        }

        private protected abstract void LoadValue(object value);
    }

    /// <summary>A bound setting of type T. Setting Value clamps it and raises SettingChanged when it changes.</summary>
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            _value = ClampValue(defaultValue);
        }

        public T Value
        {
            get => _value;
            set
            {
                value = ClampValue(value);
                if (Equals(_value, value)) return;
                _value = value;
                OnSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }

        private protected override void RaiseOwnEvent(object sender) => SettingChanged?.Invoke(sender, EventArgs.Empty);
        private protected override void LoadValue(object value) => _value = ClampValue((T)value);
    }

    /// <summary>Tells which setting of a file changed.</summary>
    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
        public ConfigEntryBase ChangedSetting { get; }
    }
}
