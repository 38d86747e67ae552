/*
 * Tests the logger library's path helpers, aliased as Tools, and DoricoFolder against a temporary
 * home folder. The constructor creates that folder with .config and Documents, points HOME at it
 * and clears XDG_CONFIG_HOME. Because xUnit builds a new instance for each test, every test gets a
 * home of its own.
 */
namespace Dorico.Tests
{
    using Tools = StreamDeckLogger.Tools;

    /// <summary>
    /// The library's path helpers and DoricoFolder, in a home folder of their own.
    /// </summary>
    public class PathTests
    {
        /// <summary>
        /// A fresh temp folder for each instance, and so for each test.
        /// </summary>
        private readonly string home = Directory.CreateTempSubdirectory("home").FullName;

        public PathTests()
        {
            Directory.CreateDirectory(Path.Combine(home, ".config"));
            Directory.CreateDirectory(Path.Combine(home, "Documents"));
            Environment.SetEnvironmentVariable("HOME", home);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
        }

        [Fact]
        public void ReplaceKnownPathsRebasesWindowsAndMacFoldersOntoThisOne()
        {
            string documents = Tools.DocumentsPath;
            Assert.StartsWith(home, documents);
            // A Windows or macOS Documents path, and a path through the fixed data folder on any
            // drive, are rebased onto this home's Documents using the system separator.
            Assert.Equal(Path.Combine(documents, "Scores", "a.dorico"), Tools.ReplaceKnownPaths(@"C:\Users\anna\Documents\Scores\a.dorico"));
            Assert.Equal(Path.Combine(documents, "TorreNia", "f.txt"), Tools.ReplaceKnownPaths("/Users/anna/Documents/TorreNia/f.txt"));
            Assert.Equal(Path.Combine(documents, "TorreNia", "x", "f.txt"), Tools.ReplaceKnownPaths(@"D:\TorreNia\x\f.txt"));
            // Everything after the plugin folder name is rebased onto PluginPath, whatever comes
            // before it.
            Assert.Equal(Path.Combine(Tools.PluginPath, "Images", "a.svg"), Tools.ReplaceKnownPaths("/x/se.torrenia.midi.sdPlugin/Images/a.svg"));
            // A path starting with a tilde is returned unchanged.
            Assert.Equal("~/x", Tools.ReplaceKnownPaths("~/x"));
            // The plugin's own Tools gives the same result as the library's Tools.
            Assert.Equal(Path.Combine(Dorico.Tools.PluginPath, "Images", "a.svg"), Dorico.Tools.ReplaceKnownPaths("/x/se.torrenia.midi.sdPlugin/Images/a.svg"));
        }

        [Fact]
        public void ExpandFolderVariablesAndFixSeparatorsGiveThisSystemsSeparators()
        {
            // Variable names match in any case, and the separator after a variable is optional:
            // %documents%x gives Documents, then x.
            Assert.Equal(Path.Combine(Tools.MusicPath, "a"), Tools.ExpandFolderVariables("%MUSIC%/a"));
            Assert.Equal(Path.Combine(Tools.DocumentsPath, "x"), Tools.ExpandFolderVariables("%documents%x"));
            Assert.Equal(Path.Combine(Tools.TorreNiaPath, "a"), Tools.ExpandFolderVariables(@"%torrenia%\a"));
            Assert.Equal(Tools.PluginPath, Tools.ExpandFolderVariables("%plugin%"));
            // Doubled slashes and backslashes both collapse to single forward slashes.
            Assert.Equal("a/b/c/d", Tools.FixSeparators(@"a//b\\c\d"));
        }

        [Fact]
        public void PathEqualComparesFullPathsIgnoringCaseAndTreatsBlanksAsEqual()
        {
            // Both sides are made full paths before comparing, so a/../B matches b. Two blank
            // strings are equal, but a blank string never matches a non-blank one.
            Assert.True(Tools.PathEqual("a/../B", "b"));
            Assert.True(Tools.PathEqual("", " "));
            Assert.False(Tools.PathEqual("a", ""));
            Assert.False(Tools.PathEqual("a", "c"));
        }

        [Fact]
        public void DoricoFolderPicksTheNewestDoricoVersion()
        {
            // Versions are compared as numbers, not text: 10 beats 5.1 and 4, although "10" would
            // sort before "4" as a string. The folder not named Dorico is ignored.
            foreach (var name in new[] { "Dorico 4", "Dorico 10", "Dorico Pro 5.1", "Other 20" })
            {
                Directory.CreateDirectory(Path.Combine(home, ".config", "Steinberg", name));
            }
            var folder = new DoricoFolder();
            Assert.Equal(Path.Combine(home, ".config", "Steinberg", "Dorico 10"), folder.Path);
            Assert.Equal("10", folder.Version);
            Assert.True(folder.IsFound);
        }
    }
}
