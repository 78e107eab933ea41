/*
 * Encrypts or decrypts a byte array with DES or Triple DES, chosen by key length, by writing it
 * through a CryptoStream into a memory buffer. The short overload supplies the shared ECB mode and
 * fixed vector.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace COM_POS {
public class DesCalc {
    protected DesCalc() {

    }

    /// <summary>
    /// Only chaining modes read this vector; the default ECB mode ignores it.
    /// </summary>
    protected static byte[] initVector = new byte[] { 0x0F, 0x6F, 0x13, 0x2E, 0x35, 0xC2, 0xCD, 0xF9 };
    protected static CipherMode cipherMode = CipherMode.ECB;

    ///<summary>
    ///使用3DES对数据data进行加解密处理
    ///</summary>
    ///<param name="mode">乱序方式</param>
    ///<param name="initVector">初始向量</param>
    ///<param name="key">密钥</param>
    ///<param name="data">待处理数据</param>
    ///<param name="encrypt">true 表示加密，false表示解密</param>
    ///<returns>返回处理后的数据</returns>
    public static byte[] Calc(CipherMode mode, byte[] initVector, byte[] key, byte[] data, bool encrypt) {
        byte[] _data = data;
        // Rounds the length up to a multiple of the 8-byte block, zero-filling the tail; 13 bytes
        // become (13+7)/8*8 = 16.
        data = new byte[(_data.Length + 7) / 8 * 8];
        System.Array.Copy(_data, 0, data, 0, _data.Length);
        MemoryStream ms = new MemoryStream();
        ms.SetLength(0);
        CryptoStream csdecdata;
        // An 8-byte key selects single DES; any other length goes to TripleDES, which accepts 16-
        // or 24-byte keys.
        if (key.Length == 8) {
            DES des = new DESCryptoServiceProvider();
            des.Mode = mode;
            des.IV = initVector;
            des.Key = key;
            // Input is already block-aligned, so no padding is added; on decryption, trailing zero
            // bytes stay in the result.
            des.Padding = PaddingMode.Zeros;
            csdecdata = new CryptoStream(ms, encrypt ? des.CreateEncryptor() : des.CreateDecryptor(), CryptoStreamMode.Write);
        } else {
            TripleDES des = new TripleDESCryptoServiceProvider();
            des.Mode = mode;
            des.IV = initVector;
            des.Key = key;
            des.Padding = PaddingMode.Zeros;
            csdecdata = new CryptoStream(ms, encrypt ? des.CreateEncryptor() : des.CreateDecryptor(), CryptoStreamMode.Write);
        }
        csdecdata.Write(data, 0, data.Length);
        // Must run before reading the buffer, or the last block may not be written yet.
        csdecdata.FlushFinalBlock();
        byte[] decdata = new byte[ms.Length];
        ms.Position = 0;
        ms.Read(decdata, 0, (int)ms.Length);
        csdecdata.Close();
        ms.Close();
        return decdata;
    }
    ///<summary>
    /// 使用3DES对数据data进行加解密处理
    ///</summary>
    ///<param name="key">密钥</param>
    ///<param name="data">待加密的数据源</param>
    ///<param name="encrypt">true 表示加密，false表示解密</param>
    ///<returns>返回加密后数据</returns>
    public static byte[] Calc(byte[] key, byte[] data, bool encrypt) {
        return Calc(cipherMode, initVector, key, data, encrypt);
    }
};
}
