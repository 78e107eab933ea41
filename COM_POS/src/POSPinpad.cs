/*
 * Implements the pinpad operations over key blocks kept by name in Module.MainForm.Param.SecKeys
 * and saved through Param.Save. A key loaded while a "KLK" entry exists must arrive encrypted
 * under KLK. It is then stored in plain form, so later calls parse stored blocks without a key.
 * Signature and PIN-block calls take a master key by name and can optionally unwrap a work-key
 * block with it. PIN digits entered by Pinpad_DoPinInput stay in pinText, so Pinpad_GetPinBlock
 * must come next; every other entry point clears pinText. Each entry point logs failures and
 * returns 0 or a negative code rather than throwing.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace COM_POS
{
    //
    // CLASS POSPinpad
    //

    [Guid("148342F3-291B-419a-ABAE-3A55EC646BE2")]
    public class POSPinpad : ModuleInitializer, BRAVADORManagedPinpad
    {
        //
        // Get giske block by name
        //
        // @param name
        //
        private GiskeBlock GetKeyByName(string name)
        {
            // Takes the first entry whose name matches exactly. An entry with an empty value
            // counts as missing.
            string blockText = string.Empty;
            Log.Write(this, "SELECT KEY " + name);
            foreach (Parameters.SecKey secKey in Module.MainForm.Param.SecKeys)
            {
                if (secKey.Name == name)
                {
                    blockText = secKey.Value;
                    break;
                }
            }

            if (blockText.Length < 1)
            {
                throw new Exception("Key " + name + " not found.");
            }

            // Parsed without a key because stored blocks are written by SetKeyByName in plain
            // form.
            return new GiskeBlock(blockText, string.Empty);
        }

        //
        // Set giske block by name
        //
        // @param name
        //
        private void SetKeyByName(string name, GiskeBlock value)
        {
            try
            {
                // Replaces the value of the first entry with this name, or appends a new entry.
                // The whole parameter set is then saved, and a failed save throws.
                bool newKey = true;
                for (int i = 0; i < Module.MainForm.Param.SecKeys.Length; i++)
                {
                    if (Module.MainForm.Param.SecKeys[i].Name == name)
                    {
                        // ToString() with no key, so the stored text is the plain block.
                        Module.MainForm.Param.SecKeys[i].Value = value.ToString();
                        newKey = false;
                        break;
                    }
                }
                if (newKey)
                {
                    Parameters.SecKey[] keys = Module.MainForm.Param.SecKeys;
                    Array.Resize(ref keys, keys.Length + 1);
                    keys[keys.Length - 1] = new Parameters.SecKey(name, value.ToString());
                    Module.MainForm.Param.SecKeys = keys;
                }
                if (!Module.MainForm.Param.Save())
                {
                    throw new Exception("Key " + name + " not saved.");
                }
            }
            catch (Exception err)
            {
                Log.Write(err);
                throw;
            }
        }

        //
        // Log debug info
        //
        public void Debug()
        {
            Log.Debug(this.GetType());
            Log.Debug(typeof(DesCalc));
            Log.Debug(typeof(GiskeBlock));

        }

        //
        // Check the tag in the keyboard key slot
        //
        // @param name - name of the keyboard key slot text
        // @param result - check result in buffer C
        // [ 0] - Key usage
        // [ 1] - Key length flag (0-single length, 1-double length)
        // [ 2] - Mode of use of the key
        // [ 3] - Key Version Number
        // [ 4] - Key length (1 - 8 bytes, 2 - 16 bytes, 3 - 24 bytes)
        //
        // @return
        //
        public int Pinpad_CheckKey(IntPtr name, IntPtr result)
        {
            // -2507 is returned for a missing name pointer, an unknown or unparsable key, or any
            // exception.
            int rs = -2507;
            Log.Write(this, "Pinpad_CheckKey begin.");
            try
            {
                // Clearing here discards any PIN from Pinpad_DoPinInput, which is why that call
                // must come directly before Pinpad_GetPinBlock.
                pinText = string.Empty;

                string keyname = string.Empty;
                if (name != IntPtr.Zero)
                {
                    keyname = Marshal.PtrToStringAnsi(name).ToUpper();
                    // An empty name selects the "KLK" entry, as in the other entry points.
                    if (keyname.Length < 1) { keyname = "KLK"; }
                }

                if (keyname.Length > 0)
                {
                    GiskeBlock key = null;
                    // Lookup and parse errors are swallowed, so they leave key null and give the
                    // not-found code.
                    try { key = GetKeyByName(keyname); } catch { }

                    if (key != null)
                    {
                        // For example, a P0/T block with mode 'E', version 1 and a 16-byte key
                        // gives {4, 1, 2, 1, 2}.
                        int[] buffer = new int[5];

                        switch (key.Usage)
                        {
                            case GiskeBlock.KeyUsage.Key_Encryption: buffer[0] = 2; break;
                            case GiskeBlock.KeyUsage.Pin_Encryption: buffer[0] = 4; break;
                            case GiskeBlock.KeyUsage.Mac_Algorithm1_56bits: buffer[0] = 5; break;
                            case GiskeBlock.KeyUsage.Mac_Algorithm1_112bits: buffer[0] = 6; break;
                            case GiskeBlock.KeyUsage.Mac_Algorithm2_112bits: buffer[0] = 7; break;
                            case GiskeBlock.KeyUsage.Mac_Algorithm3_112bits: buffer[0] = 8; break;
                            case GiskeBlock.KeyUsage.Mac_Algorithm4_112bits: buffer[0] = 9; break;
                            case GiskeBlock.KeyUsage.Mac_Algorithm5_56bits: buffer[0] = 10; break;
                            case GiskeBlock.KeyUsage.Mac_Algorithm5_112bits: buffer[0] = 11; break;
                            default: throw new Exception("GISKE format error.");
                        }

                        if (key.TDes) buffer[1] = 1; else buffer[1] = 0;

                        // Modes map to 1, 2, 3, 5 and 6; value 4 is never produced.
                        switch (key.Mode)
                        {
                            case GiskeBlock.ModeOfUse.NoSpecialRestrictions: buffer[2] = 1; break;
                            case GiskeBlock.ModeOfUse.EncryptOnly:           buffer[2] = 2; break;
                            case GiskeBlock.ModeOfUse.DecryptOnly:           buffer[2] = 3; break;
                            case GiskeBlock.ModeOfUse.MacGenerate:           buffer[2] = 5; break;
                            case GiskeBlock.ModeOfUse.MacVerification:       buffer[2] = 6; break;
                        }
                        
                        buffer[3] = key.Version;

                        switch (key.Key.Length)
                        {
                            case 8:  buffer[4] = 1; break;
                            case 16: buffer[4] = 2; break;
                            case 24: buffer[4] = 3; break;
                        }

                        // Five ints, 20 bytes, are written, so the caller's buffer must hold that
                        // many.
                        Marshal.Copy(buffer, 0, result, 5);

                        rs = 0;
                    }
                }
            }
            catch (Exception err)
            {
                Log.Write(err);
            }
            Log.Write(this, "Pinpad_CheckKey end.");

            return rs;
        }

        //
        // Delete all keys in the store
        //
        // @return
        //
        public int Pinpad_DeleteAllKeys()
        {
            int rs = -2505;
            Log.Write(this, "Pinpad_DeleteAllKeys begin.");
            try
            {
                pinText = string.Empty;

                // Replaces every entry, including KLK, so later loads are accepted unencrypted. A
                // failed save keeps -2505 but leaves the in-memory list empty.
                Module.MainForm.Param.SecKeys = new Parameters.SecKey[0];
                if (Module.MainForm.Param.Save())
                {
                    rs = 0;
                }
            }
            catch (Exception err)
            {
                Log.Write(err);
            }
            Log.Write(this, "Pinpad_DeleteAllKeys end.");

            return rs;
        }

        //
        // Load key
        //
        // @param name - key name
        // @param value - key value
        //
        // @return
        //
        public int Pinpad_LoadKey(IntPtr name, IntPtr value)
        {
            // Only a 120-character key text is processed; any other length returns -2502
            // unchanged.
            int rs = -2502;
            Log.Write(this, "Pinpad_LoadKey begin.");
            try
            {
                pinText = string.Empty;

                string keyname = string.Empty;
                string keytext = string.Empty;
                if (name != IntPtr.Zero)
                {
                    keyname = Marshal.PtrToStringAnsi(name).ToUpper();
                    if (keyname.Length < 1) { keyname = "KLK"; }
                }
                if (value != IntPtr.Zero)
                {
                    keytext = Marshal.PtrToStringAnsi(value);
                }

                if (keytext.Length == 120)
                {
                    Log.Write(this, "Key slot " + keyname);
                    GiskeBlock key = null;
                    GiskeBlock klk = null;

                    // A stored KLK must be a key-encryption key with mode N or D, or the load
                    // fails with -2502.
                    foreach (Parameters.SecKey secKey in Module.MainForm.Param.SecKeys)
                    {
                        if (secKey.Name == "KLK")
                        {
                            klk = new GiskeBlock(secKey.Value, string.Empty);

                            if (klk.Usage != GiskeBlock.KeyUsage.Key_Encryption)
                            {
                                throw new Exception("KLK is not for Key Encryption.");
                            }

                            if (klk.Mode != GiskeBlock.ModeOfUse.NoSpecialRestrictions &&
                                klk.Mode != GiskeBlock.ModeOfUse.DecryptOnly)
                            {
                                throw new Exception("KLK decryption disabled.");
                            }

                            break;
                        }
                    }

                    // Without a KLK the incoming block is taken as plaintext. That is how a first
                    // KLK is loaded; any later KLK must be encrypted under the current one.
                    if (klk == null)
                    {
                        key = new GiskeBlock(keytext, string.Empty);
                    }
                    else
                    {
                        // The KLK key goes in as hex, so the incoming block's signature is checked
                        // and its payload decrypted before it is stored.
                        key = new GiskeBlock(keytext, GiskeBlock.ToHex(klk.Key));
                    }
                    // Overwrites an existing slot of the same name; the stored form is plain.
                    SetKeyByName(keyname, key);

                    rs = 0;
                }
            }
            catch (Exception err)
            {
                Log.Write(err);
            }
            Log.Write(this, "Pinpad_LoadKey end.");

            return rs;
        }

        //
        // Calculation of the message authentication code
        //
        // @param masterKeyName - the name of the mother key keyboard
        // @param workKey - parity calculation key
        // @param source - source buffer
        // @param sourceSize - source buffer size
        // @param result - result buffer C
        // @amount result - 8 bytes as hex text
        //
        // @returns
        //
        public int Pinpad_Signature(IntPtr masterKeyName, 
                                    IntPtr workKey, 
                                    IntPtr source,        
                                    int sourceSize,
                                    IntPtr result)
        {
            // -2502 covers null pointers or a non-positive size. After the names are read the code
            // becomes -2503, so later lookup or MAC failures return that.
            int rs = -2502;
            Log.Write(this, "Pinpad_Signature begin.");
            try
            {
                pinText = string.Empty;

                if (masterKeyName != IntPtr.Zero &&
                    workKey != IntPtr.Zero &&
                    source != IntPtr.Zero &&
                    result != IntPtr.Zero &&
                    sourceSize > 0)
                {
                    string masterKeyNameString = Marshal.PtrToStringAnsi(masterKeyName).ToUpper();
                    if (masterKeyNameString.Length < 1)
                    { 
                        masterKeyNameString = "KLK";
                    }

                    string workKeyString = Marshal.PtrToStringAnsi(workKey);
                
                    Log.Write(this, "MK=" + masterKeyNameString);
                    Log.Write(this, "WK=" + workKeyString);

                    rs = -2503;

                    GiskeBlock key = GetKeyByName(masterKeyNameString);

                    // With a work key, the named key must be a key-encryption key able to decrypt,
                    // and the work-key block is unwrapped with it. Otherwise the named key signs
                    // directly.
                    if (workKeyString.Length > 0)
                    {
                        if (key.Usage != GiskeBlock.KeyUsage.Key_Encryption)
                        {
                            throw new Exception("Master key is not for Key Encryption.");
                        }

                        if (key.Mode != GiskeBlock.ModeOfUse.NoSpecialRestrictions &&
                            key.Mode != GiskeBlock.ModeOfUse.DecryptOnly)
                        {
                            throw new Exception("Master key decryption disabled.");
                        }

                        key = new GiskeBlock(workKeyString, GiskeBlock.ToHex(key.Key));
                    }

                    // The signing key must have mode G and one of the seven MAC usages; K0 and P0
                    // keys are refused.
                    if (key.Mode != GiskeBlock.ModeOfUse.MacGenerate)
                    {
                        throw new Exception("Key is not for MacGenerate.");
                    }

                    if (key.Usage != GiskeBlock.KeyUsage.Mac_Algorithm1_56bits &&
                        key.Usage != GiskeBlock.KeyUsage.Mac_Algorithm1_112bits &&
                        key.Usage != GiskeBlock.KeyUsage.Mac_Algorithm2_112bits &&
                        key.Usage != GiskeBlock.KeyUsage.Mac_Algorithm3_112bits &&
                        key.Usage != GiskeBlock.KeyUsage.Mac_Algorithm4_112bits &&
                        key.Usage != GiskeBlock.KeyUsage.Mac_Algorithm5_56bits &&
                        key.Usage != GiskeBlock.KeyUsage.Mac_Algorithm5_112bits)
                    {
                        throw new Exception("Invalid Mac Algorithm.");
                    }

                    byte[] src = new byte[sourceSize];
                    Marshal.Copy(source, src, 0, sourceSize);
                    
                    byte[] resultData;
                    byte[] ck;
                    int j;
                    int n;
                    int k;
                    // A fresh zero block starts the chain. Each 8-byte chunk is XORed into it and
                    // then encrypted, and a short last chunk only changes its leading bytes, which
                    // acts as zero padding.
                    byte[] seed = new byte[8];
                    resultData = seed;
                    // Algorithm 3 with a key longer than 8 bytes encrypts every chunk but the last
                    // with the first 8 key bytes only, then the last chunk with the whole key.
                    if (key.Usage == GiskeBlock.KeyUsage.Mac_Algorithm3_112bits && key.Key.Length > 8)
                    {
                        ck = new byte[8];
                        Array.Copy(key.Key, ck, 8);

                        // j counts all chunks but the last. A 20-byte source gives (27/8)-1 = 2
                        // chunks (bytes 0-7 and 8-15) with ck, then bytes 16-19 with the full key.
                        // An 8-byte source gives j = 0 and skips the loop.
                        j = (src.Length + 7) / 8 - 1;
                        n = 0;
                        for (; j > 0; j--)
                        {
                            for (k = 0; k < 8 && n < src.Length; k++, n++)
                            {
                                resultData[k] ^= src[n];
                            }
                        
                            resultData = DesCalc.Calc(ck, resultData, true);
                            if (resultData == null || resultData.Length != 8)
                            {
                                throw new Exception("DesCalc.Calc error.");
                            }
                        }

                        for (k = 0; k < 8 && n < src.Length; k++, n++)
                        {
                            resultData[k] ^= src[n];
                        }
                        resultData = DesCalc.Calc(key.Key, resultData, true);
                        if (resultData == null || resultData.Length != 8)
                        {
                            throw new Exception("DesCalc.Calc error.");
                        }
                    }
                    else
                    {
                        // Every chunk uses the whole key; a 20-byte source gives 3 rounds.
                        j = (src.Length + 7) / 8;
                        n = 0;
                        for (; j > 0; j--)
                        {
                            for (k = 0; k < 8 && n < src.Length; k++, n++)
                            {
                                resultData[k] ^= src[n];
                            }

                            resultData = DesCalc.Calc(key.Key, resultData, true);
                            if (resultData == null || resultData.Length != 8)
                            {
                                throw new Exception("DesCalc.Calc error.");
                            }
                        }
                    }

                    // The 8-byte result becomes 16 hex characters copied without a terminator, so
                    // the result buffer needs at least 16 bytes.
                    resultData = System.Text.Encoding.Default.GetBytes(GiskeBlock.ToHex(resultData));
                    Marshal.Copy(resultData, 0, result, resultData.Length);

                    rs = 0;
                }
            }
            catch (Exception err)
            {
                Log.Write(err);
            }
            Log.Write(this, "Pinpad_Signature end.");

            return rs;
        }

        //
        // Start Pin block input in manual entry mode
        //
        // @param minLength - min length of pin
        // @param maxLength - max length of pin
        // @param autoEnd - automatically complete input when the maximum size of the pin
        // @param timeOut - timeout period milliseconds
        //
        // @return
        //      -2523 - TimeLimit expired
        //
        public int Pinpad_DoPinInput(int minLength, int maxLength, bool autoEnd, int timeout)
        {
            // -2502 is returned for invalid lengths or an exception. Otherwise the code is 0,
            // -2523 on timeout or -2509 on ESC.
            int rs = -2502;
            Log.Write(this, "Pinpad_DoPinInput begin.");
            try
            {
                pinText = string.Empty;

                // Invalid lengths skip the loop entirely and return -2502 with pinText empty.
                if (minLength > 0 && 
                    maxLength > 0 &&
                    minLength <= maxLength)
                {
                    // Clears earlier keystrokes so that only keys pressed during this call count.
                    Module.MainForm.Keyboard_Reset();
                    DateTime timeLimit = DateTime.Now;
                    // A timeout of 0 or less sets no deadline; the loop then ends only on ESC,
                    // Enter or auto-completion.
                    if (timeout > 0)
                    { 
                        timeLimit = timeLimit.AddMilliseconds(timeout);
                    }
                    while (true)
                    {
                        // With a timeout of 30000 the deadline is 30 s after the start. It is
                        // checked before each key read, so a pending key is lost once the deadline
                        // passes.
                        if (timeout > 0 && DateTime.Now >= timeLimit)
                        {
                            pinText = string.Empty;
                            rs = -2523;
                            break;
                        }

                        int keyCode = Module.MainForm.Keyboard_GetLastKey();

                        // 0 means no key is waiting; the loop polls every 200 ms.
                        if (keyCode == 0)
                        {
                            Thread.Sleep(200);
                            continue;
                        }

                        if (keyCode == 27) //ESC
                        {
                            pinText = string.Empty;
                            rs = -2509;
                            break;
                        }

                        // Enter below minLength is ignored, and input continues.
                        if (keyCode == 13 && pinText.Length >= minLength) //Enter
                        {
                            rs = 0;
                            break;
                        }

                        // Backspace on an empty PIN does nothing; otherwise it removes the last
                        // digit and sends "\b" to the display.
                        if (keyCode == 8 && pinText.Length > 0) //Backspace
                        {
                            pinText = pinText.Substring(0, pinText.Length - 1);
                            Module.MainForm.Display_WriteText("\b", false);
                            continue;
                        }

                        // Digits beyond maxLength are ignored. Each accepted digit shows as '*',
                        // and with autoEnd, reaching maxLength finishes at once.
                        if (keyCode >= '0' && keyCode <= '9' && pinText.Length < maxLength) //Number
                        {
                            pinText += (char)keyCode;
                            Module.MainForm.Display_WriteText("*", false);
                            if (pinText.Length == maxLength && autoEnd)
                            {
                                rs = 0;
                                break;
                            }
                            // Any other key code falls through and the loop reads again without
                            // sleeping.
                            continue;
                        }
                    }

                }
            }
            catch (Exception err)
            {
                Log.Write(err);
            }
            Log.Write(this, "Pinpad_DoPinInput end.");

            return rs;
        }

        //
        // Generation of encrypted PIN block and return the code of encrypted accoun
        //
        // @param masterKeyName - name of key from keyboard key slot
        // @param workKey - working key used for PIN-block generation
        // @param source - card account code (PAN)
        // "9810600352345310=1111" - pan with 19 number of digits
        // "981060002345310=1111" - pan with 18 number of digits
        // "98106002345310=1111" - pan with 17 number of digits
        //
        // @param result - no more than 16 bytes result buffer
        //
        // @return
        //
        public int Pinpad_GetPinBlock(IntPtr masterKeyName, 
                                        IntPtr workKey, 
                                        IntPtr source, 
                                        IntPtr result)
        {
            int rs = -2502;
            Log.Write(this, "Pinpad_GetPinBlock begin.");
            try
            {
                // Needs a PIN from Pinpad_DoPinInput; any pinpad call in between clears pinText
                // and gives -2502. This method does not clear pinText.
                if (pinText.Length > 0 &&
                    masterKeyName != IntPtr.Zero &&
                    workKey != IntPtr.Zero &&
                    source != IntPtr.Zero &&
                    result != IntPtr.Zero)
                {
                    string masterKeyNameString = Marshal.PtrToStringAnsi(masterKeyName).ToUpper();
                    if (masterKeyNameString.Length < 1)
                    { 
                        masterKeyNameString = "KLK";
                    }
                    
                    rs = -2503;

                    GiskeBlock key = GetKeyByName(masterKeyNameString);

                    string workKeyString = Marshal.PtrToStringAnsi(workKey);
                    if (workKeyString.Length > 0)
                    {
                        if (key.Usage != GiskeBlock.KeyUsage.Key_Encryption)
                        {
                            throw new Exception("Master key is not for Key Encryption.");
                        }

                        if (key.Mode != GiskeBlock.ModeOfUse.NoSpecialRestrictions && 
                            key.Mode != GiskeBlock.ModeOfUse.DecryptOnly)
                        {
                            throw new Exception("Master key decryption disabled.");
                        }

                        key = new GiskeBlock(workKeyString, GiskeBlock.ToHex(key.Key));
                    }

                    // The final key must be a P0 key with mode E or N.
                    if (key.Mode != GiskeBlock.ModeOfUse.EncryptOnly &&
                        key.Mode != GiskeBlock.ModeOfUse.NoSpecialRestrictions)
                    {
                        throw new Exception("Key is not for PIN encrypt.");
                    }

                    if (key.Usage != GiskeBlock.KeyUsage.Pin_Encryption)
                    {
                        throw new Exception("Key is not for PIN encrypt.");
                    }

                    string cardAccNumber = Marshal.PtrToStringAnsi(source);
                    if (cardAccNumber.Length < 1) { rs = -2502; }
                    else
                    {
                        // For PIN "1234" the PIN field is "04" + "1234", padded to
                        // "041234FFFFFFFFFF".
                        string pinblockPin = "0";
                        pinblockPin += (char)('0' + pinText.Length);
                        pinblockPin += pinText;
                        pinblockPin = pinblockPin.PadRight(16, 'F');

                        // Drops the last character, keeps the rightmost 12 and left-pads with '0'.
                        // "4000001234567899" gives "400000123456789", then "000123456789", then
                        // "0000000123456789".
                        string pinblockAcc = cardAccNumber.Substring(0, cardAccNumber.Length - 1);
                        if (pinblockAcc.Length > 12) { pinblockAcc = pinblockAcc.Substring(pinblockAcc.Length - 12, 12); }
                        pinblockAcc = pinblockAcc.PadLeft(16, '0');

                        byte[] pinblockResult = GiskeBlock.ToBytes(pinblockPin);
                        byte[] pinblockAccBuffer = GiskeBlock.ToBytes(pinblockAcc);

                        // XORing the two 8-byte fields gives the clear block that is then
                        // encrypted.
                        for (int i = 0; i < pinblockResult.Length; i++)
                        {
                            pinblockResult[i] ^= pinblockAccBuffer[i];
                        }

                        // The encrypted 8 bytes become 16 hex characters copied without a
                        // terminator, so the result buffer must hold 16 bytes.
                        pinblockResult = System.Text.Encoding.Default.GetBytes(GiskeBlock.ToHex(DesCalc.Calc(key.Key, pinblockResult, true)));
                        Marshal.Copy(pinblockResult, 0, result, pinblockResult.Length);

                        rs = 0;
                    }
                }
            }
            catch (Exception err)
            {
                Log.Write(err);
            }
            Log.Write(this, "Pinpad_GetPinBlock end.");

            return rs;
        }

        /// <summary>
        /// Holds the entered digits between Pinpad_DoPinInput and Pinpad_GetPinBlock.
        /// </summary>
        private string pinText = string.Empty;
    }
}
