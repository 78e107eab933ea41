using System;
using System.Runtime.InteropServices;

namespace Lanlara.SmartCard.Security
{
    /// <summary>
    /// Class for wrapping functions from SmartSupport.dll
    /// </summary>
    public class SupportDllCrypto
    {
        /// <summary>
        /// Opaque native SHA-1 context buffer. It holds the state between Init, Update and Final,
        /// so one instance runs one running hash at a time.
        /// </summary>
        private byte[] sha1Context = new byte[92];
        private GCHandle sha1ContextPinned;
        private IntPtr sha1ContextPtr;

        /// <summary>
        /// Standart CRC32 calculation stages
        /// </summary>
        public enum CrcStage : byte
        {
            /// <summary>
            /// Start calculation
            /// </summary>
            Crc32Start = 0x01,
            /// <summary>
            /// Continue calculation
            /// </summary>
            Crc32Continue = 0x00,
            /// <summary>
            /// Finalize
            /// </summary>
            Crc32Finalize = 0x02,
            /// <summary>
            /// Start and finalize as one calculation
            /// </summary>
            Crc32StartAndFinalize = 0x03,
        };

        /// <summary>
        /// Default constructor
        /// </summary>
        public SupportDllCrypto()
        {
            // The context is pinned for the life of the object so the address passed to the native
            // SHA-1 calls stays valid across calls; an unpinned array could be moved by the GC
            // between Update calls.
            sha1ContextPinned = GCHandle.Alloc(sha1Context, GCHandleType.Pinned);
            sha1ContextPtr = sha1ContextPinned.AddrOfPinnedObject();
        }
        /// <summary>
        /// Destructor. Releases pinned SHA1 context
        /// </summary>
        ~SupportDllCrypto()
        {
            // The finalizer frees the pin. Any exception is swallowed so that finalization never
            // throws.
            try
            {
                sha1ContextPinned.Free();
            }
            catch { }
        }

        /// <summary>
        /// Set odd parity for data
        /// </summary>
        /// <param name="data">data to change</param>
        public static void SetOddParityBits(byte[] data)
        {
            unsafe
            {
                fixed (byte* p = data)
                {
                    // The parity is adjusted in place in the caller's array.
                    SS_SetOddParityBits(p, data.Length);
                }
            }
        }

        /// <summary>
        /// Generate array of random data. Length of array equals to length of input data
        /// </summary>
        /// <param name="randomData">Array for random data</param>
        public static void GetRandomData(byte[] randomData)
        {
            unsafe
            {
                fixed (byte* p = randomData)
                {
                    // The array is filled in place; its length decides how many random bytes are
                    // produced.
                    SS_GetRandom(p, (uint)randomData.Length);
                }
            }
        }
        /// <summary>
        /// Generate random data and return it as string
        /// </summary>
        /// <param name="dataLength">Length of random data</param>
        /// <param name="randomData">Generated random data</param>
        public static void GetRandomData(int dataLength, out string randomData)
        {
            byte[] random = new byte[dataLength];
            GetRandomData(random);
            // Each byte becomes two hex characters, so the string is 2 * dataLength characters
            // long.
            randomData = StringConvert.ByteArrayToHexString(random);			
        }
        /// <summary>
        /// Generate random data and return it as array
        /// </summary>
        /// <param name="dataLength">Length of random data</param>
        /// <returns>Generated random data</returns>
        public static byte[] GetRandomData(int dataLength)
        {
            byte[] random = new byte[dataLength];
            unsafe
            {
                fixed (byte* p = random)
                {
                    SS_GetRandom(p, (uint)random.Length);
                }
            }
            return random;
        }

        /// <summary>
        /// 3DES cipher in ECB mode
        /// </summary>
        /// <param name="data">Data to encrypt. Length must be multiple of 8</param>
        /// <param name="key">Key to encrypt. Do not change contents</param>
        /// <returns>Encrypted data or null if error occured</returns>
        public static byte[] Encrypt3DesEcb(byte[] data, byte[] key)
        {
            byte[] result = null;
            // The data must be non-empty whole 8-byte blocks and the key must be 16 bytes
            // (double-length); otherwise the method returns null without calling native code.
            if ((data.Length % 8) != 0 || key.Length != 16 || data.Length == 0)
            {
                return null;
            }
            // The native routine works in place, so a copy is encrypted and the caller's data is
            // left unchanged.
            result = new byte[data.Length];
            Util.memcpy(result, 0, data, 0, data.Length);
            unsafe
            {
                fixed (byte* pbData = result)
                {
                    fixed (byte* pbKey = key)
                    {
                        // A return value of 0 from the native call means success; any other value
                        // gives null.
                        if (SS_TripleDesEncryptECB(pbData, (uint)data.Length, pbKey) == 0)
                        {
                            return result;
                        }
                        else
                        {
                            return null;
                        }
                    }
                } 
            }
        }
        /// <summary>
        /// 3DES decryption in ECB mode
        /// </summary>
        /// <param name="data">Data to decrypt. Length must be multiple of 8</param>
        /// <param name="key">Key to decrypt. Do not change contents</param>
        /// <returns>Decrypted data or null if error occured</returns>
        public static byte[] Decrypt3DesEcb(byte[] data, byte[] key)
        {
            byte[] result = null;
            if ((data.Length % 8) != 0 || key.Length != 16 || data.Length == 0)
            {
                return null;
            }
            result = new byte[data.Length];
            Util.memcpy(result, 0, data, 0, data.Length);
            unsafe
            {
                fixed (byte* pbData = result)
                    fixed (byte* pbKey = key)
                    {
                        if (SS_TripleDesDecryptECB(pbData, (uint)data.Length, pbKey) == 0)
                        {
                            return result;
                        }
                        else
                        {
                            return null;
                        }
                    }
            }
        }
        /// <summary>
        /// 3DES cipher in CBC mode with zero vector
        /// </summary>
        /// <param name="data">Data to encrypt. Length must be multiple of 8</param>
        /// <param name="key">Key to encrypt. Do not change contents</param>
        /// <returns>Encrypted data or null if error occured</returns>
        public static byte[] Encrypt3DesCbc(byte[] data, byte[] key)
        {
            byte[] result = null;
            if ((data.Length % 8) != 0 || key.Length != 16 || data.Length == 0)
            {
                return null;
            }
            result = new byte[data.Length];
            Util.memcpy(result, 0, data, 0, data.Length);
            unsafe
            {
                fixed (byte* pbData = result)
                    fixed (byte* pbKey = key)
                    {
                        if (SS_TripleDesEncryptCBC(pbData, (uint)data.Length, pbKey) == 0)
                        {
                            return result;
                        }
                        else
                        {
                            return null;
                        }
                    }
            }
        }
        /// <summary>
        /// 3DES cipher in CBC mode with defined vector
        /// </summary>
        /// <param name="data">Data to encrypt. Length must be multiple of 8</param>
        /// <param name="key">Key to encrypt. Do not change contents</param>
        /// <param name="iv">Initialisation vector for cipher. Length must be 8</param>
        /// <returns>Encrypted data or null if error occured</returns>
        public static byte[] Encrypt3DesCbc(byte[] data, byte[] key, byte[] iv)
        {
            byte[] result = null;
            if ((data.Length % 8) != 0 || key.Length != 16 || data.Length == 0 || iv.Length != 8)
            {
                return null;
            }
            result = new byte[data.Length];
            Util.memcpy(result, 0, data, 0, data.Length);
            // XOR-ing the IV into the first plaintext block before a zero-IV CBC pass gives the
            // same output as CBC with this IV, because zero-IV CBC encrypts the first block
            // unchanged.
            for (int i = 0; i < 8; i++)
            {
                result[i] ^= iv[i];
            }
            unsafe
            {
                fixed (byte* pbData = result)
                    fixed (byte* pbKey = key)
                    {
                        if (SS_TripleDesEncryptCBC(pbData, (uint)data.Length, pbKey) == 0)
                        {
                            return result;
                        }
                        else
                        {
                            return null;
                        }
                    }
            }
        }
        /// <summary>
        /// 3DES decryption in CBC mode with zero vector
        /// </summary>
        /// <param name="data">Data to decrypt. Length must be multiple of 8</param>
        /// <param name="key">Key to decrypt. Do not change contents</param>
        /// <returns>Decrypted data or null if error occured</returns>
        public static byte[] Decrypt3DesCbc(byte[] data, byte[] key)
        {
            byte[] result = null;
            if ((data.Length % 8) != 0 || key.Length != 16 || data.Length == 0)
            {
                return null;
            }
            result = new byte[data.Length];
            Util.memcpy(result, 0, data, 0, data.Length);
            unsafe
            {
                fixed (byte* pbData = result)
                    fixed (byte* pbKey = key)
                    {
                        if (SS_TripleDesDecryptCBC(pbData, (uint)data.Length, pbKey) == 0)
                        {
                            return result;
                        }
                        else
                        {
                            return null;
                        }
                    }
            }
        }
        /// <summary>
        /// 3DES decryption in CBC mode with defined vector
        /// </summary>
        /// <param name="data">Data to decrypt. Length must be multiple of 8</param>
        /// <param name="key">Key to decrypt. Do not change contents</param>
        /// <param name="iv">Initialisation vector for cipher. Length must be 8</param>
        /// <returns>Decrypted data or null if error occured</returns>
        public static byte[] Decrypt3DesCbc(byte[] data, byte[] key, byte[] iv)
        {
            byte[] result = null;
            if ((data.Length % 8) != 0 || key.Length != 16 || data.Length == 0 || iv.Length != 8)
            {
                return null;
            }
            result = new byte[data.Length];
            Util.memcpy(result, 0, data, 0, data.Length);
            unsafe
            {
                fixed (byte* pbData = result)
                    fixed (byte* pbKey = key)
                    {
                        if (SS_TripleDesDecryptCBC(pbData, (uint)data.Length, pbKey) == 0)
                        {
                            // The native call decrypts with a zero IV, so the first block comes
                            // out XOR-ed only with zero; XOR-ing it with the IV afterwards gives
                            // true CBC output for this IV. Later blocks are already chained to the
                            // ciphertext.
                            for (int i = 0; i < 8; i++)
                            {
                                result[i] ^= iv[i];
                            }
                            return result;
                        }
                        else
                        {
                            return null;
                        }
                    }
            }
        }

        /// <summary>
        /// 3DES 3 key cipher in ECB mode
        /// </summary>
        /// <param name="data">Data to encrypt. Length must be multiple of 8</param>
        /// <param name="key">Key to encrypt. Do not change contents</param>
        /// <returns>Encrypted data or null if error occured</returns>
        public static byte[] Encrypt3Des3Ecb(byte[] data, byte[] key)
        {
            byte[] result = null;
            // Three-key variant: the key must be 24 bytes.
            if ((data.Length % 8) != 0 || key.Length != 24 || data.Length == 0)
            {
                return null;
            }
            result = new byte[data.Length];
            Util.memcpy(result, 0, data, 0, data.Length);
            unsafe
            {
                fixed (byte* pbData = result)
                {
                    fixed (byte* pbKey = key)
                    {
                        if (SS_TripleDes3EncryptECB(pbData, (uint)data.Length, pbKey) == 0)
                        {
                            return result;
                        }
                        else
                        {
                            return null;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// 3DES 3 key decryption in ECB mode
        /// </summary>
        /// <param name="data">Data to decrypt. Length must be multiple of 8</param>
        /// <param name="key">Key to decrypt. Do not change contents</param>
        /// <returns>Decrypted data or null if error occured</returns>
        public static byte[] Decrypt3Des3Ecb(byte[] data, byte[] key)
        {
            byte[] result = null;
            if (data.Length % 8 != 0 || key.Length != 24 || data.Length == 0)
            {
                return null;
            }
            result = new byte[data.Length];
            Util.memcpy(result, 0, data, 0, data.Length);
            unsafe
            {
                fixed (byte* pbData = result)
                {
                    fixed (byte* pbKey = key)
                    {
                        if (SS_TripleDes3DecryptECB(pbData, (uint)data.Length, pbKey) == 0)
                        {
                            return result;
                        }
                        else
                        {
                            return null;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// 3DES 3 key cipher in CBC mode with zero vector
        /// </summary>
        /// <param name="data">Data to encrypt. Length must be multiple of 8</param>
        /// <param name="key">Key to encrypt. Do not change contents</param>
        /// <returns>Encrypted data or null if error occured</returns>
        public static byte[] Encrypt3Des3Cbc(byte[] data, byte[] key)
        {
            byte[] result = null;
            if ((data.Length % 8) != 0 || key.Length != 24 || data.Length == 0)
            {
                return null;
            }
            result = new byte[data.Length];
            Util.memcpy(result, 0, data, 0, data.Length);
            unsafe
            {
                fixed (byte* pbData = result)
                {
                    fixed (byte* pbKey = key)
                    {
                        if (SS_TripleDes3EncryptCBC(pbData, (uint)data.Length, pbKey) == 0)
                        {
                            return result;
                        }
                        else
                        {
                            return null;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// 3DES 3 key cipher in CBC mode with defined vector
        /// </summary>
        /// <param name="data">Data to encrypt. Length must be multiple of 8</param>
        /// <param name="key">Key to encrypt. Do not change contents</param>
        /// <param name="iv">Initialisation vector for cipher. Length must be 8</param>
        /// <returns>Encrypted data or null if error occured</returns>
        public static byte[] Encrypt3Des3Cbc(byte[] data, byte[] key, byte[] iv)
        {
            byte[] result = null;
            if ((data.Length % 8) != 0 || key.Length != 24 || data.Length == 0 || iv.Length != 8)
            {
                return null;
            }
            result = new byte[data.Length];
            Util.memcpy(result, 0, data, 0, data.Length);
            // The IV is folded into the first block so that the zero-IV native CBC yields CBC
            // under this IV.
            for (int i = 0; i < 8; i++)
            {
                result[i] ^= iv[i];
            }
            unsafe
            {
                fixed (byte* pbData = result)
                    fixed (byte* pbKey = key)
                    {
                        if (SS_TripleDes3EncryptCBC(pbData, (uint)data.Length, pbKey) == 0)
                        {
                            return result;
                        }
                        else
                        {
                            return null;
                        }
                    }
            }
        }
        /// <summary>
        /// 3DES 3 key decryption in CBC mode with zero vector
        /// </summary>
        /// <param name="data">Data to decrypt. Length must be multiple of 8</param>
        /// <param name="key">Key to decrypt. Do not change contents</param>
        /// <returns>Decrypted data or null if error occured</returns>
        public static byte[] Decrypt3Des3Cbc(byte[] data, byte[] key)
        {
            byte[] result = null;
            if ((data.Length % 8) != 0 || key.Length != 24 || data.Length == 0)
            {
                return null;
            }
            result = new byte[data.Length];
            Util.memcpy(result, 0, data, 0, data.Length);
            unsafe
            {
                fixed (byte* pbData = result)
                    fixed (byte* pbKey = key)
                    {
                        if (SS_TripleDes3DecryptCBC(pbData, (uint)data.Length, pbKey) == 0)
                        {
                            return result;
                        }
                        else
                        {
                            return null;
                        }
                    }
            }
        }
        /// <summary>
        /// 3DES 3 key decryption in CBC mode with defined vector
        /// </summary>
        /// <param name="data">Data to decrypt. Length must be multiple of 8</param>
        /// <param name="key">Key to decrypt. Do not change contents</param>
        /// <param name="iv">Initialisation vector for cipher. Length must be 8</param>
        /// <returns>Decrypted data or null if error occured</returns>
        public static byte[] Decrypt3Des3Cbc(byte[] data, byte[] key, byte[] iv)
        {
            byte[] result = null;
            if ((data.Length % 8) != 0 || key.Length != 24 || data.Length == 0 || iv.Length != 8)
            {
                return null;
            }
            result = new byte[data.Length];
            Util.memcpy(result, 0, data, 0, data.Length);
            unsafe
            {
                fixed (byte* pbData = result)
                    fixed (byte* pbKey = key)
                    {
                        if (SS_TripleDes3DecryptCBC(pbData, (uint)data.Length, pbKey) == 0)
                        {
                            // After a zero-IV decrypt, only the first plaintext block still needs
                            // the IV XOR-ed back in.
                            for (int i = 0; i < 8; i++)
                            {
                                result[i] ^= iv[i];
                            }
                            return result;
                        }
                        else
                        {
                            return null;
                        }
                    }
            }
        }

        /// <summary>
        /// Single DES cipher in ECB mode
        /// </summary>
        /// <param name="data">Data to encrypt. Length must be multiple of 8</param>
        /// <param name="key">Key to encrypt. Do not change contents</param>
        /// <returns>Encrypted data or null if error occured</returns>
        public static byte[] EncryptDesEcb(byte[] data, byte[] key)
        {
            byte[] result = null;
            // Single DES takes an 8-byte key.
            if ((data.Length % 8) != 0 || key.Length != 8 || data.Length == 0)
            {
                return null;
            }
            result = new byte[data.Length];
            Util.memcpy(result, 0, data, 0, data.Length);
            unsafe
            {
                fixed (byte* pbData = result)
                {
                    fixed (byte* pbKey = key)
                    {
                        if (SS_DesEncryptECB(pbData, (uint)data.Length, pbKey) == 0)
                        {
                            return result;
                        }
                        else
                        {
                            return null;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Single DES decryption in ECB mode
        /// </summary>
        /// <param name="data">Data to decrypt. Length must be multiple of 8</param>
        /// <param name="key">Key to decrypt. Do not change contents</param>
        /// <returns>Decrypted data or null if error occured</returns>
        public static byte[] DecryptDesEcb(byte[] data, byte[] key)
        {
            byte[] result = null;
            if ((data.Length % 8) != 0 || key.Length != 8 || data.Length == 0)
            {
                return null;
            }
            result = new byte[data.Length];
            Util.memcpy(result, 0, data, 0, data.Length);
            unsafe
            {
                fixed (byte* pbData = result)
                {
                    fixed (byte* pbKey = key)
                    {
                        if (SS_DesDecryptECB(pbData, (uint)data.Length, pbKey) == 0)
                        {
                            return result;
                        }
                        else
                        {
                            return null;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Single DES cipher in CBC mode with zero vector
        /// </summary>
        /// <param name="data">Data to encrypt. Length must be multiple of 8</param>
        /// <param name="key">Key to encrypt. Do not change contents</param>
        /// <returns>Encrypted data or null if error occured</returns>
        public static byte[] EncryptDesCbc(byte[] data, byte[] key)
        {
            byte[] result = null;
            if ((data.Length % 8) != 0 || key.Length != 8 || data.Length == 0)
            {
                return null;
            }
            result = new byte[data.Length];
            Util.memcpy(result, 0, data, 0, data.Length);
            unsafe
            {
                fixed (byte* pbData = result)
                    fixed (byte* pbKey = key)
                    {
                        if (SS_DesEncryptCBC(pbData, (uint)data.Length, pbKey) == 0)
                        {
                            return result;
                        }
                        else
                        {
                            return null;
                        }
                    }
            }
        }
        /// <summary>
        /// Single DES cipher in CBC mode with defined vector
        /// </summary>
        /// <param name="data">Data to encrypt. Length must be multiple of 8</param>
        /// <param name="key">Key to encrypt. Do not change contents</param>
        /// <param name="iv">Initialisation vector for cipher. Length must be 8</param>
        /// <returns>Encrypted data or null if error occured</returns>
        public static byte[] EncryptDesCbc(byte[] data, byte[] key, byte[] iv)
        {
            byte[] result = null;
            if ((data.Length % 8) != 0 || key.Length != 8 || data.Length == 0 || iv.Length != 8)
            {
                return null;
            }
            result = new byte[data.Length];
            Util.memcpy(result, 0, data, 0, data.Length);
            // The first block is pre-XOR-ed with the IV; the native CBC call starts from a zero
            // vector.
            for (int i = 0; i < 8; i++)
            {
                result[i] ^= iv[i];
            }
            unsafe
            {
                fixed (byte* pbData = result)
                fixed (byte* pbKey = key)
                {
                    if (SS_DesEncryptCBC(pbData, (uint)data.Length, pbKey) == 0)
                    {
                        return result;
                    }
                    else
                    {
                        return null;
                    }
                }
            }
        }
        /// <summary>
        /// Single DES decryption in CBC mode with zero vector
        /// </summary>
        /// <param name="data">Data to decrypt. Length must be multiple of 8</param>
        /// <param name="key">Key to decrypt. Do not change contents</param>
        /// <returns>Decrypted data or null if error occured</returns>
        public static byte[] DecryptDesCbc(byte[] data, byte[] key)
        {
            byte[] result = null;
            if ((data.Length % 8) != 0 || key.Length != 8 || data.Length == 0)
            {
                return null;
            }
            result = new byte[data.Length];
            Util.memcpy(result, 0, data, 0, data.Length);
            unsafe
            {
                fixed (byte* pbData = result)
                    fixed (byte* pbKey = key)
                    {
                        if (SS_DesDecryptCBC(pbData, (uint)data.Length, pbKey) == 0)
                        {
                            return result;
                        }
                        else
                        {
                            return null;
                        }
                    }
            }            
        }
        /// <summary>
        /// Single DES decryption in CBC mode with defined vector
        /// </summary>
        /// <param name="data">Data to decrypt. Length must be multiple of 8</param>
        /// <param name="key">Key to decrypt. Do not change contents</param>
        /// <param name="iv">Initialisation vector for cipher. Length must be 8</param>
        /// <returns>Decrypted data or null if error occured</returns>
        public static byte[] DecryptDesCbc(byte[] data, byte[] key, byte[] iv)
        {
            byte[] result = null;
            if ((data.Length % 8) != 0 || key.Length != 8 || data.Length == 0 || iv.Length != 8)
            {
                return null;
            }
            result = new byte[data.Length];
            Util.memcpy(result, 0, data, 0, data.Length);
            unsafe
            {
                fixed (byte* pbData = result)
                    fixed (byte* pbKey = key)
                    {
                        if (SS_DesDecryptCBC(pbData, (uint)data.Length, pbKey) == 0)
                        {
                            // The IV XOR is applied only when the native call succeeds and only to
                            // the first 8 bytes, since later blocks chain on the ciphertext.
                            for (int i = 0; i < 8; i++)
                            {
                                result[i] ^= iv[i];
                            }
                            return result;
                        }
                        else
                        {
                            return null;
                        }
                    }
            }            
        }

        /// <summary>
        /// Calculated MAC using single DES
        /// </summary>
        /// <param name="data">Data to calculate MAC. Length must be multiple of 8</param>
        /// <param name="key">Key to calculate MAC. Do not change contents</param>
        /// <returns>Calculated MAC or null in case of some error</returns>
        public static byte[] CalculateMac(byte[] data, byte[] key)
        {
            // The MAC is always 8 bytes, the DES block size.
            byte[] result = new byte[8];
            if ((data.Length % 8) != 0 || key.Length != 8 || data.Length == 0)
            {
                return null;
            }
            unsafe
            {
                fixed (byte* pbMac = result)
                    fixed (byte* pbData = data)
                        fixed (byte* pbKey = key)
                        {
                            if (SS_MAC(pbMac, pbData, (uint)data.Length, pbKey) == 0)
                            {
                                return result;
                            }
                            else
                            {
                                return null;
                            }
                        }
            }
        }
        /// <summary>
        /// Calculate Retail MAC using 3DES
        /// </summary>
        /// <param name="data">Data to calculate MAC. Length must be multiple of 8</param>
        /// <param name="key">Key to calculate MAC. Do not change contents</param>
        /// <param name="icv">Initial Chained Value. This must be 8 length, or null. If null, zero ICV will be used</param>
        /// <returns>Calculated MAC or null in case of some errors</returns>
        public static byte[] CalculateRetailMac(byte[] data, byte[] key, byte[] icv)
        {
            byte[] result = new byte[8];
            // Retail MAC uses a double-length 16-byte key.
            if ((data.Length % 8) != 0 || key.Length != 16 || data.Length == 0)
            {
                return null;
            }
            if (icv != null)
            {
                // An ICV that is present but not 8 bytes long gives null rather than being padded.
                if (icv.Length != 8)
                {
                    return null;
                }
                // The caller's data is copied first so that folding the ICV into the first block
                // does not change the caller's array.
                byte[] chained = new byte[data.Length];
                Array.Copy(data, chained, data.Length);
                // XOR-ing the ICV into the first block before a zero-ICV MAC gives the same chain
                // as starting from this ICV.
                for (int i = 0; i < 8; i++)
                {
                    chained[i] ^= icv[i];
                }
                data = chained;
            }
            unsafe
            {
                fixed (byte* pbMac = result)
                    fixed (byte* pbData = data)
                        fixed (byte* pbKey = key)
                        {
                            if (SS_RetailMAC(pbMac, pbData, (uint)data.Length, pbKey) == 0)
                            {
                                return result;
                            }
                            else
                            {
                                return null;
                            }
                        }
            }
        }
        /// <summary>
        /// Calculate Retail MAC using 3DES
        /// </summary>
        /// <param name="data">Data to calculate MAC. Length must be multiple of 8</param>
        /// <param name="key">Key to calculate MAC. Do not change contents</param>
        /// <returns>Calculated MAC or null in case of some errors</returns>
        public static byte[] CalculateRetailMac(byte[] data, byte[] key)
        {
            // A null ICV means the chain starts from zero.
            return CalculateRetailMac(data, key, null);
        }

        /// <summary>
        /// Calculate CRC32 for standard Ethernet and other protocols
        /// </summary>
        /// <param name="crc">Initial CRC value</param>
        /// <param name="buffer">Data to calculate CRC</param>
        /// <param name="stage">Calculation stage</param>
        /// <returns>Calculated CRC32</returns>
        public static uint CalculateCrc32(uint crc, byte[] buffer, CrcStage stage)
        {
            uint result = 0;
            // The native length parameter is 16-bit, so lengths above 65535 would be cut short by
            // the cast; empty input is also rejected.
            if (buffer.Length > 65535 || buffer.Length == 0)
            {
                throw new SupportDllCryptoException("Wrong data length for CRC32");
            }
            unsafe
            {
                fixed (byte* pp = buffer)
                {
                    // The stage selects whether the native call starts from, continues and/or
                    // finalizes the running value in crc; split data can be chained by passing
                    // each result as the next crc.
                    result = SS_CRC32(crc, pp, (ushort)buffer.Length, (byte)stage);
                }	
            }
            return result;
        }
        /// <summary>
        /// Standard CRC-8 data calculation with polynom x^8 + x^5 + x^4 + x^0
        /// </summary>
        /// <param name="buffer">Input data</param>
        /// <returns>Calculated CRC-8</returns>
        public static byte CalculateCrc8(byte[] buffer)
        {
            byte result = 0;
            // The native length is one byte, so at most 255 bytes are allowed; 256 would wrap to
            // 0.
            if (buffer.Length > 255 || buffer.Length == 0)
            {
                throw new SupportDllCryptoException("Wrong data length for CRC8");
            }
            unsafe
            {
                fixed (byte* pp = buffer)
                {
                    result = SS_CRC8(pp, (byte)buffer.Length);
                }	
            }
            return result;
        }
        /// <summary>
        /// Standard CRC-16 data calculation with polynom x^16 + x^12 + x^5 + x^0
        /// </summary>
        /// <param name="buffer">Input data</param>
        /// <returns>Calculated CRC-16</returns>
        public static ushort CalculateCrc16(byte[] buffer)
        {
            ushort result = 0;
            // The limit matches the 16-bit native length parameter.
            if (buffer.Length > 65535 || buffer.Length == 0)
            {
                throw new SupportDllCryptoException("Wrong data length for CRC16");
            }
            unsafe
            {
                fixed (byte* pp = buffer)
                {
                    result = SS_CRC16(pp, (ushort)buffer.Length);
                }	
            }
            return result;
        }
        
        /// <summary>
        /// Calculate Hash MD5
        /// </summary>
        /// <param name="data">Data to hash</param>
        /// <returns>MD5 hash</returns>
        public static byte[] CalculateHashMD5(byte[] data)
        {
            // MD5 digests are 16 bytes.
            byte[] result = new byte[16];
            unsafe
            {
                fixed (byte* pbResult = result, pbData = data)
                {
                    SS_MD5(pbResult, pbData, (uint)data.Length);
                }
            }
            return result;
        }
        /// <summary>
        /// Calculate Hash SHA1
        /// </summary>
        /// <param name="data">Data to hash</param>
        /// <returns>SHA1 hash</returns>
        public static byte[] CalculateHashSHA1(byte[] data)
        {
            byte[] result = new byte[20];
            unsafe
            {
                fixed (byte* pbResult = result, pbData = data)
                {
                    SS_SHA1(pbResult, pbData, (uint)data.Length);
                }
            }
            return result;
        }
        /// <summary>
        /// Calculate Hash SHA1
        /// </summary>
        /// <param name="data">Data to hash</param>
        /// <returns>SHA1 hash</returns>
        public static string CalculateHashSHA1(string data)
        {
            // Input must be a non-empty hex string with an even number of characters, two per
            // byte; otherwise the result is null.
            if (data == null || data == "" || (data.Length % 2) != 0)
            {
                return null;
            }
            return StringConvert.ByteArrayToHexString(CalculateHashSHA1(StringConvert.HexStringToByteArray(data)));
        }

        /// <summary>
        /// Initialize SHA1 context
        /// </summary>
        public void CalculateSha1Init()
        {
            // Must be called before Update and Final. The same context buffer is reused, so
            // calling Init again starts a new hash.
            SS_SHA1INIT(sha1ContextPtr);
        }
        /// <summary>
        /// Update SHA1 context with data
        /// </summary>
        /// <param name="data">Data to update SHA1</param>
        public void CalculateSha1Update(byte[] data)
        {
            // Null or empty input is skipped, so the native update is never called with a zero
            // length.
            if (data == null || data.Length == 0)
            {
                return;
            }
            unsafe
            {
                fixed (byte* pbData = data)
                {
                    SS_SHA1UPDATE(sha1ContextPtr, pbData, (uint)data.Length);
                }
            }            
        }
        /// <summary>
        /// Update SHA1 context with data
        /// </summary>
        /// <param name="data">Data to update SHA1</param>
        public void CalculateSha1Update(string data)
        {
            // Empty, null or odd-length hex is ignored without error and leaves the context
            // unchanged.
            if (data == null || data == "" || (data.Length % 2) != 0)
            {
                return;
            }
            CalculateSha1Update(StringConvert.HexStringToByteArray(data));
        }
        /// <summary>
        /// Final SHA1 calculation
        /// </summary>
        /// <returns>SHA1 hash</returns>
        public byte[] CalculateSha1Final()
        {
            // SHA-1 digests are 20 bytes.
            byte[] result = new byte[20];
            unsafe
            {
                fixed (byte* pbSha1 = result)
                {
                    SS_SHA1FINAL(pbSha1, sha1ContextPtr);
                }
            }
            return result;
        }
        /// <summary>
        /// Final SHA1 calculation
        /// </summary>
        /// <returns>SHA1 hash in string format</returns>
        public string CalculateSha1FinalToString()
        {
            return StringConvert.ByteArrayToHexString(CalculateSha1Final());
        }

        /// <summary>
        /// Generate RSA key pair
        /// </summary>
        /// <param name="modulus">Modulus if keys</param>
        /// <param name="privateExponent">Private exponent</param>
        /// <param name="keyBits">Length of modulus in bits. Must be multiple to 8</param>
        /// <param name="publicExponent">Public exponent</param>
        /// <returns>True if success</returns>
        public static bool GenerateRsaKeys(out byte[] modulus, out byte[] privateExponent, UInt16 keyBits, UInt32 publicExponent)
        {
            // Byte length rounds up, so a bit count that is not a multiple of 8 still gets room
            // for its last partial byte; for example 1020 bits gives (1020 + 7) / 8 = 128 bytes,
            // and 1024 bits also gives 128 bytes.
            UInt16 keyBytes = (UInt16)((keyBits + 7) / 8);
            modulus = new byte[keyBytes];
            privateExponent = new byte[keyBytes];
            unsafe
            {
                fixed (byte* pmod = modulus, ppriv = privateExponent)
                {
                    // A return value of 0 from the native call means success; the output arrays
                    // are still allocated on failure, so check the return value before using them.
                    if (SS_RSAGenerate(pmod, ppriv, keyBits, publicExponent) == 0)
                    {
                        return true;
                    }
                    return false;
                }
            }
        }
        /// <summary>
        /// Generate RSA key set
        /// </summary>
        /// <param name="modulus">Modulus</param>
        /// <param name="privateP">Prime P</param>
        /// <param name="privateQ">Prime Q</param>
        /// <param name="privateDP">Private DP</param>
        /// <param name="privateDQ">Private DQ</param>
        /// <param name="privateU">Private U</param>
        /// <param name="keyBits">Length of modulus in bits. Must be multiple to 16</param>
        /// <param name="publicExponent">Public exponent</param>
        /// <returns>True if success</returns>
        public static bool GenerateRsaKeysCrt(out byte[] modulus, out byte[] privateP, out byte[] privateQ, out byte[] privateDP, out byte[] privateDQ, out byte[] privateU, UInt16 keyBits, UInt32 publicExponent)
        {
            // Each CRT part (P, Q, DP, DQ, U) gets half the modulus size, rounded up to a whole
            // byte; for example 1024 bits gives (1024 + 15) / 16 = 64 bytes against a 128-byte
            // modulus.
            UInt16 keyBytesHalf = (UInt16)((keyBits + 15) / 16);
            UInt16 keyBytes = (UInt16)((keyBits + 7) / 8);
            modulus = new byte[keyBytes];
            privateP = new byte[keyBytesHalf];
            privateQ = new byte[keyBytesHalf];
            privateDP = new byte[keyBytesHalf];
            privateDQ = new byte[keyBytesHalf];
            privateU = new byte[keyBytesHalf];
            unsafe
            {
                fixed (byte* pmod = modulus, pp = privateP, pq = privateQ, pdp = privateDP, pdq = privateDQ, pu = privateU)
                {
                    if (SS_RSAGenerateCRT(pmod, pp, pq, pdp, pdq, pu, keyBits, publicExponent) == 0)
                    {
                        return true;
                    }
                    return false;
                }
            }
        }
        /// <summary>
        /// Generate RSA key set with all prvate CRT values and private exponent
        /// </summary>
        /// <param name="modulus">Modulus</param>
        /// <param name="privateExponent">Private exponent</param>
        /// <param name="privateP">Prime P</param>
        /// <param name="privateQ">Prime Q</param>
        /// <param name="privateDP">Private DP</param>
        /// <param name="privateDQ">Private DQ</param>
        /// <param name="privateU">Private U</param>
        /// <param name="keyBits">Length of modulus in bits. Must be multiple to 16</param>
        /// <param name="publicExponent">Public exponent</param>
        /// <returns>True if success</returns>
        public static bool GenerateRsaKeysCrtNonCrt(out byte[] modulus, out byte[] privateExponent, out byte[] privateP, out byte[] privateQ, out byte[] privateDP, out byte[] privateDQ, out byte[] privateU, UInt16 keyBits, UInt32 publicExponent)
        {
            // Same sizing as the CRT-only generator: for 2048 bits the modulus and private
            // exponent are 256 bytes each and every CRT part is 128 bytes.
            UInt16 keyBytesHalf = (UInt16)((keyBits + 15) / 16);
            UInt16 keyBytes = (UInt16)((keyBits + 7) / 8);
            modulus = new byte[keyBytes];
            privateExponent = new byte[keyBytes];
            privateP = new byte[keyBytesHalf];
            privateQ = new byte[keyBytesHalf];
            privateDP = new byte[keyBytesHalf];
            privateDQ = new byte[keyBytesHalf];
            privateU = new byte[keyBytesHalf];
            unsafe
            {
                fixed (byte* pmod = modulus, ppriv = privateExponent, pp = privateP, pq = privateQ, pdp = privateDP, pdq = privateDQ, pu = privateU)
                {
                    if (SS_RSAGenerateCRTnonCRT(pmod, ppriv, pp, pq, pdp, pdq, pu, keyBits, publicExponent) == 0)
                    {
                        return true;
                    }
                    return false;
                }
            }
        }

        /// <summary>
        /// RSA encryption with private key. Decrypts data is placed to input buffer
        /// </summary>
        /// <param name="data">Input data</param>
        /// <param name="dataLength">Data length, must be equal to RSA modulus length</param>
        /// <param name="privateExponent">RSA private exponent</param>
        /// <param name="modulus">RSA modulus</param>
        /// <returns>True if success</returns>
        public static bool EncryptRsaPrivate(byte[] data, UInt16 dataLength, byte[] privateExponent, byte[] modulus)
        {
            // The native call works in place over BlockSize bytes, so the buffer must span the
            // whole modulus.
            if (data.Length != modulus.Length)
            {
                throw new SupportDllCryptoException("Data for encryption length not equal to RSA modulus length");
            }
            unsafe
            {
                fixed (byte* pmod = modulus, ppriv = privateExponent, pdata = data)
                {
                    // dataLength goes to the native call as given; only data.Length is checked
                    // against the modulus.
                    if (SS_RSAPrivate(pdata, dataLength, ppriv, pmod) == 0)
                    {
                        return true;
                    }
                    return false;
                }
            }
        }
        /// <summary>
        /// RSA encryption with private key
        /// </summary>
        /// <param name="data">Input data</param>
        /// <param name="privateExponent">RSA private exponent</param>
        /// <param name="modulus">RSA modulus</param>
        /// <returns>Encrypted data</returns>
        public static byte[] EncryptRsaPrivate(byte[] data, byte[] privateExponent, byte[] modulus)
        {
            // The operation runs on a copy, so the caller's input is left untouched and a fresh
            // buffer holding the result is returned.
            byte[] toEncrypt = new byte[data.Length];
            Array.Copy(data, toEncrypt, data.Length);
            if (data.Length != modulus.Length)
            {
                throw new SupportDllCryptoException("Data for encryption length not equal to RSA modulus length");
            }
            // A cast to UInt16 limits blocks to 65535 bytes.
            if (SupportDllCrypto.EncryptRsaPrivate(toEncrypt, (UInt16)toEncrypt.Length, privateExponent, modulus))
            {
                return toEncrypt;
            }
            // The array overload turns a native failure into an exception, while the bool overload
            // returns false.
            throw new SupportDllCryptoException("RSA private operation failed");
        }
        /// <summary>
        /// RSA encryption with private key using CRT calculation
        /// </summary>
        /// <param name="data">Input data</param>
        /// <param name="dataLength">Data length, must be equal to RSA modulus length</param>
        /// <param name="privateP">RSA prime P</param>
        /// <param name="privateQ">RSA prime Q</param>
        /// <param name="privateDP">RSA CRT private value DP</param>
        /// <param name="privateDQ">RSA CRT private value DQ</param>        
        /// <param name="privateU">RSA CRT private value U</param>
        /// <returns>True if success</returns>
        public static bool EncryptRsaPrivateCrt(byte[] data, UInt16 dataLength, byte[] privateP, byte[] privateQ, byte[] privateDP, byte[] privateDQ, byte[] privateU)
        {
            // Modulus length is inferred from the size of P, so data may be twice P's length or
            // one byte more or less; for example a 64-byte P accepts data of 127, 128 or 129
            // bytes.
            if (data.Length != privateP.Length * 2 && data.Length != privateP.Length * 2 + 1 && data.Length != privateP.Length * 2 -1)
            {
                throw new SupportDllCryptoException("Data for encryption length not equal to RSA modulus length");
            }
            unsafe
            {
                fixed (byte* pp = privateP, pdata = data, pq = privateQ, pdp = privateDP, pdq = privateDQ, pu = privateU)            
                {
                    if (SS_RSAPrivateCRT(pdata, dataLength, pp, pq, pdp, pdq, pu) == 0)
                    {
                        return true;
                    }
                    return false;
                }
            }
        }
        /// <summary>
        /// RSA encryption with private key using CRT calculation
        /// </summary>
        /// <param name="data">Input data</param>
        /// <param name="privateP">RSA prime P</param>
        /// <param name="privateQ">RSA prime Q</param>
        /// <param name="privateDP">RSA CRT private value DP</param>
        /// <param name="privateDQ">RSA CRT private value DQ</param>        
        /// <param name="privateU">RSA CRT private value U</param>
        /// <returns>Encrypted data</returns>
        public static byte[] EncryptRsaPrivateCrt(byte[] data, byte[] privateP, byte[] privateQ, byte[] privateDP, byte[] privateDQ, byte[] privateU)
        {
            // Length is checked before copying, so a wrong length throws before any work; accepted
            // sizes are 2*P-1, 2*P or 2*P+1 bytes.
            if (data.Length != privateP.Length * 2 && data.Length != privateP.Length * 2 + 1 && data.Length != privateP.Length * 2 - 1)
            {
                throw new SupportDllCryptoException("Data for encryption length not equal to RSA modulus length");
            }
            byte[] toEncrypt = new byte[data.Length];
            Array.Copy(data, toEncrypt, data.Length);
            if (SupportDllCrypto.EncryptRsaPrivateCrt(toEncrypt, (UInt16)toEncrypt.Length, privateP, privateQ, privateDP, privateDQ, privateU))
            {
                return toEncrypt;
            }
            throw new SupportDllCryptoException("RSA private operation failed");
        }
        /// <summary>
        /// RSA decryption with public key. Decrypts data is placed to input buffer
        /// </summary>
        /// <param name="data">Input data</param>
        /// <param name="dataLength">Data length, must be equal to RSA modulus length</param>
        /// <param name="modulus">RSA modulus</param>
        /// <param name="publicExponent">RSA public exponent</param>
        /// <returns>True if success</returns>
        public static bool EncryptRsaPublic(byte[] data, UInt16 dataLength, byte[] modulus, UInt32 publicExponent)
        {
            // The public operation also works in place and needs data the same size as the
            // modulus.
            if (data.Length != modulus.Length)
            {
                throw new SupportDllCryptoException("Data for encryption length not equal to RSA modulus length");
            }
            unsafe
            {
                fixed (byte* pmod = modulus, pdata = data)
                {
                    if (SS_RSAPublic(pdata, dataLength, pmod, publicExponent) == 0)
                    {
                        return true;
                    }
                    return false;
                }
            }
        }
        /// <summary>
        /// RSA decryption with public key
        /// </summary>
        /// <param name="data">Input data</param>
        /// <param name="modulus">RSA modulus</param>
        /// <param name="publicExponent">RSA public exponent</param>
        /// <returns>Decrypted data</returns>
        public static byte[] EncryptRsaPublic(byte[] data, byte[] modulus, UInt32 publicExponent)
        {
            // The result buffer is allocated before the length check, but data is copied only
            // after the check passes.
            byte[] toEncrypt = new byte[data.Length];
            if (data.Length != modulus.Length)
            {
                throw new SupportDllCryptoException("Data for encryption length not equal to RSA modulus length");
            }
            Array.Copy(data, toEncrypt, data.Length);
            // The copied buffer is transformed in place and returned; a failure throws rather than
            // returning partial data.
            if (SupportDllCrypto.EncryptRsaPublic(toEncrypt, (UInt16)toEncrypt.Length, modulus, publicExponent))
            {
                return toEncrypt;
            }
            throw new SupportDllCryptoException("RSA public operation failed");
        }

        /// <summary>
        /// All native imports take raw pointers, so callers pin their buffers with fixed for the
        /// duration of each call.
        /// </summary>
        [DllImport("SmartSupport.dll", EntryPoint = "SS_GetRandom", CharSet = CharSet.Ansi, SetLastError = true)]
        private unsafe static extern void SS_GetRandom(byte* Random, UInt32 len);
        [DllImport("SmartSupport.dll", EntryPoint = "SS_SetOddParityBits", CharSet = CharSet.Ansi, SetLastError = true)]
        private unsafe static extern void SS_SetOddParityBits(byte* key, Int32 Len);

        [DllImport("SmartSupport.dll", EntryPoint = "SS_DesEncryptECB", CharSet = CharSet.Ansi, SetLastError = true)]
        private unsafe static extern UInt32 SS_DesEncryptECB(byte* Data, UInt32 Len, byte* Key);
        [DllImport("SmartSupport.dll", EntryPoint = "SS_DesDecryptECB", CharSet = CharSet.Ansi, SetLastError = true)]
        private unsafe static extern UInt32 SS_DesDecryptECB(byte* Data, UInt32 Len, byte* Key);
        [DllImport("SmartSupport.dll", EntryPoint = "SS_DesEncryptCBC", CharSet = CharSet.Ansi, SetLastError = true)]
        private unsafe static extern UInt32 SS_DesEncryptCBC(byte* Data, UInt32 Len, byte* Key);
        [DllImport("SmartSupport.dll", EntryPoint = "SS_DesDecryptCBC", CharSet = CharSet.Ansi, SetLastError = true)]
        private unsafe static extern UInt32 SS_DesDecryptCBC(byte* Data, UInt32 Len, byte* Key);

        [DllImport("SmartSupport.dll", EntryPoint = "SS_TripleDesEncryptECB", CharSet = CharSet.Ansi, SetLastError = true)]
        private unsafe static extern UInt32 SS_TripleDesEncryptECB(byte* Data, UInt32 Len, byte* Key);
        [DllImport("SmartSupport.dll", EntryPoint = "SS_TripleDesDecryptECB", CharSet = CharSet.Ansi, SetLastError = true)]
        private unsafe static extern UInt32 SS_TripleDesDecryptECB(byte* Data, UInt32 Len, byte* Key);
        [DllImport("SmartSupport.dll", EntryPoint = "SS_TripleDesEncryptCBC", CharSet = CharSet.Ansi, SetLastError = true)]
        private unsafe static extern UInt32 SS_TripleDesEncryptCBC(byte* Data, UInt32 Len, byte* Key);
        [DllImport("SmartSupport.dll", EntryPoint = "SS_TripleDesDecryptCBC", CharSet = CharSet.Ansi, SetLastError = true)]
        private unsafe static extern UInt32 SS_TripleDesDecryptCBC(byte* Data, UInt32 Len, byte* Key);

        [DllImport("SmartSupport.dll", EntryPoint = "SS_TripleDes3EncryptECB", CharSet = CharSet.Ansi, SetLastError = true)]
        private unsafe static extern UInt32 SS_TripleDes3EncryptECB(byte* Data, UInt32 Len, byte* Key);
        [DllImport("SmartSupport.dll", EntryPoint = "SS_TripleDes3DecryptECB", CharSet = CharSet.Ansi, SetLastError = true)]
        private unsafe static extern UInt32 SS_TripleDes3DecryptECB(byte* Data, UInt32 Len, byte* Key);
        [DllImport("SmartSupport.dll", EntryPoint = "SS_TripleDes3EncryptCBC", CharSet = CharSet.Ansi, SetLastError = true)]
        private unsafe static extern UInt32 SS_TripleDes3EncryptCBC(byte* Data, UInt32 Len, byte* Key);
        [DllImport("SmartSupport.dll", EntryPoint = "SS_TripleDes3DecryptCBC", CharSet = CharSet.Ansi, SetLastError = true)]
        private unsafe static extern UInt32 SS_TripleDes3DecryptCBC(byte* Data, UInt32 Len, byte* Key);

        [DllImport("SmartSupport.dll", EntryPoint = "SS_MAC", CharSet = CharSet.Ansi, SetLastError = true)]
        private unsafe static extern UInt32 SS_MAC(byte* MAC, byte* Data, UInt32 Len, byte* Key);
        [DllImport("SmartSupport.dll", EntryPoint = "SS_RetailMAC", CharSet = CharSet.Ansi, SetLastError = true)]
        private unsafe static extern UInt32 SS_RetailMAC(byte* MAC, byte* Data, UInt32 Len, byte* Key);
        [DllImport("SmartSupport.dll", EntryPoint = "SS_CRC8", CharSet = CharSet.Ansi, SetLastError = true)]
        private unsafe static extern byte SS_CRC8(byte* buf, byte len);
        [DllImport("SmartSupport.dll", EntryPoint = "SS_CRC16", CharSet = CharSet.Ansi, SetLastError = true)]
        private unsafe static extern UInt16 SS_CRC16(byte* buf, UInt16 len);
        [DllImport("SmartSupport.dll", EntryPoint = "SS_CRC32", CharSet = CharSet.Ansi, SetLastError = true)]
        private unsafe static extern UInt32 SS_CRC32(UInt32 crc, byte* buf, UInt16 len, byte crcStage);
        [DllImport("SmartSupport.dll", EntryPoint = "SS_MD5", CharSet = CharSet.Ansi, SetLastError = true)]
        private unsafe static extern byte* SS_MD5(byte* md5, byte* source, UInt32 len);
        [DllImport("SmartSupport.dll", EntryPoint = "SS_SHA1", CharSet = CharSet.Ansi, SetLastError = true)]
        private unsafe static extern byte* SS_SHA1(byte* sha, byte* source, UInt32 len);
        [DllImport("SmartSupport.dll", EntryPoint = "SS_SHA1INIT", CharSet = CharSet.Ansi, SetLastError = true)]
        private unsafe static extern void SS_SHA1INIT(IntPtr context);
        [DllImport("SmartSupport.dll", EntryPoint = "SS_SHA1UPDATE", CharSet = CharSet.Ansi, SetLastError = true)]
        private unsafe static extern void SS_SHA1UPDATE(IntPtr context, byte* data, UInt32 len);
        [DllImport("SmartSupport.dll", EntryPoint = "SS_SHA1FINAL", CharSet = CharSet.Ansi, SetLastError = true)]
        private unsafe static extern void SS_SHA1FINAL(byte* sha1, IntPtr context);

        [DllImport("SmartSupport.dll", EntryPoint = "SS_RSAGenerate", CharSet = CharSet.Ansi, SetLastError = true)]
        private unsafe static extern UInt32 SS_RSAGenerate(byte* Public, byte* Private, UInt16 KeyBits, UInt32 E);
        [DllImport("SmartSupport.dll", EntryPoint = "SS_RSAGenerateCRT", CharSet = CharSet.Ansi, SetLastError = true)]
        private unsafe static extern UInt32 SS_RSAGenerateCRT(byte* Public, byte* P, byte* Q, byte* DP, byte* DQ, byte* U, UInt16 KeyBits, UInt32 E);
        [DllImport("SmartSupport.dll", EntryPoint = "SS_RSAGenerateCRTnonCRT", CharSet = CharSet.Ansi, SetLastError = true)]
        private unsafe static extern UInt32 SS_RSAGenerateCRTnonCRT(byte* Public, byte*Private, byte* P, byte* Q, byte* DP, byte* DQ, byte* U, UInt16 KeyBits, UInt32 E);
        [DllImport("SmartSupport.dll", EntryPoint = "SS_RSAPrivate", CharSet = CharSet.Ansi, SetLastError = true)]
        private unsafe static extern UInt32 SS_RSAPrivate(byte* Data, UInt16 BlockSize, byte* Private, byte* Public);
        [DllImport("SmartSupport.dll", EntryPoint = "SS_RSAPrivateCRT", CharSet = CharSet.Ansi, SetLastError = true)]
        private unsafe static extern UInt32 SS_RSAPrivateCRT(byte* Data, UInt16 BlockSize, byte* P, byte* Q, byte* DP, byte* DQ, byte* U);
        [DllImport("SmartSupport.dll", EntryPoint = "SS_RSAPublic", CharSet = CharSet.Ansi, SetLastError = true)]
        private unsafe static extern UInt32 SS_RSAPublic(byte* Data, UInt16 BlockSize, byte* Public, UInt32 E);
    }
}
