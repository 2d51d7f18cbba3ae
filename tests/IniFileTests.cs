/*
 * Each Fact gets a new instance with its own random temp path, and Dispose deletes that file
 * afterwards. The tests cover replacement within a section, the file layout that results,
 * case-insensitive lookup with trimming, and missing keys.
 */
using System;
using System.IO;
using Ini;
using Xunit;

namespace Tests
{
    public class IniFileTests : IDisposable
    {
        /// <summary>
        /// GetRandomFileName creates no file, so the test at 295 reads from a file that doesn't
        /// exist yet.
        /// </summary>
        private readonly IniFile ini = new IniFile(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));

        public void Dispose()
        {
            File.Delete(ini.path);
        }

        [Fact]
        public void IniWriteValue_ReplacesTheKeyOfItsOwnSection_AndIsReadBack()
        {
            ini.IniWriteValue("a", "key", "1");
            ini.IniWriteValue("b", "key", "2");
            ini.IniWriteValue("a", "key", "3");
            ini.IniWriteValue("a", "other", "4");

            Assert.Equal("3", ini.IniReadValue("a", "key"));
            Assert.Equal("2", ini.IniReadValue("b", "key"));
            // Rewriting a.key replaces it in place, and a.other is added inside [a] ahead of [b],
            // with \n line endings.
            Assert.Equal("[a]\nkey=3\nother=4\n[b]\nkey=2\n", File.ReadAllText(ini.path));
        }

        [Fact]
        public void IniReadValue_MatchesAnyCase_AndTrimsSpacesAroundTheValue()
        {
            File.WriteAllText(ini.path, "[USB]\n  Vid = 04D8  \n");
            Assert.Equal("04D8", ini.IniReadValue("usb", "vid"));
        }

        [Fact]
        public void IniReadValue_GivesUndefinedWhenMissing_OrThrowsNamingKeyAndSection()
        {
            Assert.Equal(IniFile.undefined, ini.IniReadValue("usb", "vid"));
            ini.IniWriteValue("usb", "vid", "04D8");
            Assert.Equal(IniFile.undefined, ini.IniReadValue("usb", "pid"));
            Assert.Equal(IniFile.undefined, ini.IniReadValue("other", "vid"));

            // Assert.Throws<Exception> requires exactly Exception, not a subclass.
            Exception e = Assert.Throws<Exception>(() => ini.IniReadValue("usb", "pid", true));
            Assert.Equal("No match found for key \"pid\" in section \"usb\"", e.Message);
            Assert.Equal("04D8", ini.IniReadValue("usb", "vid", true));
        }
    }
}
