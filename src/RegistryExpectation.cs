using Microsoft.Win32;

namespace TalroNix.OnePassword
{
    /// <summary>
    /// A string value that this app expects in the registry: a full key name (starting with its
    /// root, e.g. HKEY_CURRENT_USER), a value name ("" for the key's default value) and the value.
    /// </summary>
    internal sealed class RegistryExpectation
    {
        public string KeyName { get; }
        public string ValueName { get; }
        public string Value { get; }

        public RegistryExpectation(string keyName, string valueName, string value)
        {
            KeyName = keyName;
            ValueName = valueName;
            Value = value;
        }

        /// <summary>
        /// Null when the key or the value is absent, true when it holds the expected string,
        /// false when it holds anything else.
        /// </summary>
        public bool? IsMet() => IsMetBy(Registry.GetValue(KeyName, ValueName, null));

        /// <summary>
        /// The comparison rule of IsMet, given the value read from the registry.
        /// </summary>
        internal bool? IsMetBy(object currentValue)
        {
            if (currentValue == null)
                return null;

            return currentValue is string text && text == Value;
        }

        /// <summary>
        /// Writes the expected string, creating the key if needed.
        /// </summary>
        public void Set() => Registry.SetValue(KeyName, ValueName, Value);

        public override string ToString() => ValueName == "" ? KeyName : $@"{KeyName}\{ValueName}";
    }
}
