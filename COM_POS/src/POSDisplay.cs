/*
 * Each method of the display interface converts its native arguments to managed values and
 * forwards the call to Module.MainForm, which does the actual drawing and measuring. String
 * pointers are read as ANSI text. The size queries write a two-element array into memory supplied
 * by the caller. Every method starts from -1 and returns that value when MainForm is null or when
 * anything in the try block throws. Any exception is passed to Log.Write and is not rethrown, so a
 * failure never crosses back into the native caller.
 */
using System;
using System.Runtime.InteropServices;

namespace COM_POS
{
    /// <summary>
    /// COM-visible wrapper that marshals native arguments to the main form; any exception is logged
    /// and the call returns its default.
    /// </summary>
    [Guid("C1312544-D25F-4312-8BC8-191BFDF8A7C7")]
    public class POSDisplay : ModuleInitializer, BRAVADORManagedDisplay
    {
        #region BRAVADORManagedDisplay Members
        //Specific Debugging
        public void Debug()
        {
            // Passes the runtime type rather than a fixed type, so a subclass would log under its
            // own type.
            Log.Debug(this.GetType());
        }

        //Establishes the font to be used for printing characters
        public int Display_SetFont(IntPtr fontNamePos, IntPtr fontNameNeg)
        {
            // -1 is the failure value and is kept whenever MainForm is null or an exception is
            // caught. Otherwise the form's own return code is passed back unchanged.
            int result = -1;
            try
            {
                if (Module.MainForm != null)
                {
                    string fontPos = string.Empty;
                    string fontNeg = string.Empty;

                    // A zero pointer leaves that font name as an empty string instead of calling
                    // PtrToStringAnsi. This lets the caller set only one of the two fonts.
                    if (fontNamePos != IntPtr.Zero)
                    {
                        fontPos = Marshal.PtrToStringAnsi(fontNamePos);
                    }
                    if (fontNameNeg != IntPtr.Zero)
                    {
                        fontNeg = Marshal.PtrToStringAnsi(fontNameNeg);
                    }
                    // Both names are always forwarded, even when one or both are empty. How an
                    // empty name is handled is up to the form.
                    result = Module.MainForm.Display_SetFont(fontPos, fontNeg);
                }
            }
            catch (Exception err)
            {
                Log.Write(err);
            }
            return result;
        }

        //Clears the display of all text and graphics.
        public int Display_Clear()
        {
            int result = -1;
            try
            {
                if (Module.MainForm != null)
                {
                    // The form's return code is used as is, so 0 or -1 here comes from the form
                    // and not from this wrapper.
                    result = Module.MainForm.Display_Clear();
                }
            }
            catch (Exception err)
            {
                Log.Write(err);
            }
            return result;
        }

        //Clears a data display line
        public int Display_ClearLine()
        {
            int result = -1;
            try
            {
                if (Module.MainForm != null)
                {
                    result = Module.MainForm.Display_ClearLine();
                }
            }
            catch (Exception err)
            {
                Log.Write(err);
            }
            return result;
        }

        //Finds the pixel size of the font currently used to display text
        public int Display_GetFontSizeInPixels(IntPtr x)
        {
            int result = -1;
            try
            {
                if (Module.MainForm != null)
                {
                    // The form fills this two-int buffer by ref. It is then copied out as two
                    // 32-bit values.
                    int[] pos = new int[2];
                    Module.MainForm.Display_GetFontSizeInPixels(ref pos);
                    // pos[0] is written at x and pos[1] at x plus 4 bytes, so x must point to at
                    // least 8 writable bytes. If the copy throws, result stays -1.
                    Marshal.Copy(pos, 0, x, 2);
                    // Success is reported by this wrapper after the copy, not taken from the form,
                    // because the form's method returns nothing here.
                    result = 0;
                }
            }
            catch (Exception err)
            {
                Log.Write(err);
            }
            return result;
        }

        //Finds the pixel size of a screen.
        public int Display_GetScreenSizeInPixels(IntPtr x)
        {
            int result = -1;
            try
            {
                if (Module.MainForm != null)
                {
                    int[] pos = new int[2];
                    Module.MainForm.Display_GetScreenSizeInPixels(ref pos);
                    Marshal.Copy(pos, 0, x, 2);
                    result = 0;
                }
            }
            catch (Exception err)
            {
                Log.Write(err);
            }
            return result;
        }

        //Finds the character size of a screen.
        public int Display_GetScreenSize(IntPtr x)
        {
            int result = -1;
            try
            {
                if (Module.MainForm != null)
                {
                    // This buffer is two bytes, not two ints, so each value must fit in 0 to 255.
                    // For example, if the form sets it to {20, 4}, the byte 20 lands at x and 4 at
                    // x plus 1.
                    byte[] pos = new byte[2];
                    Module.MainForm.Display_GetScreenSize(ref pos);
                    // Only 2 bytes are written to x, which differs from the 8-byte writes of the
                    // two pixel-size methods.
                    Marshal.Copy(pos, 0, x, 2);
                    result = 0;
                }
            }
            catch (Exception err)
            {
                Log.Write(err);
            }
            return result;
        }

        //Draws a line on the visible display using the specified width and color
        public int Display_DrawLine(
            int startX
            , int startY
            , int endX
            , int endY
            , int width
            , int color)
        {
            int result = -1;
            try
            {
                if (Module.MainForm != null)
                {
                    // All six values are passed through without any range checks. Any clipping or
                    // color interpretation is left to the form.
                    result = Module.MainForm.Display_DrawLine(
                        startX
                        , startY
                        , endX
                        , endY
                        , width
                        , color);
                }
            }
            catch (Exception err)
            {
                Log.Write(err);
            }
            return result;
        }

        //Fills a specified area on the visible display with the specified color
        public int Display_FillArea(
            int startX
            , int startY
            , int endX
            , int endY
            , int color)
        {
            int result = -1;
            try
            {
                if (Module.MainForm != null)
                {
                    result = Module.MainForm.Display_FillArea(
                        startX
                        , startY
                        , endX
                        , endY
                        , color);
                }
            }
            catch (Exception err)
            {
                Log.Write(err);
            }
            return result;
        }

        //Sets the cursor position
        public int Display_SetCursorPosition(int x, int y)
        {
            int result = -1;
            try
            {
                if (Module.MainForm != null)
                {
                    result = Module.MainForm.Display_SetCursorPosition(x, y);
                }
            }
            catch (Exception err)
            {
                Log.Write(err);
            }
            return result;
        }

        //Displays the specified character string at the current cursor position
        public int Display_WriteText(IntPtr text, bool negative)
        {
            int result = -1;
            try
            {
                if (Module.MainForm != null)
                {
                    // When text is a zero pointer the form is not called, and the method returns
                    // -1 even though MainForm exists.
                    if (text != IntPtr.Zero)
                    {
                        // The string is copied from native memory before the call, so the caller's
                        // buffer is not referenced after this line.
                        result = Module.MainForm.Display_WriteText(
                            Marshal.PtrToStringAnsi(text), negative);
                    }
                }
            }
            catch (Exception err)
            {
                Log.Write(err);
            }
            return result;
        }

        //Displays the specified image at the given position
        public int Display_DrawImage(int startX, int startY, IntPtr imageName)
        {
            int result = -1;
            try
            {
                if (Module.MainForm != null)
                {
                    // imageName is converted with no zero check, unlike the text and font
                    // pointers. The resulting name goes to the form together with the unchecked
                    // coordinates.
                    string filename = Marshal.PtrToStringAnsi(imageName);
                    result = Module.MainForm.Display_DrawImage(startX, startY, filename);
                }
            }
            catch (Exception err)
            {
                Log.Write(err);
            }
            return result;
        }

        #endregion
    }
}
