/*
 * Checks that a value written through one IniFile instance reads back through another. It also
 * checks that rewriting a key replaces its line rather than adding one, that section names match
 * regardless of case, and that keys missing from a section, or from a file that doesn't exist yet,
 * read as an empty string.
 */
using System;
using System.IO;
using RPCViewerDnDUtility.CommonClasses;
using Xunit;

namespace RPCViewerDnDUtility.Tests
{
    public class IniFileTests : IDisposable
    {
        private readonly string path = Path.Combine(Path.GetTempPath(), "dnd-" + Guid.NewGuid().ToString("N") + ".ini");

        public void Dispose()
        {
            File.Delete(path);
        }

        [Fact]
        public void WrittenValueReadsBackThroughAnotherInstanceAndMissingKeysReadEmpty()
        {
            // The file doesn't exist yet at this point.
            Assert.Equal(string.Empty, new IniFile(path).Read("FTSessionID", "host-1"));

            IniFile writer = new IniFile(path);
            writer.Write("DroppedFileTransferRate0", "0", "General Settings");
            writer.Write("FTSessionID", "abc", "host-1");
            writer.Write("DroppedFileTransferRate0", "42", "General Settings");
            writer.Write("DroppedFilePath0", @"C:\a\b.txt", "General Settings");

            IniFile reader = new IniFile(path);
            // The lower-case section name still finds "General Settings".
            Assert.Equal("42", reader.Read("DroppedFileTransferRate0", "general settings"));
            Assert.Equal(@"C:\a\b.txt", reader.Read("DroppedFilePath0", "General Settings"));
            Assert.Equal("abc", reader.Read("FTSessionID", "host-1"));
            Assert.Equal(string.Empty, reader.Read("FTSessionID", "General Settings"));
            Assert.Equal(string.Empty, reader.Read("Proxy", "Proxy Settings"));
            // Writing 42 replaced the earlier 0 line instead of adding a second one.
            Assert.Single(File.ReadAllLines(path), line => line.StartsWith("DroppedFileTransferRate0"));
        }
    }
}
