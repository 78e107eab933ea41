/*
 * Exposes the main form's key handling to COM clients through BRAVADORManagedKeyboard, logging
 * exceptions and returning default values instead of letting them propagate. Open and Close only
 * toggle a flag, and that flag gates Keyboard_GetLastKey alone.
 */
using System;
using System.Runtime.InteropServices;

namespace COM_POS
{
    [Guid("15EC99F4-7A1A-40e5-B491-E92700341D28")]
    public class POSKeyboard : ModuleInitializer, BRAVADORManagedKeyboard
    {
        #region module initialise segment

        /// <summary>
        /// Only Keyboard_GetLastKey consults this flag; the key count and reset work whether or not
        /// the keyboard is open.
        /// </summary>
        private bool isOpened = false;
        #endregion

        #region BRAVADORManagedKeyboard Members

        public int Keyboard_GetKeysCount()
        {
            int result = 0;
            try
            {
                if (Module.MainForm != null)
                {
                    // The count is the current length of the main form's key buffer, and 0 is
                    // returned when there is no main form or the call throws.
                    result = Module.MainForm.KeyBuffer.Length;
                }
            }
            catch (Exception err)
            {
                Log.Write(err);
            }
            return result;
        }

        public int Keyboard_GetLastKey()
        {
            // This value is returned unchanged when the keyboard is not open, there is no main
            // form, or the call throws.
            int result = -2152;
            try
            {
                if (Module.MainForm != null && isOpened)
                {
                    result = Module.MainForm.Keyboard_GetLastKey();
                }
            }
            catch (Exception err)
            {
                Log.Write(err);
            }
            return result;
        }

        public void Keyboard_Reset()
        {
            try
            {
                if (Module.MainForm != null)
                {
                    Module.MainForm.Keyboard_Reset();
                }
            }
            catch (Exception err)
            {
                Log.Write(err);
            }
        }

        /// <summary>
        /// Opening does no device work and always reports 0.
        /// </summary>
        public int Keyboard_Open()
        {
            isOpened = true;
            return 0;
        }

        public int Keyboard_Close()
        {
            isOpened = false;
            return 0;
        }
        #endregion
    }
}
