using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Renmeza.Torridon.ModuleSelector.Properties
{
    /// <summary>
    ///     The user's settings, kept between runs in a file of the user's application data. A setting the user never
    ///     changed takes its value from the program's .exe.config appSettings when given there, else its default.
    /// </summary>
    public sealed class Settings
    {
        /// <summary>
        /// The setter is internal so the settings can be pointed at another file; by default they
        /// live in a fixed file under the user's roaming application data folder.
        /// </summary>
        public static Settings Default { get; internal set; } =
            new Settings(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TestMonkey", "user.settings"));

        private readonly string mFile;
        private readonly Dictionary<string, string> mValues = new Dictionary<string, string>();

        internal Settings(string File)
        {
            mFile = File;
            // With no file, every setting falls back to appSettings or its default. If a name
            // appears twice in the file, the later one wins.
            if (System.IO.File.Exists(File))
                foreach (XElement Setting in XDocument.Load(File).Root.Elements("setting"))
                    mValues[(string)Setting.Attribute("name")] = Setting.Value;
        }

        private string Get(string Name, string Default)
        {
            string Value;
            // A value stored by the user takes precedence. appSettings is read only for names
            // never stored, and the default is used only when appSettings lacks the name too.
            return mValues.TryGetValue(Name, out Value) ? Value : ConfigurationManager.AppSettings[Name] ?? Default;
        }

        private void Set(string Name, object Value)
        {
            // Invariant culture keeps the text readable by the getters' Parse calls: a bool
            // becomes "True"/"False" and an enum becomes its member name.
            mValues[Name] = Convert.ToString(Value, CultureInfo.InvariantCulture);
        }

        public void Save()
        {
            // This is needed on the first save, when the folder may not exist yet. Every stored
            // value is rewritten, including those loaded from the file.
            Directory.CreateDirectory(Path.GetDirectoryName(mFile));
            new XDocument(new XElement("settings", mValues.Select(V => new XElement("setting", new XAttribute("name", V.Key), V.Value)))).Save(mFile);
        }

        public bool AdvancedMode
        {
            // The stored text must be true or false (in any case), or this getter throws.
            get => bool.Parse(Get(nameof(AdvancedMode), "False"));
            set => Set(nameof(AdvancedMode), value);
        }

        /// <summary>Find LAN modules with a UDP broadcast</summary>
        public bool UdpBroadcastEnabled
        {
            get => bool.Parse(Get(nameof(UdpBroadcastEnabled), "True"));
            set => Set(nameof(UdpBroadcastEnabled), value);
        }

        public uint UsbTimeout
        {
            // The value is in milliseconds, as the settings screen labels it, and must be an
            // unsigned whole number.
            get => uint.Parse(Get(nameof(UsbTimeout), "500"));
            set => Set(nameof(UsbTimeout), value);
        }

        public uint SerialTimeout
        {
            get => uint.Parse(Get(nameof(SerialTimeout), "250"));
            set => Set(nameof(SerialTimeout), value);
        }

        public uint LanTimeout
        {
            get => uint.Parse(Get(nameof(LanTimeout), "3000"));
            set => Set(nameof(LanTimeout), value);
        }

        /// <summary>Connection kinds in the order they are preferred, comma separated; empty: the program's defaults</summary>
        public string ConnectionPreferenceOrder
        {
            get => Get(nameof(ConnectionPreferenceOrder), "");
            set => Set(nameof(ConnectionPreferenceOrder), value);
        }

        /// <summary>Module aliases, one "serial=alias" a line</summary>
        public string Aliases
        {
            get => Get(nameof(Aliases), "");
            set => Set(nameof(Aliases), value);
        }

        /// <summary>Favourite modules, one "serial|part number|name" a line</summary>
        public string Favourites
        {
            get => Get(nameof(Favourites), "");
            set => Set(nameof(Favourites), value);
        }

        public UpdateCheckerFrequency ScanForDeviceUpdates
        {
            // Enum.Parse here is case-sensitive, so the stored text must exactly match an
            // UpdateCheckerFrequency member name.
            get => (UpdateCheckerFrequency)Enum.Parse(typeof(UpdateCheckerFrequency), Get(nameof(ScanForDeviceUpdates), "Daily"));
            set => Set(nameof(ScanForDeviceUpdates), value);
        }

        /// <summary>When each product was last checked for module updates, one "product=yyyy-MM-dd" a line</summary>
        public string LastUpdateScans
        {
            get => Get(nameof(LastUpdateScans), "");
            set => Set(nameof(LastUpdateScans), value);
        }
    }
}
