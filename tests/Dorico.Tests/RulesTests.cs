/*
 * Exercises the settings rules directly in the test process. A SettingsHandler subclass marks its
 * properties with CanBeEmpty, DelayedSave and DoNotSave. HandleSetting converts text to each
 * property's type and returns true only on a real change. EnumerateChangedProperties lists the
 * changed JSON names and sets the delayedSave and pendingSave flags. ContentSaver takes the
 * DoNotSave values out for serializing and puts them back, and the last test covers the string
 * extensions.
 */
using Dorico.Actions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Dorico.Tests
{
    /// <summary>
    /// The rules that the jobs rest on, called in the test process.
    /// </summary>
    public class RulesTests
    {
        /// <summary>
        /// Each default gives the tests a known old value to compare against; Number starts as
        /// null, so its first value is a change.
        /// </summary>
        public class Settings : SettingsHandler
        {
            [JsonProperty("s")] public string Text { get; set; } = "old";
            [CanBeEmpty][JsonProperty("e")] public string Optional { get; set; } = "old";
            [JsonProperty("b")] public bool Flag { get; set; }
            [JsonProperty("i")] public int? Number { get; set; }
            [JsonProperty("n")] public int Count { get; set; } = 5;
            [DelayedSave][JsonProperty("cmd")] public List<string> Commands { get; set; } = [];
            [DoNotSave][JsonProperty("l")] public List<string> Items { get; set; } = ["a"];
            [DoNotSave][JsonProperty("h")] public string Html { get; set; } = "<b>x</b>";
        }

        [Fact]
        public void HandleSettingRefusesEmptyWithoutCanBeEmptyConvertsAndSeesOnlyRealChanges()
        {
            var settings = new Settings();
            // Empty text is refused for a property without CanBeEmpty, the value is kept and
            // nothing counts as changed.
            Assert.False(settings.HandleSetting("s", "", out _));
            Assert.Equal("old", settings.Text);
            Assert.False(settings.ChangeMade);

            // With CanBeEmpty the empty string is accepted, and the previous value comes back
            // through old.
            Assert.True(settings.HandleSetting("e", "", out var old));
            Assert.Equal("old", old);
            Assert.Equal("", settings.Optional);

            // bool parsing ignores case, so "true" after "True" is no change and returns false.
            Assert.True(settings.HandleSetting("b", "True", out _));
            Assert.True(settings.Flag);
            Assert.False(settings.HandleSetting("b", "true", out _));
            Assert.True(settings.HandleSetting("i", "12", out _));
            Assert.Equal(12, settings.Number);
            Assert.False(settings.HandleSetting("i", "12", out _));
            // A value that doesn't parse is refused and the old value is kept.
            Assert.False(settings.HandleSetting("b", "yes", out _));
            Assert.True(settings.Flag);
            Assert.False(settings.HandleSetting("i", "x", out _));
            Assert.Equal(12, settings.Number);
            // The non-nullable int keeps its default of 5 when the text doesn't parse.
            Assert.False(settings.HandleSetting("n", "x", out _));
            Assert.Equal(5, settings.Count);
            // An unknown name is refused, while ChangeMade stays true from the earlier changes.
            Assert.False(settings.HandleSetting("unknown", "x", out _));
            Assert.True(settings.ChangeMade);
        }

        [Fact]
        public void EnumerateChangedPropertiesDelaysListSavesAndKeepsAPendingSave()
        {
            var settings = new Settings();
            // Only cmd differs from the defaults, so it alone is listed. Because it is
            // DelayedSave, it sets delayedSave, and pendingSave records that a save is owed.
            var changes = settings.EnumerateChangedProperties(JObject.Parse("{\"cmd\":[\"Edit.Undo\"],\"s\":\"old\"}"));
            Assert.Equal(["cmd"], changes.Select(c => c.Name));
            Assert.True(settings.delayedSave);
            Assert.True(settings.pendingSave);

            // With no change, delayedSave is cleared but pendingSave stays set.
            Assert.Empty(settings.EnumerateChangedProperties(JObject.Parse("{\"s\":\"old\"}")));
            Assert.False(settings.delayedSave);
            Assert.True(settings.pendingSave);

            // A change to a property without DelayedSave in the same batch clears delayedSave,
            // even though cmd also changed.
            settings.EnumerateChangedProperties(JObject.Parse("{\"s\":\"\",\"cmd\":[\"Edit.Redo\"]}"));
            Assert.False(settings.delayedSave);
        }

        [Fact]
        public void ContentSaverLeavesDoNotSaveValuesOutAndPutsThemBack()
        {
            var settings = new Settings();
            // SaveDynamicContent nulls the DoNotSave properties, so JObject.FromObject writes them
            // as null, and it returns the removed values; other properties serialize unchanged.
            var removed = ContentSaver.SaveDynamicContent(typeof(Settings), settings);
            var saved = JObject.FromObject(settings);
            Assert.Equal(JTokenType.Null, saved["l"].Type);
            Assert.Equal(JTokenType.Null, saved["h"].Type);
            Assert.Equal("old", (string)saved["s"]);

            // Passing the returned values to RestoreDynamicContent writes them back.
            ContentSaver.RestoreDynamicContent(typeof(Settings), settings, removed);
            Assert.Equal(["a"], settings.Items);
            Assert.Equal("<b>x</b>", settings.Html);
        }

        [Fact]
        public void StringExtensionsFoldRowsTurnEscapesIntoLineBreaksAndStripDoubleHashes()
        {
            // OnOneRow turns both the platform newline and a bare \n into ¤.
            Assert.Equal("a¤b¤c", ("a" + Environment.NewLine + "b\nc").OnOneRow());
            // A literal backslash followed by n or N becomes the platform newline.
            Assert.Equal("a" + Environment.NewLine + "b" + Environment.NewLine + "c", "a\\nb\\Nc".EnsureProperLinefeed());
            // "##" becomes "#", yet "#a## b", which begins with a hash, comes back unchanged.
            Assert.Equal("C# and F#", "C## and F##".StripDoubleHash());
            Assert.Equal("#a## b", "#a## b".StripDoubleHash());
        }
    }
}
