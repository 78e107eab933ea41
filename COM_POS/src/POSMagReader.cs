using System;
using System.Text;
using System.Runtime.InteropServices;

namespace COM_POS {
    [Guid("785C68A6-2DBF-466f-8E06-43C28675F865")]
    public class POSMagReader : ModuleInitializer, BRAVADORManagedMagReader {

        // Size of each track buffer the native caller allocates (its Settings.General.MaxTrackSize).
        const int maxTrackSize = 128;

        public int GetTrack(IntPtr track1, IntPtr track2, IntPtr track3) {
            int track = 0;
            try {
                if (COM_POS.Module.MainForm != null) {
                    byte[] buf;
                    string Track1Value = string.Empty;
                    string Track2Value = string.Empty;
                    string Track3Value = string.Empty;                    
                    COM_POS.Module.MainForm.GetTrack(ref Track1Value, ref Track2Value, ref Track3Value);
                    if (Track1Value.Length > 0) {
                        buf = System.Text.Encoding.Default.GetBytes(Track1Value);
                        int len = Math.Min(buf.Length, maxTrackSize - 1);
                        Marshal.Copy(buf, 0, track1, len);
                        Marshal.WriteByte(track1, len, 0);
                        track++;
                    }
                    if (Track2Value.Length > 0) {
                        buf = System.Text.Encoding.Default.GetBytes(Track2Value);
                        int len = Math.Min(buf.Length, maxTrackSize - 1);
                        Marshal.Copy(buf, 0, track2, len);
                        Marshal.WriteByte(track2, len, 0);
                        track += 2;
                    }
                    if (Track3Value.Length > 0) {
                        buf = System.Text.Encoding.Default.GetBytes(Track3Value);
                        int len = Math.Min(buf.Length, maxTrackSize - 1);
                        Marshal.Copy(buf, 0, track3, len);
                        Marshal.WriteByte(track3, len, 0);
                        track += 4;
                    }
                }
            } catch (System.Exception ex) {
                Log.Write(ex);
            }
            return track;
        }
    }

    [Guid("DE8B2076-4A3F-44d6-A140-F98A2E8CBA74")]
    public interface BRAVADORManagedMagReader {

        /// <summary>
        /// Читает данные с магнитной полосы. Все аргументам типа IntPtr будут выделены место под размер COM_POS::Module.Settings.General.MaxTrackSize.
        /// </summary>
        int GetTrack(IntPtr track1, IntPtr track2, IntPtr track3);
    }
    
    [Guid("6C191FFD-4617-41eb-97C1-1A7C5146ED33")]
    public interface BRAVADORManagedPrinter {
        /// <summary>
        /// Подключает к устройству
        /// </summary>
        /// <returns>При успешном подключение возвращает 0</returns>
        int Printer_Open(IntPtr param);
        /// <summary>
        /// Освобождает устройство
        /// </summary>
        int Printer_Close();
        /// <summary>
        /// Выводит беь применения параметров на устройство
        /// </summary>
        /// <param name="text">Выводимый текст</param>
        int Printer_Print(IntPtr text);
        /// <summary>
        /// Печактает текст на принтер, заkyекция принтера возвращется обратно на начало строки
        /// </summary>
        /// <param name="text">Текст для печати</param>
        int Printer_PrintString(IntPtr text, int printStringMode);
        /// <summary>
        /// Протягивает бумагу на количество линей равное линиенге передаваемого текста. По умолчанию 16
        /// </summary>
        /// <param name="count">Число протягиваемых линий бумаги</param>
        int Printer_PaperFeed(int count);
        /// <summary>
        /// Устанавл свойства печати
        /// </summary>
        /// <param name="name">Имя устанавливаемых свойств печчати</param>
        int Printer_SetFont(IntPtr name);
        /// <summary>
        /// Устанавливает размер печати
        /// </summary>
        /// <param name="size">Размер шрифта</param>
        int Printer_SetStringSize(int size);
        /// <summary>
        /// Печатает на устройстве логотип
        /// </summary>
        /// <param name="text">последовательность байт - файлов по которым строиться логотип</param>
        int Printer_PrintLogo(IntPtr text);
    }

    [Guid("2EC7401E-DFC1-4dac-943B-2805CB807BC7")]
    public interface BRAVADORManagedPinpad {
        /// <summary>
        /// Выполняет операции, связанные с отладкой устройства
        /// </summary>
        void Debug();
        int Pinpad_CheckKey(IntPtr name, IntPtr result);
        int Pinpad_DeleteAllKeys();
        int Pinpad_LoadKey(IntPtr name, IntPtr value);
        int Pinpad_Signature(IntPtr masterKeyName, IntPtr workKey, IntPtr source, int sourceSize, IntPtr result);
        int Pinpad_DoPinInput(int minLength, int maxLength, bool autoEnd, int timeout);
        int Pinpad_GetPinBlock(IntPtr masterKeyName, IntPtr workKey, IntPtr source, IntPtr result);
    }

    [Guid("D26C0E4B-0D47-4650-AF60-DCCDB6B27233")]
    public interface BRAVADORManagedDisplay {
        void Debug();
        int Display_SetFont(IntPtr fontNamePos, IntPtr fontNameNeg);
        int Display_Clear();
        int Display_ClearLine();
        int Display_GetScreenSize(IntPtr x);
        int Display_SetCursorPosition(int x, int y);
        int Display_WriteText(IntPtr text, bool negative);
        int Display_GetFontSizeInPixels(IntPtr x);
        int Display_GetScreenSizeInPixels(IntPtr x);
        int Display_DrawLine(int startX, int startY, int endX, int endY, int width, int color);
        int Display_FillArea(int startX, int startY, int endX, int endY, int color);
        int Display_DrawImage(int startX, int startY, IntPtr imageName);
    }


    [Guid("2152A311-19EB-4442-8CE3-B10343128915")]
    public interface BRAVADORManagedKeyboard {
        int Keyboard_Open();
        int Keyboard_Close();
        int Keyboard_GetKeysCount();
        int Keyboard_GetLastKey();
        void Keyboard_Reset();
    }

}
