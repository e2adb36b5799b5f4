using System.Security.Cryptography;

namespace RPCViewerDnDUtility.CommonClasses
{
    /// <summary>
    /// AES (CBC, PKCS7) of the file chunks on a LAN connection, with the key and IV that both ends
    /// of that connection share. LAN chunks are encrypted after compression; websocket chunks are
    /// sent as they are.
    /// </summary>
    public class AESEncryptionTool
    {
        private static readonly byte[] Key = { 0x18, 0x31, 0x6F, 0xBB, 0xE4, 0xFF, 0x77, 0xF2, 0x5C, 0xA1, 0x2A, 0xCA, 0x8F, 0x3A, 0xC5, 0xE2, 0xF1, 0x72, 0x32, 0x24, 0xBE, 0x02, 0xA6, 0x54, 0x56, 0x78, 0x86, 0xDC, 0x16, 0x4F, 0x9B, 0xD3 };
        private static readonly byte[] IV = { 0x20, 0x7E, 0x71, 0xA3, 0x78, 0xD9, 0x18, 0xB4, 0x3C, 0x88, 0x28, 0xAC, 0x44, 0xA3, 0x86, 0x62 };

        public byte[] EncryptData(byte[] data)
        {
            using (Aes aes = Aes.Create())
            using (ICryptoTransform encryptor = aes.CreateEncryptor(Key, IV))
            {
                return encryptor.TransformFinalBlock(data, 0, data.Length);
            }
        }

        public byte[] DecryptData(byte[] data)
        {
            using (Aes aes = Aes.Create())
            using (ICryptoTransform decryptor = aes.CreateDecryptor(Key, IV))
            {
                return decryptor.TransformFinalBlock(data, 0, data.Length);
            }
        }
    }
}
