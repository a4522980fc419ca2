/*
 * Exercises the license layer against real folders. Each test builds a LicenseKey for the test
 * assembly, then drives it by touching or deleting files in the shared SOLNOTEC license, database,
 * SDK and dev folders. It polls with TestController.WaitFor until the key's asynchronous reactions
 * show. Entry builds the expected entry path through the same entryName the library uses, so
 * existence checks follow key, id and the fixed version "1.2.3". The constructor empties those
 * folders before every test, and the xUnit collection keeps tests sharing them from running in
 * parallel. A per-test temp folder serves the tests of the pure file helpers.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using SOLNOTEC.License;
using Xunit;

namespace SOLNOTEC.Tests
{
    [Collection("SOLNOTEC folder")]
    public partial class LicenseTests : IDisposable
    {
        /// <summary>
        /// Used as a key that the tests expect to leave the key unlicensed.
        /// </summary>
        private const string InvalidKey = "0000-0000-0000-0000-0000-0000-0000";
        private static readonly Assembly Asm = typeof(LicenseTests).Assembly;
        /// <summary>
        /// The assembly's simple name, used as the SKU part of entry names and as the flag file
        /// name in the SDK and Dev folders.
        /// </summary>
        private static readonly string Dll = Asm.GetName().Name;
        /// <summary>
        /// Unique per test because xUnit creates a new instance for each test; Dispose removes it
        /// recursively.
        /// </summary>
        private readonly string temp = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        public LicenseTests()
        {
            // Only files are removed and subfolders stay; a folder that does not exist yet is
            // skipped so a first run works.
            foreach (string folder in new[] { SOLNOTECDirectory.Database, SOLNOTECDirectory.License, SOLNOTECDirectory.SDK, SOLNOTECDirectory.Dev })
            {
                if (!Directory.Exists(folder)) continue;
                foreach (string file in Directory.GetFiles(folder)) File.Delete(file);
            }
            Directory.CreateDirectory(temp);
        }

        public void Dispose()
        {
            Directory.Delete(temp, true);
        }

        private static string Entry(string key, string id = "")
        {
            // The result is appended straight to the License folder path. For example, Entry("")
            // gives "~" + Dll + "~~1.2.3", and Entry(InvalidKey, "room7") puts the key first and
            // "room7" third, following the entryName cases below.
            return SOLNOTECDirectory.License + SOLNOTECLicenseFiles.entryName(Dll, key, id, "1.2.3");
        }

        private static void Touch(string path)
        {
            // An empty file is enough because every flag check here only looks at whether the file
            // exists.
            File.WriteAllText(path, string.Empty);
        }

        [Fact]
        public void GraceRunningIsLicensedWithAnEntryUntilDispose()
        {
            // Without a grace argument the key starts licensed and writes an entry under the empty
            // key.
            using (LicenseKey key = new LicenseKey(Asm))
            {
                Assert.True(key.isLicensed);
                Assert.False(key.noLicense);
                Assert.True(File.Exists(Entry("")));
                // Disposing explicitly inside the using checks that Dispose removes the entry; the
                // using block then disposes a second time.
                key.Dispose();
                Assert.False(File.Exists(Entry("")));
            }
        }

        [Fact]
        public void NoGraceIsUnlicensedFromTheStart()
        {
            // A grace of 0 leaves the key unlicensed as soon as it is constructed.
            using (LicenseKey key = new LicenseKey(Asm, 0))
            {
                Assert.False(key.isLicensed);
            }
        }

        [Fact]
        public void ShortGraceElapsesToUnlicensed()
        {
            using (LicenseKey key = new LicenseKey(Asm, 1))
            {
                int raised = 0;
                // The callback may arrive on another thread, hence Interlocked; exactly one raise
                // is expected when the short grace ends.
                key.onLicensed = () => Interlocked.Increment(ref raised);
                Assert.True(TestController.WaitFor(() => raised == 1));
                Assert.False(key.isLicensed);
            }
        }

        [Fact]
        public void InvalidKeyStaysUnlicensedAndItsEntryFollowsKeyAndId()
        {
            using (LicenseKey key = new LicenseKey(Asm, 0))
            {
                // Setting a key moves the entry from the empty-key name to a name carrying that
                // key.
                key.Changed(InvalidKey);
                Assert.False(key.isLicensed);
                Assert.True(File.Exists(Entry(InvalidKey)));
                Assert.False(File.Exists(Entry("")));
                // The id "room 7" is stored as "room7" because entryName strips spaces, and the
                // entry is renamed instead of duplicated.
                key.setID("room 7");
                Assert.True(File.Exists(Entry(InvalidKey, "room7")));
                Assert.False(File.Exists(Entry(InvalidKey)));
            }
        }

        [Fact]
        public void IgnoreLicenseForcesLicensedWhileDebugStillFollowsDev()
        {
            using (LicenseKey key = new LicenseKey(Asm, 0))
            {
                // ignoreLicense forces licensed and noLicense, and no entry is written.
                key.ignoreLicense();
                Assert.True(key.isLicensed);
                Assert.True(key.noLicense);
                Assert.False(File.Exists(Entry("")));
                // All three development triggers are set so isDebugging turns on while the forced
                // license must hold.
                Touch(SOLNOTECDirectory.Database + SOLNOTECLicenseDigest.devFlag);
                Touch(SOLNOTECDirectory.SDK + Dll);
                Touch(SOLNOTECDirectory.Dev + Dll);
                Assert.True(TestController.WaitFor(() => key.isDebugging));
                // The short 0.2 second window must pass without the license dropping or an entry
                // appearing, so WaitFor is expected to return false.
                Assert.False(TestController.WaitFor(() => !key.isLicensed || File.Exists(Entry("")), 0.2));
            }
        }

        [Fact]
        public void DevFlagFollowsTheFileWithNoRestart()
        {
            using (LicenseKey key = new LicenseKey(Asm))
            {
                int raised = 0;
                // onDebugging is raised on each change of the dev flag, so creating the file gives
                // 1 and deleting it gives 2, with no new key.
                key.onDebugging = () => Interlocked.Increment(ref raised);
                Touch(SOLNOTECDirectory.Dev + Dll);
                Assert.True(TestController.WaitFor(() => raised == 1));
                Assert.True(key.isDebugging);
                File.Delete(SOLNOTECDirectory.Dev + Dll);
                Assert.True(TestController.WaitFor(() => raised == 2));
                Assert.False(key.isDebugging);
            }
        }

        [Fact]
        public void DevelopmentDatabaseWithSdkFlagForcesUnlicensedInGrace()
        {
            // The SDK flag is present before construction, so the later database dev flag combines
            // with it while the key is running.
            Touch(SOLNOTECDirectory.SDK + Dll);
            using (LicenseKey key = new LicenseKey(Asm))
            {
                Assert.True(key.isLicensed);
                Touch(SOLNOTECDirectory.Database + SOLNOTECLicenseDigest.devFlag);
                Assert.True(TestController.WaitFor(() => !key.isLicensed));
                // In this forced-unlicensed state a new key does not rename the entry; it stays
                // under the empty key.
                key.Changed(InvalidKey);
                Assert.True(File.Exists(Entry("")));
                Assert.False(File.Exists(Entry(InvalidKey)));
            }
        }

        [Fact]
        public void TestFlagSetsIsTesting()
        {
            // The testing flag is the DLL name plus the digest extension in the database folder.
            string flag = SOLNOTECDirectory.Database + Dll + SOLNOTECLicenseDigest.extension;
            using (LicenseKey key = new LicenseKey(Asm))
            {
                Touch(flag);
                Assert.True(TestController.WaitFor(() => key.isTesting));
                File.Delete(flag);
                Assert.True(TestController.WaitFor(() => !key.isTesting));
            }
        }

        [Fact]
        public void EntryDeletedFromOutsideIsWrittenAgain()
        {
            using (LicenseKey key = new LicenseKey(Asm))
            {
                // A watcher notices the outside deletion and writes the entry again within the
                // WaitFor window.
                File.Delete(Entry(""));
                Assert.True(TestController.WaitFor(() => File.Exists(Entry(""))));
            }
        }

        /// <summary>
        /// Fields join as key~sku~id~version. The key is uppercased, and one holding "~" becomes
        /// "-". Spaces and "~" are dropped from the id. The version keeps only its numeric part, so
        /// " v1.2.3-beta" becomes "1.2.3". Trailing empty or null fields are left off, but an empty
        /// id before a version stays as "~~".
        /// </summary>
        [Theory]
        [InlineData("ab-12", "", "1.2", "AB-12~X~~1.2")]
        [InlineData("AB", "i d~1", "", "AB~X~id1")]
        [InlineData("AB", null, null, "AB~X")]
        [InlineData("A~B", "", " v1.2.3-beta", "-~X~~1.2.3")]
        [InlineData(null, "", "", "~X")]
        public void EntryNameKeepsOnlySafeParts(string key, string id, string version, string expected)
        {
            Assert.Equal(expected, SOLNOTECLicenseFiles.entryName("X", key, id, version));
        }

        [Fact]
        public void EntryNameCapsEachPart()
        {
            // A 64-character key is kept, while 65 characters turn it into "-". An id is cut to 32
            // characters and a version to 16 rather than replaced.
            Assert.Equal(new string('A', 64) + "~X", SOLNOTECLicenseFiles.entryName("X", new string('A', 64)));
            Assert.Equal("-~X", SOLNOTECLicenseFiles.entryName("X", new string('A', 65)));
            Assert.Equal("~X~" + new string('1', 32), SOLNOTECLicenseFiles.entryName("X", "", new string('1', 40)));
            Assert.Equal("~X~~" + new string('1', 16), SOLNOTECLicenseFiles.entryName("X", "", "", new string('1', 20)));
        }

        /// <summary>
        /// Names with two to four "~"-separated fields are entries read in key~sku~id~version
        /// order. Anything else is not an entry and keeps its whole name in sku, and null gives an
        /// empty sku.
        /// </summary>
        [Theory]
        [InlineData("K~S", true, "S", "K", "", "")]
        [InlineData("K~S~I", true, "S", "K", "I", "")]
        [InlineData("K~S~I~1.2", true, "S", "K", "I", "1.2")]
        [InlineData("K~S~I~1.2~X", false, "K~S~I~1.2~X", "", "", "")]
        [InlineData("plain", false, "plain", "", "", "")]
        [InlineData(null, false, "", "", "", "")]
        public void ParseSplitsEntriesAndKeepsOtherNamesWhole(string name, bool isEntry, string sku, string key, string id, string version)
        {
            SkuKey result = SOLNOTECLicenseFiles.parse(name);
            Assert.Equal(isEntry, result.isEntry);
            Assert.Equal(sku, result.sku);
            Assert.Equal(key, result.key);
            Assert.Equal(id, result.id);
            Assert.Equal(version, result.version);
        }

        [Fact]
        public void ListParsesEveryFileAndMissingFolderIsEmpty()
        {
            // "K~S" parses as an entry with key K and sku S, while "flag" is a plain file whose
            // name lands in sku with an empty key.
            Touch(Path.Combine(temp, "K~S"));
            Touch(Path.Combine(temp, "flag"));
            Assert.Equal(new[] { "K/S/True", "/flag/False" },
                SOLNOTECLicenseFiles.list(temp).Select(x => x.key + "/" + x.sku + "/" + x.isEntry));
            // A folder that does not exist yields an empty list instead of throwing.
            Assert.Empty(SOLNOTECLicenseFiles.list(Path.Combine(temp, "none")));
        }

        [Fact]
        public void FlagExistsCountsTheSkuOrTheAllFlag()
        {
            // A flag counts when a file named after the sku exists or when the all-SKU flag file
            // exists.
            Assert.False(SOLNOTECLicenseFiles.flagExists(temp, "S"));
            Touch(Path.Combine(temp, "S"));
            Assert.True(SOLNOTECLicenseFiles.flagExists(temp, "S"));
            Assert.False(SOLNOTECLicenseFiles.flagExists(temp, "T"));
            Touch(Path.Combine(temp, SOLNOTECLicenseDigest.allFlag));
            Assert.True(SOLNOTECLicenseFiles.flagExists(temp, "T"));
        }

        [Fact]
        public void WriteFlagLeavesAnExistingFile()
        {
            File.WriteAllText(Path.Combine(temp, "a"), "kept");
            // writeFlag leaves an existing file's content alone and creates missing flags as empty
            // files.
            SOLNOTECLicenseFiles.writeFlag(temp, "a");
            SOLNOTECLicenseFiles.writeFlag(temp, "b");
            Assert.Equal("kept", File.ReadAllText(Path.Combine(temp, "a")));
            Assert.Equal(string.Empty, File.ReadAllText(Path.Combine(temp, "b")));
        }
    }
}
