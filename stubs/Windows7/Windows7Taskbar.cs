// Stand-in for Windows7.DesktopIntegration (the Windows 7 taskbar progress of the shell's
// ITaskbarList3). There is no such taskbar off Windows, so every call does nothing.
using System;

namespace Windows7.DesktopIntegration
{
    public static class Windows7Taskbar
    {
        public enum ThumbnailProgressState
        {
            NoProgress = 0,
            Indeterminate = 0x1,
            Normal = 0x2,
            Error = 0x4,
            Paused = 0x8
        }

        public static void AllowTaskbarWindowMessagesThroughUIPI()
        {
        }

        public static void SetCurrentProcessAppId(string appId)
        {
        }

        public static void SetProgressState(IntPtr hwnd, ThumbnailProgressState state)
        {
        }

        public static void SetProgressValue(IntPtr hwnd, ulong current, ulong maximum)
        {
        }
    }
}
