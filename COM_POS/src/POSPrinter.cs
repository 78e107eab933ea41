/*
 * Exposes printer calls that take native ANSI string pointers and pass them to PrnWrap. Each call
 * that does work runs under a lock on Module.MainForm, so these calls run one at a time. Text and
 * feed calls refresh the form through PrintUpdate. When MainForm is null, nothing happens and the
 * default return value is given. Exceptions are logged and the default code is returned;
 * Printer_PaperFeed has no handler, so its exceptions propagate.
 */
using System;
using System.Runtime.InteropServices;

namespace COM_POS
{
    //
    // CLASS POSPrinter
    //

    [Guid("02DDA0B4-B5B4-4ba8-BD24-74552CE91F20")]
    public class POSPrinter : ModuleInitializer, BRAVADORManagedPrinter
    {
        /// <summary>
        /// Returns 0 when MainForm is null or an exception occurs; otherwise it returns
        /// PrnWrap.Open's result.
        /// </summary>
        public int Printer_Open(IntPtr param)
        {
            int result = 0;

            try
            {
                if (Module.MainForm != null)
                {
                    // Locks on the form object itself, so these calls run one at a time while any
                    // of them is in progress.
                    lock (Module.MainForm)
                    {
                        string name = Marshal.PtrToStringAnsi(param);
                        result = PrnWrap.Open(name);
                    }
                }
            }
            catch (Exception err)
            {
                Log.Write(err);
            }

            return result;
        }

        /// <summary>
        /// Does nothing and always reports 0.
        /// </summary>
        public int Printer_Close()
        {
            return 0;
        }

        public int Printer_SetFont(IntPtr name)
        {
            // -1 remains when MainForm is null or the font call throws.
            int result = -1;

            try
            {
                if (Module.MainForm != null)
                {
                    lock (Module.MainForm)
                    {
                        string sname = Marshal.PtrToStringAnsi(name);
                        result = PrnWrap.SetFont(sname);
                    }
                }
            }
            catch (Exception err)
            {
                Log.Write(err);
            }

            return result;
        }

        /// <summary>
        /// Sets the maximum characters per line through PrnWrap.CharsMax and always returns 0, even
        /// if that fails.
        /// </summary>
        public int Printer_SetStringSize(int size)
        {
            try
            {
                if (Module.MainForm != null)
                {
                    lock (Module.MainForm)
                    {
                        PrnWrap.CharsMax = size;
                    }
                }
            }
            catch (Exception err)
            {
                Log.Write(err);
            }

            return 0;
        }

        /// <summary>
        /// Has no try/catch, so a failure here reaches the caller instead of becoming a return
        /// code.
        /// </summary>
        public int Printer_PaperFeed(int count)
        {
            if (Module.MainForm != null)
            {
                lock (Module.MainForm)
                {
                    PrnWrap.PaperFeed(count);
                    Module.MainForm.PrintUpdate();
                }
            }

            return 0;
        }

        /// <summary>
        /// Returns -1 when MainForm is null or printing throws; otherwise PrnWrap's result.
        /// </summary>
        public int Printer_PrintString(IntPtr data, int mode)
        {
            int result = -1;

            try
            {
                if (Module.MainForm != null)
                {
                    lock (Module.MainForm)
                    {
                        string sdata = Marshal.PtrToStringAnsi(data);
                        result = PrnWrap.PrintString(sdata, mode);
                        // Called inside the lock so that the form shows the output just printed.
                        Module.MainForm.PrintUpdate();
                    }
                }
            }
            catch (Exception err)
            {
                Log.Write(err);

            }

            return result;
        }

        public int Printer_Print(IntPtr data)
        {
            // -1 remains when MainForm is null or an exception occurs.
            int result = -1;
            
            try
            {
                if (Module.MainForm != null)
                {
                    lock (Module.MainForm)
                    {
                        string sdata = Marshal.PtrToStringAnsi(data);
                        result = PrnWrap.Print(sdata);
                        Module.MainForm.PrintUpdate();
                    }
                }
            }
            catch (Exception err)
            {
                Log.Write(err);

            }
            
            return result;
        }

        public int Printer_PrintLogo(IntPtr param)
        {
            // Returns 0 when MainForm is null or loading the logo throws, the same value as a
            // successful zero result.
            int result = 0;

            try
            {
                if (Module.MainForm != null)
                {
                    lock (Module.MainForm)
                    {
                        string name = Marshal.PtrToStringAnsi(param);
                        result = PrnWrap.PrintLogo(name);
                    }
                }
            }
            catch (Exception err)
            {
                Log.Write(err);
            }

            return result;
        }

    }
}
