/*
 * Exercises the file, copy, dump and watcher helpers against a fresh temp folder per test, which
 * the constructor creates and Dispose removes recursively. The tests assert how names, bytes and
 * events come back, including null and missing-folder cases.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using SOLNOTEC.Support;
using Xunit;

namespace SOLNOTEC.Tests
{
    public class SupportTests : IDisposable
    {
        private readonly string temp = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        public SupportTests()
        {
            Directory.CreateDirectory(temp);
        }

        public void Dispose()
        {
            Directory.Delete(temp, true);
        }

        [Fact]
        public void WriteAtomicCreatesTheFolderAndReplacesWithoutTempFile()
        {
            string folder = Path.Combine(temp, "sub");
            // The first write creates the missing "sub" folder and the second replaces the
            // content. Afterwards only "f" is in the folder, so no temporary file is left behind.
            SOLNOTECFile.WriteAtomic(folder, "f", "one");
            SOLNOTECFile.WriteAtomic(folder, "f", "two");
            Assert.Equal("two", File.ReadAllText(Path.Combine(folder, "f")));
            Assert.Equal(new[] { "f" }, Directory.GetFiles(folder).Select(Path.GetFileName));
        }

        [Fact]
        public void SetFlagKeepsAnExistingFlagAndClearsIt()
        {
            // Setting a flag writes text starting "Value set (" only when the file is absent, so a
            // later set keeps "kept". Clearing deletes the file, and clearing an absent flag must
            // not throw.
            SOLNOTECFile.SetFlag(temp, "f", true);
            Assert.StartsWith("Value set (", File.ReadAllText(Path.Combine(temp, "f")));
            File.WriteAllText(Path.Combine(temp, "f"), "kept");
            SOLNOTECFile.SetFlag(temp, "f", true);
            Assert.Equal("kept", File.ReadAllText(Path.Combine(temp, "f")));
            SOLNOTECFile.SetFlag(temp, "f", false);
            Assert.False(SOLNOTECFile.Exists(temp, "f"));
            SOLNOTECFile.SetFlag(temp, "f", false);
        }

        [Fact]
        public void ListSortsOrdinalSkipsTempFilesAndMissingFolders()
        {
            foreach (string name in new[] { "b", "B", "a.txt", "c.tmp", "d.TMP" })
            {
                File.WriteAllText(Path.Combine(temp, name), string.Empty);
            }
            // The sort is ordinal, so "B" (0x42) comes before "a.txt" and "b" (0x61). Temporary
            // files are skipped whatever the case of ".tmp", and a pattern narrows the listing.
            Assert.Equal(new[] { "B", "a.txt", "b" }, SOLNOTECFile.List(temp));
            Assert.Equal(new[] { "a.txt" }, SOLNOTECFile.List(temp, "*.txt"));
            Assert.Empty(SOLNOTECFile.List(Path.Combine(temp, "none")));
        }

        [Fact]
        public void CopyMapsBytesToCharsOneToOne()
        {
            // Each byte maps to the char with the same code, so 0xff becomes U+00FF. Back to bytes
            // only the low byte is kept, so U+0134 becomes 0x34.
            Assert.Equal("\u00ffA", SOLNOTECCopy.BytesToString(new byte[] { 0xff, 0x41 }));
            Assert.Equal(new byte[] { 0x41, 0x34 }, SOLNOTECCopy.StringToBytes("A\u0134"));
            Assert.Equal(string.Empty, SOLNOTECCopy.BytesToString(null));
            Assert.Empty(SOLNOTECCopy.StringToBytes(null));
        }

        /// <summary>
        /// Only "\x" followed by two hex digits, in either case, is decoded. "\x4" at the end,
        /// "\xZ1" and "\y41" stay as written, and null gives an empty string.
        /// </summary>
        [Theory]
        [InlineData(@"\x41\x62c", "Abc")]
        [InlineData(@"\x0d\x0A", "\r\n")]
        [InlineData(@"a\x4", @"a\x4")]
        [InlineData(@"\xZ1\y41", @"\xZ1\y41")]
        [InlineData(null, "")]
        public void ToBinaryStringDecodesOnlyFullHexEscapes(string input, string expected)
        {
            Assert.Equal(expected, SOLNOTECCopy.ToBinaryString(input));
        }

        [Fact]
        public void HexDumpsBytesWithANewlineEvery20()
        {
            // Output is the prefix followed by space-separated lowercase hex pairs, with a newline
            // after every 20 bytes. For example, 21 bytes give twenty "00" pairs, then "\n", then
            // "ff".
            Assert.Equal("Hex 0d 0a", SOLNOTECDump.Hex("Hex ", "\r\n"));
            Assert.Equal("L", SOLNOTECDump.Hex("L", new byte[0]));
            Assert.Equal(string.Empty, SOLNOTECDump.Hex(null, (byte[])null));
            Assert.Equal(string.Join(" ", Enumerable.Repeat("00", 20)) + "\nff", SOLNOTECDump.Hex(string.Empty, new byte[20].Append((byte)0xff).ToArray()));
        }

        [Fact]
        public void WatcherReportsEventsRelativeToTheWatchedFolder()
        {
            // "sub" exists before the watcher starts, so its creation is not among the events.
            Directory.CreateDirectory(Path.Combine(temp, "sub"));
            ConcurrentQueue<SOLNOTECFileEvent> events = new ConcurrentQueue<SOLNOTECFileEvent>();
            using (SOLNOTECFileWatcher watcher = new SOLNOTECFileWatcher(temp, "*", true))
            {
                watcher.onEvent = events.Enqueue;
                watcher.Start();
                Directory.CreateDirectory(Path.Combine(temp, "dir"));
                File.WriteAllText(Path.Combine(temp, "sub", "a"), string.Empty);
                File.Move(Path.Combine(temp, "sub", "a"), Path.Combine(temp, "sub", "b"));
                // The rename is the last step, so waiting for it gives the earlier events time to
                // arrive.
                Assert.True(TestController.WaitFor(() => events.Any(e => e.change == SOLNOTECFileChange.Renamed)));
            }
            SOLNOTECFileEvent renamed = events.First(e => e.change == SOLNOTECFileChange.Renamed);
            // Paths in ToString are relative to the watched folder and use "/". The folder field
            // is absolute and ends with "/", and oldName holds only the old file name.
            Assert.Equal("Renamed sub/a -> sub/b", renamed.ToString());
            Assert.Equal(temp + "/sub/", renamed.folder);
            Assert.Equal("a", renamed.oldName);
            Assert.Contains(events, e => e.ToString() == "Created sub/a" && !e.isDirectory);
            Assert.Contains(events, e => e.ToString() == "Created dir" && e.isDirectory);
        }
    }
}
