/*
 * Extension helpers for WinForms controls. They pause and resume a control's painting with the
 * WM_SETREDRAW message, set the protected DoubleBuffered property through reflection, and format a
 * Version.
 */
using System;
using System.Windows.Forms;
using Lanlara.WinAPI;
using System.Reflection;

namespace Lanlara.Xml
{
    public static class ControlHelper
    {
      private const int WM_SETREDRAW = 0x000B;

      /// <summary>
      /// Sends WM_SETREDRAW with 0 so the control stops repainting; it must be paired with
      /// ResumeDrawing or the control stays unpainted. Reading Handle creates the window handle if
      /// it does not exist yet.
      /// </summary>
      public static void SuspendDrawing(this Control target)
      {
          WinAPI.WinAPI.SendMessage(target.Handle, WM_SETREDRAW, 0, 0);
      }

        public static void ResumeDrawing(this Control target)
        {
            ResumeDrawing(target, true);
        }

        public static void ResumeDrawing(this Control target, bool redraw)
        {
            WinAPI.WinAPI.SendMessage(target.Handle, WM_SETREDRAW, 1, 0);
            if (redraw)
            {
                // Refresh invalidates and repaints at once, showing changes made while drawing was
                // off; passing false defers that.
                target.Refresh();
            }
        }

      public static string ToCustomString(this Version version)
      {
        return string.Format("{0}.{1}.{2}.{3:D3}", version.Major, version.Minor, version.Build, version.Revision);
      }

      public static void SetDoubleBuffered(this Control c, bool value)
      {
        // I don't want double buffering on remote sessions as it kills remote performance
        if (SystemInformation.TerminalServerSession)
        {
          if (value)
            return;
        }

        // DoubleBuffered is protected on Control, so it is reached by reflection with NonPublic
        // binding.
        PropertyInfo property = typeof(Control).GetProperty(
          "DoubleBuffered", BindingFlags.Instance | BindingFlags.NonPublic);
        if (property != null)
          property.SetValue(c, value, null);
      }

      /// <summary>
      /// Same rule and reflection as the Control overload; overload resolution picks this one for
      /// Form arguments.
      /// </summary>
      public static void SetDoubleBuffered(this Form c, bool value)
      {
        // I don't want double buffering on remote sessions as it kills remote performance
        if (SystemInformation.TerminalServerSession)
        {
          if (value)
            return;
        }

        PropertyInfo property = typeof(Control).GetProperty(
          "DoubleBuffered", BindingFlags.Instance | BindingFlags.NonPublic);
        if (property != null)
          property.SetValue(c, value, null);
      }

    }
}
