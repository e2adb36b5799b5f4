/*
 * Checks that a 51200-byte chunk comes back byte for byte equal after being compressed, then
 * encrypted, then decrypted, then uncompressed.
 */
using System;
using RPCViewerDnDUtility.CommonClasses;
using Xunit;

namespace RPCViewerDnDUtility.Tests
{
    public class ChunkCodecTests
    {
        [Fact]
        public void LanChunkSurvivesCompressionAndEncryptionBothWays()
        {
            byte[] chunk = new byte[51200];
            new Random(7).NextBytes(chunk);
            // Zeroing every third byte gives the random data some redundancy to compress.
            for (int i = 0; i < chunk.Length; i += 3)
            {
                chunk[i] = 0;
            }
            // Kept apart, so the check holds even if a codec changes chunk in place.
            byte[] original = (byte[])chunk.Clone();

            // As FTSubSet.SendChunkForProcessingWithCompression sends it and
            // MainWindow.StartRestoreEngine reads it on a LAN connection.
            byte[] sent = new AESEncryptionTool().EncryptData(new CompressionHelper().CompressData(chunk));
            byte[] received = new CompressionHelper().UncompressData(new AESEncryptionTool().DecryptData(sent));

            Assert.Equal(original, received);
        }
    }
}
