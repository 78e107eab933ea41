using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace COM_POS.Example
{
    /// <summary>
    /// Does what the native terminal program does with the emulator: creates the five COM classes
    /// and calls them through their interfaces with pointers to unmanaged buffers.
    /// </summary>
    static class Program
    {
        const int MaxTrackSize = 128;

        static void Main()
        {
            // The first class created opens the emulator window.
            BRAVADORManagedDisplay display = new POSDisplay();
            BRAVADORManagedKeyboard keyboard = new POSKeyboard();
            BRAVADORManagedMagReader magReader = new POSMagReader();
            BRAVADORManagedPinpad pinpad = new POSPinpad();
            BRAVADORManagedPrinter printer = new POSPrinter();

            display.Display_Clear();
            Call(s => display.Display_WriteText(s, false), "PRESS A KEY\n");
            Call(s => display.Display_WriteText(s, false), "THEN SWIPE CARD");

            // A key pressed on the keypad (or its PC key), waited for up to a minute.
            keyboard.Keyboard_Open();
            int key = 0;
            for (int i = 0; i < 600 && key == 0; i++)
            {
                Thread.Sleep(100);
                key = keyboard.Keyboard_GetLastKey();
            }
            keyboard.Keyboard_Close();
            Console.WriteLine("Key: " + key);

            // The card chosen in the Tracks menu, waited for up to a minute.
            IntPtr track1 = Alloc(MaxTrackSize), track2 = Alloc(MaxTrackSize), track3 = Alloc(MaxTrackSize);
            int tracks = 0;
            for (int i = 0; i < 600 && tracks == 0; i++)
            {
                Thread.Sleep(100);
                tracks = magReader.GetTrack(track1, track2, track3);
            }
            string card = Marshal.PtrToStringAnsi(track2);
            Console.WriteLine("Track 2: " + card);
            Marshal.FreeHGlobal(track1);
            Marshal.FreeHGlobal(track2);
            Marshal.FreeHGlobal(track3);

            Call(s => printer.Printer_Open(s), "");
            Call(s => printer.Printer_PrintString(s, 0), "KEY " + key + " CARD " + card.Split('=')[0]);
            printer.Printer_PaperFeed(16);
            Console.WriteLine("Printed; the window stays open until the program is stopped.");
        }

        // Passes text as the native caller does: a zero-terminated ANSI string in unmanaged memory.
        static void Call(Func<IntPtr, int> method, string text)
        {
            IntPtr p = Marshal.StringToHGlobalAnsi(text);
            try
            {
                method(p);
            }
            finally
            {
                Marshal.FreeHGlobal(p);
            }
        }

        static IntPtr Alloc(int size)
        {
            IntPtr p = Marshal.AllocHGlobal(size);
            Marshal.Copy(new byte[size], 0, p, size);
            return p;
        }
    }
}
