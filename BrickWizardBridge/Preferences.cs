using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace BrickWizardBridge
{
    /// <summary>
    /// The settings of the last search, so that the window starts where the user left off.
    /// </summary>
    public class Preferences
    {
        public UInt32 StoresPerCombination { get; internal set; } = 2;

        public String Country { get; internal set; } = "United Kingdom";

        public String Currency { get; internal set; } = "GBP";

        // Spelled exactly as the window's region menu headers, which it matches them against.
        public List<String> Regions { get; internal set; } = new List<String> { "Europe" };

        // Not verified, as an application-data folder that doesn't exist yet would give an empty path.
        private static String FilePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify),
            "BrickWizard", "Preferences.xml");

        internal static Preferences Load()
        {
            if (!File.Exists(FilePath))
            {
                return new Preferences();
            }

            var root = XDocument.Load(FilePath).Root;
            return new Preferences
            {
                StoresPerCombination = (UInt32)root.Element("StoresPerCombination"),
                Country = (String)root.Element("Country"),
                Currency = (String)root.Element("Currency"),
                Regions = root.Elements("Region").Select(region => region.Value).ToList()
            };
        }

        internal void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            new XElement("Preferences",
                new XElement("StoresPerCombination", StoresPerCombination),
                new XElement("Country", Country),
                new XElement("Currency", Currency),
                Regions.Select(region => new XElement("Region", region))).Save(FilePath);
        }
    }
}
