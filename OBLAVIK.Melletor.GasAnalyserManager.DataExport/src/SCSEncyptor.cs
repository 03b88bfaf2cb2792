using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace OBLAVIK.Melletor.GasAnalyserManager.DataExport
{
    /// <summary>
    /// RSA-encrypts data with the public key held as an embedded resource in this assembly.
    /// </summary>
    public class SCSEncyptor
    {
        public byte[] Encrypt(string text)
        {
            byte[] fileData = Encoding.ASCII.GetBytes(text);
            return Encrypt(fileData);
        }

        public void EncryptFile(string sourceFilename, string destinationFilename)
        {
          
            // The encryption will be done in blocks of fixed size, smaller than the key size of the public key,
            // split for two reasons - literal way of overcoming the problem where a max block limit has been observed for a 2048bit key,
            // and to avoid setups choking when loading the whole file in whackingly large (>10Mb) files through memory with catastrophic results
            Assembly _assembly = Assembly.GetExecutingAssembly();
            RSACryptoServiceProvider rsaEncryptor = new RSACryptoServiceProvider();
            using (StreamReader SR = new StreamReader((_assembly.GetManifestResourceStream("OBLAVIK.Melletor.GasAnalyserManager.DataExport.PublicKey.xml"))))
            {
                rsaEncryptor.FromXmlString(SR.ReadToEnd());
                SR.Close();
            }

            // Key size in bytes, for example 2048 bits gives 256.
            var keySize = rsaEncryptor.KeySize / 8;
            using (FileStream source = new FileStream(sourceFilename, FileMode.Open))
            {
                // OAEP-SHA1 plaintext limit: bytes minus 2 minus twice the 20-byte hash, so 256 -
                // 2 - 40 = 214 for a 2048-bit key.
                var blockSize = keySize - 2 - (2 * SHA1.Create().ComputeHash(source).Length);
                
                int noBlocks = (int)source.Length;
                if (noBlocks >= blockSize)
                {
                    noBlocks = (int)source.Length / blockSize;
                }
                
                source.Position = 0;
                // The buffer is 1024 bytes, so a block size above that overflows the buffer on
                // Read.
                var byteBuffer = new byte[1024];
                var byteSpan = new ReadOnlySpan<byte>(byteBuffer);
                int length;
                using (var dest = new FileStream(destinationFilename, FileMode.Create))
                {
                    while ((length = source.Read(byteBuffer, 0, blockSize)) > 0)
                    {
                        var block = byteSpan.Slice(0, length);

                        // false selects OAEP padding, which matches the block size formula above.
                        var encryptedBlock = rsaEncryptor.Encrypt(block.ToArray(), false);
                        dest.Write(encryptedBlock, 0, encryptedBlock.Length);
                    }
                }
            }
        }

        /// <summary>
        /// Each plaintext line is encrypted on its own and written as one base64 line, so lines can
        /// be decrypted separately.
        /// </summary>
        public void EncryptFileBase64(string sourceFilename, string destinationFilename)
        {

            // The encryption will be done in blocks of fixed size, smaller than the key size of the public key,
            // split for two reasons - literal way of overcoming the problem where a max block limit has been observed for a 2048bit key,
            // and to avoid setups choking when loading the whole file in whackingly large (>10Mb) files through memory with catastrophic results
            Assembly _assembly = Assembly.GetExecutingAssembly();
            RSACryptoServiceProvider rsaEncryptor = new RSACryptoServiceProvider();
            using (StreamReader SR = new StreamReader((_assembly.GetManifestResourceStream("OBLAVIK.Melletor.GasAnalyserManager.DataExport.PublicKey.xml"))))
            {
                rsaEncryptor.FromXmlString(SR.ReadToEnd());
                SR.Close();
            }

            var keySize = rsaEncryptor.KeySize / 8;
            using (StreamReader source = new StreamReader(sourceFilename))
            {

                using (StreamWriter dest = new StreamWriter(destinationFilename))
                {
                    string line;
                    while ((line = source.ReadLine()) != null)
                    {
                        // ASCII encoding turns non-ASCII characters into '?', so they cannot be
                        // recovered after decryption.
                        var bytes = Encoding.ASCII.GetBytes(line);
                        var blockSize = keySize - 2 - (2 * SHA1.Create().ComputeHash(bytes).Length);
                        int length = bytes.Length;

                        // Loop runs noBlocks + 1 times; a 214-byte line gives 2 chunks, the second
                        // empty, and each chunk adds one full cipher block.
                        int noBlocks = length < blockSize ? 1 : length / blockSize;

                        var byteSpan = new ReadOnlySpan<byte>(bytes);

                        var returnList = new List<byte>();

                        for (int i = 0; i <= noBlocks; i++)
                        {
                            var skip = i * blockSize;

                            returnList.AddRange(rsaEncryptor.Encrypt(bytes.Skip(skip).Take(blockSize).ToArray(), false));
                        }

                        var base64line = Convert.ToBase64String(returnList.ToArray());

                        dest.WriteLine(base64line);

                    }
                }
            }
        }

        /// <summary>
        /// Same chunking as the per-line method, but over the whole byte array; the output is the
        /// concatenated cipher blocks.
        /// </summary>
        public byte[] Encrypt(byte[] fileData)
        {
            Assembly _assembly = Assembly.GetExecutingAssembly();
            RSACryptoServiceProvider rsaEncryptor = new RSACryptoServiceProvider();
            using (StreamReader SR = new StreamReader((_assembly.GetManifestResourceStream("OBLAVIK.Melletor.GasAnalyserManager.DataExport.PublicKey.xml"))))
            {
                rsaEncryptor.FromXmlString(SR.ReadToEnd());
                SR.Close();
            }

            int length = fileData.Length;

            var keySize = rsaEncryptor.KeySize / 8;
            var blockSize = keySize - 2 - (2 * SHA1.Create().ComputeHash(fileData).Length);
            int noBlocks = length < blockSize ? 1 : length / blockSize;

            var returnList = new List<byte>();

            for (int i = 0; i <= noBlocks; i++)
            {
                var skip = i * blockSize;

                returnList.AddRange(rsaEncryptor.Encrypt(fileData.Skip(skip).Take(blockSize).ToArray(), false));
            }

            return returnList.ToArray();
        }

    }
}
