using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace ReFragmentedLauncher
{
    internal sealed class PtrRoute
    {
        public string ptr_url;
        public string ptr_certificate_sha256;
    }

    internal static class Bootstrap
    {
        // Layout: ONE byte version discriminator, then AES-256 key+IV,
        // then ciphertext.
        internal static string DecodeText(byte[] data)
        {
            // Minimum 65 bytes: version byte 1, 32-byte key, 16-byte IV, and at least one 16-byte
            // block, since the default PKCS7 padding always adds one. The version must be 1,
            // matching what EncodeText writes.
            if (data.Length < 1 + 32 + 16 + 16 || data[0] != 1)
                throw new IOException("Invalid PTR service configuration.");

            using (Aes aes = Aes.Create())
            {
                aes.KeySize = 256;
                byte[] key = new byte[32];
                byte[] iv = new byte[16];
                Buffer.BlockCopy(data, 1, key, 0, 32);
                Buffer.BlockCopy(data, 33, iv, 0, 16);
                aes.Key = key;
                aes.IV = iv;
                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                {
                    // Ciphertext starts at offset 49 (1 + 32 + 16) and runs to the end of the
                    // blob.
                    byte[] text = decryptor.TransformFinalBlock(data, 49, data.Length - 49);
                    return Encoding.UTF8.GetString(text);
                }
            }
        }

        internal static byte[] EncodeText(string text)
        {
            byte[] plain = Encoding.UTF8.GetBytes(text);
            try
            {
                using (Aes aes = Aes.Create())
                {
                    aes.KeySize = 256;
                    aes.GenerateKey();
                    aes.GenerateIV();
                    using (MemoryStream output = new MemoryStream())
                    {
                        using (ICryptoTransform encryptor = aes.CreateEncryptor())
                        {
                            output.WriteByte(1);
                            output.Write(aes.Key, 0, 32);
                            output.Write(aes.IV, 0, 16);
                            byte[] encrypted = encryptor.TransformFinalBlock(plain, 0, plain.Length);
                            // A 40-byte JSON text pads to 48 bytes, so the blob is 49 + 48 = 97
                            // bytes.
                            output.Write(encrypted, 0, encrypted.Length);
                            return output.ToArray();
                        }
                    }
                }
            }
            finally
            {
                // Wipes the UTF-8 copy even if encryption throws; the input string itself is not
                // cleared.
                Array.Clear(plain, 0, plain.Length);
            }
        }

        internal static PtrRoute Decode(byte[] data)
        {
            return new JavaScriptSerializer().Deserialize<PtrRoute>(DecodeText(data));
        }

        internal static PtrRoute Read()
        {
            using (Stream stream =
                       Assembly.GetExecutingAssembly()
                               .GetManifestResourceStream("ptr-route.bin"))
            {
                // A missing resource yields null rather than an exception, so callers must handle
                // null.
                if (stream == null)
                    return null;
                using (MemoryStream buffer = new MemoryStream())
                {
                    stream.CopyTo(buffer);
                    return Decode(buffer.ToArray());
                }
            }
        }

        static void Main(string[] args)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            PtrRoute route = serializer.Deserialize<PtrRoute>(File.ReadAllText(args[0]));
            Uri url;
            // Only an absolute https address with a bare "/" path and no user info, query or
            // fragment passes. The hash must be exactly 64 lowercase hex characters, so uppercase
            // is rejected.
            bool ptrServiceInvalid = !Uri.TryCreate(
                route.ptr_url,
                UriKind.Absolute,
                out url) || url.Scheme != Uri.UriSchemeHttps ||
                url.AbsolutePath != "/" || url.UserInfo != "" ||
                url.Query != "" || url.Fragment != "" ||
                route.ptr_certificate_sha256 == null ||
                !Regex.IsMatch(route.ptr_certificate_sha256, "^[a-f0-9]{64}$");
            if (ptrServiceInvalid)
                throw new IOException("Invalid PTR service configuration.");
            byte[] encoded =  EncodeText(serializer.Serialize(route));
            // Round-trips the blob before writing, so the output file is never created from data
            // that fails to decode back to the same values.
            PtrRoute loaded = Decode(encoded);
            if (loaded.ptr_url !=  route.ptr_url ||
                loaded.ptr_certificate_sha256 != route.ptr_certificate_sha256)
                throw new IOException("PTR service verification failed.");
            File.WriteAllBytes(args[1], encoded);
        }
    }
}
