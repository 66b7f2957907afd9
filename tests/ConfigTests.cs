/*
 * Checks how a config module loads its primary JSON file, repairs it and merges extra part files
 * into it. TestConfig is the primary document with a Speed default of 5, and TestPart is the part
 * document. TestModule either reads only Test.json, or also reads an Addons folder and a Parts
 * folder, and it records the config it was given in Applied. Its merge hooks append prefixed part
 * names to Parts, so a test can read the merge order straight from that list. Each test gets a
 * new, unique folder, resolved under the application base directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;
using PrivaZa;
using Xunit;

namespace WorkingCharacterSwitch.Tests
{
    public sealed class TestConfig : ConfigDocumentBase
    {
        /// <summary>
        /// The type string "Test.Primary" is what the repair test expects in the rewritten file,
        /// and Speed 5 is the value a written or repaired file must hold.
        /// </summary>
        public TestConfig() : base("Test.Primary", ConfigDataMethod.Replace, 1) { }
        public int Speed { get; set; } = 5;
        public List<string> Parts { get; set; } = new List<string>();
    }

    public sealed class TestPart : ConfigDocumentBase
    {
        /// <summary>
        /// Part files must declare "Test.Part" to be merged; the folder test expects a part with
        /// any other DataType to be skipped.
        /// </summary>
        public TestPart() : base("Test.Part", ConfigDataMethod.Add, 1) { }
        public string Name { get; set; }
    }

    public sealed class TestModule : ConfigModuleBase<TestConfig>
    {
        private readonly bool _withFolders;

        /// <summary>
        /// The paths are relative, built from the folder name with "/". The tests expect the files
        /// under Root(folder), so the policy resolves them against the base directory.
        /// </summary>
        public TestModule(string folder, bool withFolders)
            : base("TestModule", "Test.Primary", withFolders
                ? ParseModifierPolicyFactory.Hybrid(folder + "/Test.json", folder + "/Addons", folder + "/Parts")
                : ParseModifierPolicyFactory.PrimaryReplace(folder + "/Test.json"))
        {
            // The same flag also decides whether AddonType and MultiJsonType are null, so a
            // primary-only module reports no part types.
            _withFolders = withFolders;
        }

        public TestConfig Applied { get; private set; }
        public override TestConfig CreateDefault() { return new TestConfig(); }
        /// <summary>
        /// The loaded config is stored as it is, so tests can check what was applied.
        /// </summary>
        public override void Apply(TestConfig config) { Applied = config; }
        public override Type AddonType { get { return _withFolders ? typeof(TestPart) : null; } }
        public override Type MultiJsonType { get { return _withFolders ? typeof(TestPart) : null; } }
        public override string AddonDataType { get { return "Test.Part"; } }
        public override string MultiJsonDataType { get { return "Test.Part"; } }
        public override object NormalizeAddon(object addon, object currentConfig) { return addon; }
        public override object NormalizeMultiJsonPart(object part, object currentConfig) { return part; }
        /// <summary>
        /// The part is cast to TestPart and appended with a prefix, e.g. a part named "a" becomes
        /// "addon:a" in the current config's Parts.
        /// </summary>
        public override object MergeAddon(object current, object addon) { return Add(current, "addon:" + ((TestPart)addon).Name); }
        public override object MergeMultiJsonPart(object current, object part) { return Add(current, "multi:" + ((TestPart)part).Name); }

        /// <summary>
        /// Mutates and returns the same config instance, so every merge adds to one shared Parts
        /// list.
        /// </summary>
        private static object Add(object current, string name)
        {
            TestConfig config = (TestConfig)current;
            config.Parts.Add(name);
            return config;
        }
    }

    public class ConfigTests
    {
        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, so each test has its own folder and
        /// never reads another test's files.
        /// </summary>
        private static string NewFolder()
        {
            return "cfg-" + Guid.NewGuid().ToString("N");
        }

        private static string Root(string folder)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, folder);
        }

        [Fact]
        public void MissingPrimaryIsWrittenFromDefaultsAndAnEditIsAppliedOnTheNextLoad()
        {
            string folder = NewFolder();
            string path = Path.Combine(Root(folder), "Test.json");
            TestModule module = new TestModule(folder, false);

            // No file exists yet, so the test expects the defaults to be written to disk with
            // Speed 5.
            Assert.True(OptionalConfigBridge.ApplyDefaultThenTryLoad(module));
            Assert.Equal(5, (int)JObject.Parse(File.ReadAllText(path))["Speed"]);

            JObject edited = JObject.Parse(File.ReadAllText(path));
            edited["Speed"] = 9;
            File.WriteAllText(path, edited.ToString());
            // A new module instance forces a fresh load from disk rather than reusing the earlier
            // Applied value.
            TestModule again = new TestModule(folder, false);
            Assert.True(OptionalConfigBridge.ApplyDefaultThenTryLoad(again));
            Assert.Equal(9, again.Applied.Speed);
        }

        /// <summary>
        /// One case is text that cannot be parsed. The other is valid JSON whose DataType belongs
        /// to another document. Both must be replaced by the defaults.
        /// </summary>
        [Theory]
        [InlineData("{ not json")]
        [InlineData("{ \"DataType\": \"Other.Type\", \"Speed\": 7 }")]
        public void BrokenOrForeignPrimaryIsRepairedToDefaults(string text)
        {
            string folder = NewFolder();
            string path = Path.Combine(Root(folder), "Test.json");
            Directory.CreateDirectory(Root(folder));
            File.WriteAllText(path, text);
            TestModule module = new TestModule(folder, false);

            // TryLoadAndApply is expected to report success even when it had to rewrite the file.
            Assert.True(OptionalConfigBridge.TryLoadAndApply(module));
            Assert.Equal(5, module.Applied.Speed);
            JObject repaired = JObject.Parse(File.ReadAllText(path));
            Assert.Equal("Test.Primary", (string)repaired["DataType"]);
            Assert.Equal(5, (int)repaired["Speed"]);
        }

        [Fact]
        public void MultiJsonThenAddonPartsMergeInFileOrderAndForeignPartsAreSkipped()
        {
            string folder = NewFolder();
            string root = Root(folder);
            Directory.CreateDirectory(Path.Combine(root, "Parts"));
            Directory.CreateDirectory(Path.Combine(root, "Addons"));
            // b.json is written before A.json, yet the expected order is a then b, so merging
            // follows the file names and not the order they were created.
            File.WriteAllText(Path.Combine(root, "Addons", "b.json"), "{ \"DataType\": \"Test.Part\", \"Name\": \"b\" }");
            File.WriteAllText(Path.Combine(root, "Addons", "A.json"), "{ \"DataType\": \"Test.Part\", \"Name\": \"a\" }");
            // c.json carries DataType "Other" and must not appear in Parts.
            File.WriteAllText(Path.Combine(root, "Addons", "c.json"), "{ \"DataType\": \"Other\", \"Name\": \"c\" }");
            File.WriteAllText(Path.Combine(root, "Parts", "p.json"), "{ \"DataType\": \"Test.Part\", \"Name\": \"p\" }");
            TestModule module = new TestModule(folder, true);

            Assert.True(OptionalConfigBridge.ApplyDefaultThenTryLoad(module));
            // The Parts folder's part is merged before any addon.
            Assert.Equal(new[] { "multi:p", "addon:a", "addon:b" }, module.Applied.Parts);
        }
    }
}
