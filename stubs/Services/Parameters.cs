// Stand-in for the host framework's request parameters (LANNOLOR.Services): a key/value text map.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace LANNOLOR.Services
{
    public class Parameters : Dictionary<string, string>
    {
        public Parameters() : base(StringComparer.OrdinalIgnoreCase) { }

        /// <summary>Reads "key=value;key=value" text.</summary>
        public static Parameters Parse(string text)
        {
            var parameters = new Parameters();
            foreach (var pair in (text ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                var at = pair.IndexOf('=');
                if (at > 0) parameters[pair.Substring(0, at).Trim()] = pair.Substring(at + 1).Trim();
            }
            return parameters;
        }

        public T GetParameter<T>(string key, T defaultValue)
        {
            if (!TryGetValue(key, out var text)) return defaultValue;
            if (typeof(T) == typeof(DateTime))
                return (T)(object)DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            return (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
        }
    }
}
