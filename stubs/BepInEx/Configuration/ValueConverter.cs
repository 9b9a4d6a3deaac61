// Stand-in for the mod loader's config value converter: turns setting values into the text of a
// .cfg file and back, with invariant culture.
using System.Globalization;
using System.Text;

namespace BepInEx.Configuration
{
    internal static class ValueConverter
    {
        static readonly HashSet<Type> Numbers = new HashSet<Type>
        {
            typeof(byte), typeof(sbyte), typeof(short), typeof(ushort), typeof(int), typeof(uint),
            typeof(long), typeof(ulong), typeof(float), typeof(double), typeof(decimal),
        };

        /// <summary>
        /// Only bool, string, enums and these number types are supported; BepInEx also converts any
        /// type registered with TomlTypeConverter.AddConverter.
        /// </summary>
        public static bool CanConvert(Type type) =>
            type == typeof(bool) || type == typeof(string) || type.IsEnum || Numbers.Contains(type);

        // bool as true/false, enums by name (flags as "A, B"), numbers in invariant culture, strings escaped.
        public static string ToText(object value, Type type)
        {
            if (type == typeof(string)) return Escape((string)value ?? "");
            if (type == typeof(bool)) return (bool)value ? "true" : "false";
            if (type.IsEnum) return value.ToString();
            if (Numbers.Contains(type)) return Convert.ToString(value, CultureInfo.InvariantCulture);
            throw new ArgumentException("Settings of type " + type.Name + " are not supported.");
        }

        public static object FromText(string text, Type type)
        {
            if (type == typeof(string)) return Unescape(text);
            if (type == typeof(bool)) return bool.Parse(text.Trim());
            if (type.IsEnum) return Enum.Parse(type, text.Trim(), true);
            if (Numbers.Contains(type)) return Convert.ChangeType(text.Trim(), type, CultureInfo.InvariantCulture);
            throw new ArgumentException("Settings of type " + type.Name + " are not supported.");
        }

        /// <summary>
        /// Only backslash, newline, carriage return and tab are escaped here; BepInEx also escapes
        /// quote marks and other control characters.
        /// </summary>
        static string Escape(string text)
        {
            var sb = new StringBuilder(text.Length);
            foreach (char c in text)
            {
                switch (c)
                {
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        // Undoes Escape; any other backslash is kept as it stands.
        static string Unescape(string text)
        {
            if (text.IndexOf('\\') < 0) return text;
            var sb = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c != '\\' || i + 1 == text.Length) { sb.Append(c); continue; }
                char next = text[i + 1];
                switch (next)
                {
                    case '\\': sb.Append('\\'); i++; break;
                    case 'n': sb.Append('\n'); i++; break;
                    case 'r': sb.Append('\r'); i++; break;
                    case 't': sb.Append('\t'); i++; break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }
    }
}
