using System;
using System.Text;
namespace Lanlara.ConfigMaster
{
	using Lanlara.WinAPI;

	class Keyboard
	{
		private const int VK_CAPITAL = 0x14;

		public static int IsKeyPressedEx(int testKey) 
		{
			short retVal = WinAPI.GetKeyState(testKey);
			// GetKeyState sets bit 0 when the key is toggled, so 1 means toggled on and not held.
			switch (retVal)
			{
				case -1: 
					return -1;
				case 1: 
					return 1;
				case 0: 
					return -1;
				default:
					if ((retVal & 0x80) != 0x80) 
						return -1;
					else
						return 0;
			}
		}

		/// <summary>
		/// Проверяет нажата ли клавиша CapsLock
		/// </summary>
		public static bool CapsLockOn
		{
			get
			{
				// True only when Caps Lock is toggled on and not held down.
				return IsKeyPressedEx(VK_CAPITAL) == 1;
			}
		}

		/// <summary>
		/// Проверяет активна ли руссская раскладка клавиатуры, должно работать на всех платформах
		/// </summary>
		public static bool RussianLayout
		{
			get
			{
				StringBuilder sb = new StringBuilder(20);
				WinAPI.GetKeyboardLayoutName(sb);
				// Any layout name containing "419" counts as Russian.
				return sb.ToString().IndexOf("419") >= 0;
			}
		}
	}
}
