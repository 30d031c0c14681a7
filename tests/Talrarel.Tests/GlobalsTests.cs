/*
 * Tests two parts of the globals library: loading Lang's language file and the PropertyBag text
 * format. Lang's static constructor reads the LanguageFile registry value only once per AppDomain.
 * Each language test therefore creates a fresh AppDomain and runs GlobalsLangRunner inside it
 * through a remoting proxy, then unloads the domain. The runner sets the registry value, reads
 * four Lang members, and always restores the previous value. The PropertyBag tests save a bag to a
 * temporary file and read it back, and they check that malformed input raises
 * PersistenceException.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Talrarel.Globals.Localization;
using Talrarel.Globals.Persistence;
using Talrarel.Globals.Structures;
using Xunit;

namespace Talrarel.Tests
{
    /// <summary>
    /// Runs Lang's static constructor in the AppDomain it is created in, with the registry naming
    /// the given language file, and returns what Lang then holds (null when Lang fails to load).
    /// </summary>
    public class GlobalsLangRunner : MarshalByRefObject
    {
        private const string SettingsRegistryPath = "SOFTWARE\\TalteVan\\SL\\01";

        public string[] Run(string languageFile)
        {
            // The old value is kept before it is overwritten, so the finally block can put the
            // user's setting back.
            object previousValue;
            using (var key = Registry.CurrentUser.CreateSubKey(SettingsRegistryPath))
            {
                previousValue = key.GetValue("LanguageFile");
                key.SetValue("LanguageFile", languageFile);
            }

            try
            {
                // This first access to Lang in this domain runs its static constructor, which sees
                // the registry value set above.
                return new[] { Lang.Common_FormatRecorder, Lang.SetSystemClock_Success, Lang.Common_ApplicationTitle, Lang.CurrentTranslationLanguageFilePath };
            }
            catch (TypeInitializationException)
            {
                // A static constructor that throws surfaces here, and the runner reports it as
                // null.
                return null;
            }
            finally
            {
                using (var key = Registry.CurrentUser.CreateSubKey(SettingsRegistryPath))
                {
                    // A null value means the registry had no value before, so the value is
                    // deleted. With false as its second argument, DeleteValue does not throw if
                    // the value is absent.
                    if (previousValue == null)
                    {
                        key.DeleteValue("LanguageFile", false);
                    }
                    else
                    {
                        key.SetValue("LanguageFile", previousValue);
                    }
                }
            }
        }
    }

    public class GlobalsTests
    {
        public GlobalsTests()
        {
            // Lang of this AppDomain loads before any test changes the registry.
            Assert.NotNull(Lang.Common_FormatRecorder);
        }

        private static string DataFile(string name)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "Globals", name);
        }

        private static string[] RunLangInNewDomain(string languageFile)
        {
            // Passing this domain's SetupInformation gives the new domain the same base directory,
            // so it can load the test assembly and find the Data files.
            var domain = AppDomain.CreateDomain("Lang", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                // This returns a proxy, so Run executes in the new domain and only the string
                // array crosses back.
                var runner = (GlobalsLangRunner)domain.CreateInstanceAndUnwrap(typeof(GlobalsLangRunner).Assembly.FullName, typeof(GlobalsLangRunner).FullName);
                return runner.Run(languageFile);
            }
            finally
            {
                // Unloading discards that domain's Lang, so the next test runs the static
                // constructor again.
                AppDomain.Unload(domain);
            }
        }

        [Fact]
        public void MissingLanguageFileKeepsEnglish()
        {
            // A missing file leaves the built-in English texts and a null translation path.
            Assert.Equal(new[] { "Format Recorder", "System Clock has been reset", "TalteVan SL: Intelligent Flow", null },
                         RunLangInNewDomain(DataFile("missing.txt")));
        }

        [Fact]
        public void LanguageFileTranslatesItsFields()
        {
            Assert.Equal(new[] { "Formater l'enregistreur", "Horloge\nréglée", "Titre", DataFile("fr.txt") },
                         RunLangInNewDomain(DataFile("fr.txt")));
        }

        [Fact]
        public void TestModeFileMarksEveryText()
        {
            var result = RunLangInNewDomain(DataFile("lang_test_file.txt"));

            // Only the three texts are compared, and the file path is left unchecked.
            Assert.Equal(new[] { "???", "???", "???" }, result.Take(3));
        }

        [Fact]
        public void BadLanguageFileKeepsEnglish()
        {
            // Unlike a missing file, an unreadable file still records its path while keeping the
            // English texts.
            Assert.Equal(new[] { "Format Recorder", "System Clock has been reset", "TalteVan SL: Intelligent Flow", DataFile("bad.txt") },
                         RunLangInNewDomain(DataFile("bad.txt")));
        }

        [Fact]
        public void PropertyBagReadsBackWhatItSaved()
        {
            var nested = new PropertyBag();
            nested.AddValue("Position", new PositionYzz2(1.5, -0.25, 0));
            // One point has two coordinates and one has a NaN third coordinate, so both arities
            // and NaN must survive the round trip.
            nested.AddValue("Shape", new[] { new PositionYzz2(0, 2), new PositionYzz2(3, double.NaN, 1) });
            var item = new PropertyBag();
            item.AddValue("Frequency", 3000000.0);

            var bag = new PropertyBag();
            bag.AddValue("Day", DayOfWeek.Friday);
            // The newline, tab, bracket and backslash force the writer to escape them and the
            // reader to undo that.
            bag.AddValue("Comments", "Line 1\n\t]\\ end");
            bag.AddValue("Enabled", true);
            bag.AddValue("Count", -7);
            bag.AddValue("Ratio", 0.1);
            bag.AddValue("Nested", nested);
            bag.AddValue("Items", new List<PropertyBag> { item, new PropertyBag() });
            bag.AddValue("Indices", new[] { 3, 5 });
            bag.AddValue("Visible", new ReadOnlyCollection<bool>(new[] { true, false }));
            // A list holding one empty string must read back differently from an empty list.
            bag.AddValue("Files", new ReadOnlyCollection<string>(new[] { "" }));

            var path = Path.GetTempFileName();
            try
            {
                bag.SaveToFile(path);
                var read = PropertyBag.OpenExisting(path);

                // The first key added is written first, as a plain key=value line.
                Assert.Equal("Day=Friday", File.ReadLines(path).First());
                Assert.True(read.ContentsEqual(bag));
                Assert.Equal(DayOfWeek.Friday, read.GetEnum<DayOfWeek>("Day"));
                Assert.Equal("Line 1\n\t]\\ end", read.GetString("Comments"));
                Assert.True(read.GetBoolean("Enabled"));
                Assert.Equal(-7, read.GetInt32("Count"));
                Assert.Equal(0.1, read.GetDouble("Ratio"));
                Assert.Equal(new PositionYzz2(1.5, -0.25, 0), read.GetPropertyBag("Nested").GetPositionYzz2("Position"));
                var shape = read.GetPropertyBag("Nested").GetPositionYzz2List("Shape");
                Assert.Equal(2, shape.Count);
                Assert.True(double.IsNaN(shape[1].Z));
                Assert.Equal(3000000.0, read.GetPropertyBagList("Items")[0].GetDouble("Frequency"));
                Assert.Equal(2, read.GetPropertyBagList("Items").Count);
                Assert.Equal(new[] { 3, 5 }, read.GetIntArray("Indices"));
                Assert.Equal(new[] { true, false }, read.GetBooleanList("Visible", null));
                Assert.Equal(new[] { "" }, read.GetStringList("Files", null));
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void PropertyBagRejectsMissingAndForeignData()
        {
            // Count holds text that is not an integer, and Nested is a block, so both lookups
            // below must fail.
            var bag = PropertyBag.DeserializeFromString("Count=x\nNested={\nA=1\n}\n");

            Assert.Equal(4, bag.GetInt32("Missing", 4));
            Assert.Throws<PersistenceException>(() => bag.GetInt32("Missing"));
            // The default applies only to a missing key; a present but unparsable value still
            // throws.
            Assert.Throws<PersistenceException>(() => bag.GetInt32("Count", 4));
            Assert.Throws<PersistenceException>(() => bag.GetString("Nested"));
            Assert.Throws<PersistenceException>(() => PropertyBag.DeserializeFromString("[Section]\nA=1\n"));
            // A block with no closing brace is rejected rather than closed at the end of the
            // input.
            Assert.Throws<PersistenceException>(() => PropertyBag.DeserializeFromString("Nested={\nA=1\n"));
        }
    }
}
