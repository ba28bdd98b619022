using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace lanleRa.Installer.Custom
{
    /// <summary>
    /// Holds several unrelated schemes; only EncryptStringAES and DecryptStringAES are used by the
    /// installer config code.
    /// </summary>
    public class EncryptionHelper
    {
        private const string blankString = "SmartConnectBlankString";
        private readonly SymmetricAlgorithm cryptoProvider;
        private readonly byte[] keyBytes = Encoding.ASCII.GetBytes("DES__KEY");

        public static string EncryptionKey = "RC2__KEY";

        public EncryptionHelper()
        {
            this.cryptoProvider = new DESCryptoServiceProvider();
        }

        public EncryptionHelper(SymmetricAlgorithm cryptoProvider)
        {
            this.cryptoProvider = cryptoProvider;
        }

        public static string EncryptText(string openText)
        {
            // RC2 with the same bytes used as both key and IV, so equal plain texts always give
            // equal output.
            var rsp = new RC2CryptoServiceProvider();
            var key = Encoding.ASCII.GetBytes(EncryptionKey);
            var ictEnc = rsp.CreateEncryptor(key, key);

            using (var ms = new MemoryStream())
            {
                using (var encStream = new CryptoStream(ms, ictEnc, CryptoStreamMode.Write))
                {
                    // Text is encoded as UTF-16, two bytes per character, and must be decoded the
                    // same way.
                    var tmp = Encoding.Unicode.GetBytes(openText);
                    encStream.Write(tmp, 0, tmp.Length);
                    // Writes the final padded block before the buffer is read; without it the last
                    // block is lost.
                    encStream.FlushFinalBlock();
                    var cypherTextBytes = ms.ToArray();
                    return Convert.ToBase64String(cypherTextBytes);
                }
            }
        }

        /// <summary>
        /// Decrypts a string that was encrypted with the EncryptText method.
        /// </summary>
        /// <param name="encryptedText"></param>
        public static string DecryptText(string encryptedText)
        {
            //we need a new provider each time. if we use the stored/static one, it will only decrypt the first string
            var rsp = new RC2CryptoServiceProvider();
            var key = Encoding.ASCII.GetBytes(EncryptionKey);
            var ictDec = rsp.CreateDecryptor(key, key);

            //Création d'un stream de lecture depuis une chaîne de caractère encodée en Base64
            using (var ms = new MemoryStream(Convert.FromBase64String(encryptedText)))
            {
                //Création d'un stream de déchiffrement qui utilise un stream de lecture
                //préalablement initialisé avec une chaîne de caractère encodée Base 64
                using (var decStream = new CryptoStream(ms, ictDec, CryptoStreamMode.Read))
                {
                    //Le stream de déchiffrement s'utilise comme un stream classique
                    //A la différence près que pour lire en clair il faut lire le stream chiffré sous-jacent
                    //Etant donné que nous ne savons pas combien de caractères contient la chaîne en clair finale,
                    //nous ne pouvons pas créer un array de byte pour lire le décryptStram
                    //Nous obligeant ainsi à utiliser une liste de byte pour effectuer la lecture par byte du décryptStram
                    //Etant donné que le stream est de type Unicode, nous sommes certains que chaque caractère sera encodé en deux byte
                    var result = new List<byte>();
                    // Reads one byte at a time because the plain length is unknown until the
                    // stream ends.
                    int aByte;
                    do
                    {
                        aByte = decStream.ReadByte();
                        if (aByte != -1)
                        {
                            result.Add(Convert.ToByte(aByte));
                        }
                    } while (aByte != -1);
                    //On obtient un tableau de byte et on sait qu'il faut deux byte pour obtenir un caractère unicdoe

                    return Encoding.Unicode.GetString(result.ToArray());
                }
            }
        }



        /// <summary>
        /// Encrypts a string
        /// </summary>
        /// <param name="password">Password to encrypt</param>
        /// <returns>Encrypted password</returns>
        public string Encrypt(string password)
        {
            using (var ms = new MemoryStream())
            {
                var encryptor = cryptoProvider.CreateEncryptor(keyBytes, keyBytes);
                using (var cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
                {
                    using (var sw = new StreamWriter(cs))
                    {
                        sw.Write(password);
                        sw.Flush();
                        cs.FlushFinalBlock();
                        // GetBuffer can be larger than the data, so only the first Length bytes
                        // are encoded.
                        return Convert.ToBase64String(ms.GetBuffer(), 0, (int) ms.Length);
                    }
                }
            }
        }

        /// <summary>
        /// Decrypts an encrypted string
        /// </summary>
        /// <param name="encryptedPassword">Password to decrypt</param>
        /// <returns>Decrypted password</returns>
        public string Decrypt(string encryptedPassword)
        {
            using (var ms = new MemoryStream(Convert.FromBase64String(encryptedPassword)))
            {
                var decryptor = cryptoProvider.CreateDecryptor(keyBytes, keyBytes);
                using (var cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read))
                {
                    using (var sr = new StreamReader(cs))
                    {
                        return sr.ReadToEnd();
                    }
                }
            }
        }

        private static readonly byte[] salt = Encoding.ASCII.GetBytes("SALT_PLACEHOLDER");
        private static readonly byte[] iv = Encoding.ASCII.GetBytes("IV__PLACEHOLDER_");
    
        /// <summary>
        /// Output is Base64 of a 4-byte IV length, then the IV, then the cipher text;
        /// DecryptStringAES reads the same layout.
        /// </summary>
        public static string EncryptStringAES(string plainText)
        {
            // Null or empty input throws, so an empty setting cannot be stored.
            if (string.IsNullOrEmpty(plainText))
                throw new ArgumentNullException("plainText");

            var passphrase = "PASSPHRASE_PLACEHOLDER";
            string outStr = null;
            RijndaelManaged aesAlg = null;

            try
            {
                // Derive a new Encryption Key using PBKDF2 with 1000 rounds
                var keyDerivationFunction = new Rfc2898DeriveBytes(passphrase, salt);
                aesAlg = new RijndaelManaged();
                aesAlg.Key = keyDerivationFunction.GetBytes(aesAlg.KeySize / 8);

                // Create AES Encryptor from Key
                var encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV);

                using (var msEncrypt = new MemoryStream())
                {
                    // The length prefix uses machine byte order from BitConverter, and the
                    // decrypting side reads it the same way.
                    msEncrypt.Write(BitConverter.GetBytes(aesAlg.IV.Length), 0, 4);
                    msEncrypt.Write(aesAlg.IV, 0, aesAlg.IV.Length);

                    using (var csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                    {
                        using (var swEncrypt = new StreamWriter(csEncrypt))
                        {
                            swEncrypt.Write(plainText);
                        }
                    }

                    // Taken after the crypto stream is disposed, which flushes the final padded
                    // block into the memory stream.
                    outStr = Convert.ToBase64String(msEncrypt.ToArray());
                }
            }
            finally
            {
                // Clear the RijndaelManaged object.
                if (aesAlg != null)
                    aesAlg.Clear();
            }

            // Return the encrypted bytes from the memory stream.
            return outStr;
        }

        /// <summary>
        /// Throws on empty input; GetEncryptedValue relies on that to return an empty string for
        /// unset settings.
        /// </summary>
        public static string DecryptStringAES(string cipherText)
        {
            if (string.IsNullOrEmpty(cipherText))
                throw new ArgumentNullException("cipherText");

            var passphrase = "PASSPHRASE_PLACEHOLDER";
            RijndaelManaged aesAlg = null;
            string plaintext = null;

            try
            {
                // Derive the key, given the salt
                var keyDerivationFunction = new Rfc2898DeriveBytes(passphrase, salt);

                // Create AES algorithm with derived key
                var cipherBytes = Convert.FromBase64String(cipherText);
                using (var msDecrypt = new MemoryStream(cipherBytes))
                {
                    aesAlg = new RijndaelManaged();
                    aesAlg.Key = keyDerivationFunction.GetBytes(aesAlg.KeySize / 8);
                    // The IV is read first and leaves the stream positioned at the cipher text.
                    aesAlg.IV = ReadByteArray(msDecrypt);

                    // Create Decryptor and Decrypt
                    var decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);

                    using (var csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                    {
                        using (var srDecrypt = new StreamReader(csDecrypt))
                        {
                            plaintext = srDecrypt.ReadToEnd();
                        }
                    }
                }
            }
            finally
            {
                // Clear the RijndaelManaged object.
                if (aesAlg != null)
                    aesAlg.Clear();
            }

            return plaintext;
        }

        /// <summary>
        /// Reads a 4-byte length and then exactly that many bytes; a short read from a truncated
        /// value throws.
        /// </summary>
        private static byte[] ReadByteArray(Stream s)
        {
            var rawLength = new byte[sizeof(int)];
            if (s.Read(rawLength, 0, rawLength.Length) != rawLength.Length)
            {
                throw new SystemException("Stream did not contain properly formatted byte array");
            }

            // A corrupt length prefix can be negative or huge, making this allocation fail.
            var buffer = new byte[BitConverter.ToInt32(rawLength, 0)];
            if (s.Read(buffer, 0, buffer.Length) != buffer.Length)
            {
                throw new SystemException("Did not read byte array properly");
            }

            return buffer;
        }
    }
}
