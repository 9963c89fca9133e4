using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Renmeza.Support
{
    /// <summary>
    ///     Reading "Key=Value" settings: one a line (a block), or comma separated on one line (a row, where a value
    ///     holding commas is double-quoted)
    /// </summary>
    public static class CSV
    {
        public class StringSetting
        {
            public string Name;
            public string Value;
        }

        public class SettingsGroup
        {
            private readonly List<StringSetting> mSettings = new List<StringSetting>();

            /// <summary>A block: one setting a line</summary>
            public SettingsGroup(List<string> Lines)
            {
                // Lines with no "=" are skipped.
                foreach (string Line in Lines) Add(Line);
            }

            /// <summary>A row: settings separated by commas</summary>
            public SettingsGroup(string Line)
            {
                // Quoted commas stay inside one setting.
                foreach (string Setting in Split(Line, false)) Add(Setting);
            }

            private void Add(string Setting)
            {
                // Only the first "=" splits a setting, so a value may hold more. "a = b=c" gives
                // the name "a" and the value "b=c".
                int Assign = Setting.IndexOf('=');
                if (Assign < 0) return;
                mSettings.Add(new StringSetting { Name = Setting.Substring(0, Assign).Trim(), Value = Unquote(Setting.Substring(Assign + 1).Trim()) });
            }

            /// <summary>The first value of a setting, "" when it is empty, null when it is absent</summary>
            public string GetValue(string Name)
            {
                StringSetting Setting = GetSettingData(Name);
                return Setting == null ? null : Setting.Value;
            }

            /// <summary>Every value of a setting in file order, null when it is absent</summary>
            public List<string> GetAllValues(string Name)
            {
                // Duplicate names are kept, so a setting can be repeated to give a list.
                List<string> Values = mSettings.Where(S => S.Name == Name).Select(S => S.Value).ToList();
                return Values.Count == 0 ? null : Values;
            }

            public IEnumerable<string> GetSettingNames()
            {
                return mSettings.Select(S => S.Name).Distinct();
            }

            public StringSetting GetSettingData(string Name)
            {
                // Names must match exactly and are case-sensitive.
                return mSettings.FirstOrDefault(S => S.Name == Name);
            }
        }

        /// <summary>
        ///     The fields of a comma-separated line, trimmed and unquoted; none for an empty line
        /// </summary>
        public static string[] CsvLineSplitter(string Line)
        {
            return Split(Line, true).Select(Field => Unquote(Field.Trim())).ToArray();
        }

        /// <summary>
        /// A comma splits only outside double quotes. The quote characters stay in the field for
        /// Unquote to strip later. Example: a,"b,c",d gives a | "b,c" | d. A null or blank line
        /// gives no fields.
        /// </summary>
        private static List<string> Split(string Line, bool Trim)
        {
            List<string> Fields = new List<string>();
            if (String.IsNullOrWhiteSpace(Line)) return Fields;

            StringBuilder Field = new StringBuilder();
            bool Quoted = false;
            foreach (char C in Line)
            {
                // Each quote toggles the state, so a doubled quote ("") inside a quoted field
                // leaves it quoted and both characters stay.
                if (C == '"') Quoted = !Quoted;
                if (C == ',' && !Quoted)
                {
                    Fields.Add(Field.ToString());
                    Field.Clear();
                }
                else
                    Field.Append(C);
            }
            // The last field is always added, so n unquoted commas give n + 1 fields. "a," gives
            // "a" and "".
            Fields.Add(Field.ToString());
            return Fields;
        }

        private static string Unquote(string Value)
        {
            // Strips one pair of quotes only when they enclose the whole value. A lone quote of
            // length 1, or quotes inside the value, stay.
            return Value.Length >= 2 && Value[0] == '"' && Value[Value.Length - 1] == '"' ? Value.Substring(1, Value.Length - 2) : Value;
        }
    }
}
