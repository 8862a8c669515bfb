/*
 * Loads a saved SugarSync upload action and encrypts or decrypts text and files with a password.
 * ActionFactory accepts exactly one type GUID, and for it rebuilds a SugarSyncActionImpl from an
 * XML file through XmlSerializer, which hands parsing to that class's own ReadXml. EncryptUtility
 * derives a Rijndael key and IV from a password with PBKDF2 and uses them to encrypt or decrypt
 * files, or strings carried as Base64. WriteEncodeTextToXml is the writing half of the password
 * round trip, and the action's ReadXml reverses it with DecryptString using the same password.
 */
using System;
using System.Text;
using Mivolix.Action;
using Mivolix.DocumentCapture.Action;
using System.Xml;
using System.IO;
using System.Xml.Serialization;
using System.Security.Cryptography;

namespace Mivolix.Action
{
    /// <summary>
    /// The IActionFactory implementation for the SugarSync upload action.
    /// </summary>
    public class ActionFactory : IActionFactory
    {
        /// <summary>
        /// Internal so SugarSyncActionImpl.TypeId can build its GUID from this same text, which
        /// keeps the factory and the action reporting one type.
        /// </summary>
        internal const string TypeId = "d8b5e8a2-6c1f-4f3b-9a7e-2c4e1b0f5a93";

        /// <summary>
        /// Parsed once per factory instance, so each later comparison is a plain Guid equality.
        /// </summary>
        private readonly Guid SupportedTypeId = new Guid(TypeId);
        /// <summary>
        /// Constructor
        /// </summary>
        public ActionFactory()
        {
        }
        #region IActionFactory Members

        /// <summary>
        /// Used typeId is a supported action or not.
        /// </summary>
        /// <param name="typeId">typeId to check.</param>
        /// <returns>true if specified typeId is a supported action</returns>
        public virtual bool IsSupportedType(Guid typeId)
        {
            return typeId == SupportedTypeId;
        }
        /// <summary>
        /// Creates a SugarSync upload action object. 
        /// </summary>
        /// <param name="typeId">Guid value of the SugarSync action type.
        /// </param>
        /// <param name="fileName">File name to be deserialized.</param>
        /// <returns>IAction instance of the SugarSync action.</returns>
        public virtual IAction Create(Guid typeId, string fileName)
        {
            // Any other GUID gives null rather than an exception, so callers must check the
            // result.
            if (!IsSupportedType(typeId))
                return null;
            // SugarSyncActionImpl implements IXmlSerializable, so Deserialize calls its ReadXml
            // instead of mapping public properties, and the root element must be named
            // SugarSyncAction as its XmlRoot attribute declares.
            XmlSerializer serializer =
                new XmlSerializer(typeof(SugarSyncActionImpl));

            // Opening the reader throws if the file does not exist; the using block closes the
            // file even when Deserialize throws.
            using (StreamReader reader = new StreamReader(fileName))
            {
                return (SugarSyncActionImpl)serializer.Deserialize(reader);
            }
            
        }
        #endregion

        #region IActionFactory Members


        public Guid[] GetSupportedTypeId()
        {
            // The array always has one element, the same GUID that IsSupportedType accepts.
            Guid[] ret = new Guid[1];
            ret[0] = SupportedTypeId;
            return ret;
        }

        #endregion
    }

    internal class EncryptUtility
    {
        #region Pri methods
        public EncryptUtility()
        {
        }

        /// <summary>
        /// Key and IV come from one PBKDF2 byte stream, so the same password always yields the same
        /// pair; this is what lets each Decrypt method reverse its Encrypt counterpart without
        /// storing key or IV.
        /// </summary>
        private static void GetKeyIV(string password, int keyBitSize, 
                                     out byte[] key, 
                                     int blockBitSize, out byte[] iv)
        {
            // Default Salt string
            byte[] bsalt = System.Text.Encoding.UTF8.GetBytes("SALT_PLACEHOLDER");
            Rfc2898DeriveBytes keyGenerator = new Rfc2898DeriveBytes(password, bsalt);
            keyGenerator.IterationCount = 1000;

            // With RijndaelManaged's default 256-bit key and 128-bit block, this takes the first
            // 32 bytes as the key and the next 16 as the IV; swapping these two calls would change
            // both values and existing ciphertext would no longer decrypt.
            key = keyGenerator.GetBytes(keyBitSize / 8);
            iv = keyGenerator.GetBytes(blockBitSize / 8);
        }

        #endregion

        /// <summary>
        /// Encrypts a whole file in 1 KB chunks; the output file is created or truncated before any
        /// input is read.
        /// </summary>
        public static void EncryptFile(string inputFilePath,
                                                  string outputFilePath,
                                                  string password)
        {
            using (RijndaelManaged EncryptorData = new RijndaelManaged())
            {
                byte[] key;
                byte[] iv;

                GetKeyIV(password, EncryptorData.KeySize, out key,
                         EncryptorData.BlockSize, out iv);

                EncryptorData.Key = key;
                EncryptorData.IV = iv;

                using (FileStream fDestination = new FileStream(outputFilePath, FileMode.Create, FileAccess.Write))
                {
                    ICryptoTransform transform = EncryptorData.CreateEncryptor();
                    // The CryptoStream writes the final padded block only when it is disposed, so
                    // all writes must happen inside this using block.
                    using (CryptoStream EncryptStream = new CryptoStream(fDestination, transform, CryptoStreamMode.Write))
                    {
                        using (FileStream inputStream = new FileStream(inputFilePath, FileMode.Open, FileAccess.Read))
                        {

                            byte[] Buffer = new byte[1024];
                            int ReadLen;

                            while ((ReadLen = inputStream.Read(Buffer, 0, Buffer.Length)) > 0)
                            {
                                EncryptStream.Write(Buffer, 0, ReadLen);
                            }

                        }
                    }
                    transform.Dispose();
                }
            }
        }

        /// <summary>
        /// With a wrong password or a damaged file, the padding check normally throws
        /// CryptographicException near the end of the read, and by then the output file has already
        /// been created and partly written.
        /// </summary>
        public static void DecryptFile(string inputFilePath,
                                                  string outputFilePath,
                                                  string password)
        {

            using (RijndaelManaged EncryptorData = new RijndaelManaged())
            {
                byte[] key;
                byte[] iv;

                GetKeyIV(password, EncryptorData.KeySize, out key,
                         EncryptorData.BlockSize, out iv);

                EncryptorData.Key = key;
                EncryptorData.IV = iv;
                using (FileStream fSource = new FileStream(inputFilePath, FileMode.Open, FileAccess.Read))
                {

                    ICryptoTransform transform = EncryptorData.CreateDecryptor();


                    CryptoStream DecryptStream = new CryptoStream(fSource, transform, CryptoStreamMode.Read);
                    using (FileStream outputStream = new FileStream(outputFilePath, FileMode.Create, FileAccess.Write))
                    {
                        byte[] Buffer = new byte[1024];
                        int ReadLen;

                        // Each Read returns plaintext bytes, and 0 only after the final block has
                        // been decrypted and its padding removed.
                        while ((ReadLen = DecryptStream.Read(Buffer, 0, Buffer.Length)) > 0)
                        {
                            outputStream.Write(Buffer, 0, ReadLen);
                        }

                        DecryptStream.Close();
                        transform.Dispose();
                    }
                }
            }

        }
        /// <summary>
        /// Inverse of EncryptString: Base64 text is decoded to bytes and then decrypted as UTF-8;
        /// input that is not Base64 throws FormatException from Convert before any decryption.
        /// </summary>
        internal static string DecryptString(string encryptedString, string password)
        {

            using (RijndaelManaged EncryptorData = new RijndaelManaged())
            {
                byte[] key;
                byte[] iv;

                GetKeyIV(password, EncryptorData.KeySize, out key,
                         EncryptorData.BlockSize, out iv);

                EncryptorData.Key = key;
                EncryptorData.IV = iv;

                byte[] data = Convert.FromBase64String(encryptedString);

                using (MemoryStream fSource = new MemoryStream(data))
                {

                    ICryptoTransform transform = EncryptorData.CreateDecryptor();


                    CryptoStream DecryptStream = new CryptoStream(fSource, transform, CryptoStreamMode.Read);

                    using (StreamReader reader = new StreamReader(DecryptStream, System.Text.Encoding.UTF8))
                    {
                        return reader.ReadToEnd();
                    }
                }
            }
        }

        /// <summary>
        /// UTF-8 text is encrypted with PKCS7 padding and returned as Base64; for example, a 5-byte
        /// string pads to one 16-byte block, which becomes 24 Base64 characters, and a 16-byte
        /// string needs a second block of padding, giving 32 bytes.
        /// </summary>
        public static string EncryptString(string inputString, string password)
        {
            using (RijndaelManaged EncryptorData = new RijndaelManaged())
            {
                byte[] key;
                byte[] iv;

                GetKeyIV(password, EncryptorData.KeySize, out key,
                         EncryptorData.BlockSize, out iv);

                EncryptorData.Key = key;
                EncryptorData.IV = iv;

                using (MemoryStream fDestination = new MemoryStream())
                {
                    ICryptoTransform transform = EncryptorData.CreateEncryptor();
                    using (CryptoStream EncryptStream = new CryptoStream(fDestination, transform, CryptoStreamMode.Write))
                    {
                        byte[] data = System.Text.Encoding.UTF8.GetBytes(inputString);

                        using (MemoryStream inputStream = new MemoryStream(data))
                        {

                            byte[] Buffer = new byte[1024];
                            int ReadLen;

                            while ((ReadLen = inputStream.Read(Buffer, 0, Buffer.Length)) > 0)
                            {
                                EncryptStream.Write(Buffer, 0, ReadLen);
                            }
                        }
                    }
                    transform.Dispose();
                    // This reads the buffer only after the CryptoStream has been disposed, because
                    // the last block is flushed then; MemoryStream.ToArray still works after the
                    // stream is closed.
                    byte[] encryptedData = fDestination.ToArray();
                    return Convert.ToBase64String(encryptedData);
                }
            }
        }

        /// <summary>
        /// Writes one element whose content is the password-encrypted form of text; ReadXml in the
        /// action reverses it with DecryptString and the same password.
        /// </summary>
        public static void WriteEncodeTextToXml(XmlWriter writer,
                                                string nodeName,
                                                string text,
                                                string password)
        {
            // Empty text is written unencrypted as an empty element; a null text throws here when
            // Length is read.
            if (text.Length == 0)
            {
                writer.WriteElementString(nodeName, text);
                return;
            }

            try
            {
                string encodePassword =
                    Mivolix.Action.EncryptUtility.EncryptString(text,
                                                               password);
                writer.WriteElementString(nodeName, encodePassword);
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                // If encryption fails, the plain text is written, and the reader's fallback then
                // takes any value that cannot be decrypted as plain text.
                writer.WriteElementString(nodeName, text);
            }
        }
    }
}
