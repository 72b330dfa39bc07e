// Stand-in for System.Security.Cryptography.ProtectedData (Windows DPAPI) off Windows: the members
// DpapiSecretStore calls, encrypting with AES-GCM under a random key kept in a file only the
// current user can read, so a secret written by one user cannot be read by another.
using System.Text;

namespace System.Security.Cryptography
{
    public enum DataProtectionScope
    {
        CurrentUser,
        LocalMachine,
    }

    public static class ProtectedData
    {
        private static readonly Lazy<byte[]> UserKey = new(LoadUserKey);

        public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
        {
            var nonce = RandomNumberGenerator.GetBytes(AesGcm.NonceByteSizes.MaxSize);
            var tag = new byte[AesGcm.TagByteSizes.MaxSize];
            var cipher = new byte[userData.Length];
            using var aes = new AesGcm(UserKey.Value, tag.Length);
            aes.Encrypt(nonce, userData, cipher, tag, optionalEntropy);
            return [.. nonce, .. tag, .. cipher];
        }

        public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
        {
            var nonceSize = AesGcm.NonceByteSizes.MaxSize;
            var tagSize = AesGcm.TagByteSizes.MaxSize;
            if (encryptedData.Length < nonceSize + tagSize) throw new CryptographicException("The data is not protected.");
            var clear = new byte[encryptedData.Length - nonceSize - tagSize];
            using var aes = new AesGcm(UserKey.Value, tagSize);
            aes.Decrypt(encryptedData.AsSpan(0, nonceSize), encryptedData.AsSpan(nonceSize + tagSize),
                encryptedData.AsSpan(nonceSize, tagSize), clear, optionalEntropy);
            return clear;
        }

        private static byte[] LoadUserKey()
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".garroro-dpapi");
            var path = Path.Combine(dir, "user.key");
            if (File.Exists(path)) return Convert.FromBase64String(File.ReadAllText(path, Encoding.ASCII));
            Directory.CreateDirectory(dir, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            var key = RandomNumberGenerator.GetBytes(32);
            File.WriteAllText(path, Convert.ToBase64String(key), Encoding.ASCII);
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            return key;
        }
    }
}
