using System.IO;
using System.IO.Compression;

namespace RPCViewerDnDUtility.CommonClasses
{
    /// <summary>
    /// GZip compression of file chunks: each V2H chunk is compressed before it is sent, each H2V
    /// chunk uncompressed after it arrives.
    /// </summary>
    public class CompressionHelper
    {
        public byte[] CompressData(byte[] data)
        {
            using (MemoryStream output = new MemoryStream())
            {
                using (GZipStream gzip = new GZipStream(output, CompressionMode.Compress))
                {
                    gzip.Write(data, 0, data.Length);
                }
                return output.ToArray();
            }
        }

        public byte[] UncompressData(byte[] data)
        {
            using (GZipStream gzip = new GZipStream(new MemoryStream(data), CompressionMode.Decompress))
            using (MemoryStream output = new MemoryStream())
            {
                gzip.CopyTo(output);
                return output.ToArray();
            }
        }
    }
}
