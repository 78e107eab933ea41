using System.Drawing;

namespace Lanlara.ConfigMaster
{
    /// <summary>
    /// A line for the main window's info line: its text, colour and seconds shown, and the
    /// toolbar button (by name, or null) it points at.
    /// </summary>
    public class InfoMessage
    {
        public InfoMessage(string text, string buttonName, Color color, int seconds)
        {
            Text = text;
            ButtonName = buttonName;
            Color = color;
            Seconds = seconds;
        }

        internal string Text { get; private set; }
        internal string ButtonName { get; private set; }
        internal Color Color { get; private set; }
        internal int Seconds { get; private set; }
    }
}
