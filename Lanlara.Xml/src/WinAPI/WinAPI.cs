/*
 * Each user32 and advapi32 entry point is declared as a private extern with a Native suffix and
 * reached through a public static method that calls it and, when the library or entry point cannot
 * be loaded, catches only DllNotFoundException and EntryPointNotFoundException and returns a
 * neutral value instead. Any other exception from the native call still reaches the caller. The
 * ODBC entry points have no such wrapper: they are public externs, so a missing driver manager
 * surfaces as an exception to the caller. The constants are the Win32 and ODBC values that callers
 * pass to, or compare against, these calls.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;

namespace Lanlara.WinAPI
{
	/// <summary>
	/// Native calls of user32, advapi32 and the ODBC driver manager. Where a window or service
	/// library does not exist (Mono on Linux), the call answers as if nothing were there: no
	/// window message effect, no key pressed, no service configuration. The ODBC calls go to the
	/// driver manager (odbc32, which Mono maps to unixODBC).
	/// </summary>
	public class WinAPI
	{
		#region user32

		/// <summary>
		/// Sequential layout makes the fields mirror the native hit-test structure: the POINT as
		/// two ints, then flags and the item handle, so their order must not change.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public class TV_HITTESTINFO
		{
			public int pt_x;
			public int pt_y;
			public int flags;
			public IntPtr hItem;
		}

		[DllImport("user32.dll", EntryPoint = "SendMessage")]
		private static extern IntPtr SendMessageNative(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

		/// <summary>
		/// Passing the class as [In, Out] lets the native call write flags and hItem back into the
		/// caller's object.
		/// </summary>
		[DllImport("user32.dll", EntryPoint = "SendMessage")]
		private static extern IntPtr SendMessageNative(HandleRef hWnd, int msg, IntPtr wParam, [In, Out] TV_HITTESTINFO lParam);

		[DllImport("user32.dll", EntryPoint = "LockWindowUpdate")]
		private static extern bool LockWindowUpdateNative(IntPtr hWndLock);

		[DllImport("user32.dll", EntryPoint = "GetKeyState")]
		private static extern short GetKeyStateNative(int nVirtKey);

		[DllImport("user32.dll", EntryPoint = "GetDesktopWindow")]
		private static extern IntPtr GetDesktopWindowNative();

		[DllImport("user32.dll", EntryPoint = "GetKeyboardLayoutName", CharSet = CharSet.Auto)]
		private static extern bool GetKeyboardLayoutNameNative(StringBuilder pwszKLID);

		/// <summary>
		/// The int arguments are widened to IntPtr; a zero result without user32 looks the same as
		/// a message that returned zero.
		/// </summary>
		public static IntPtr SendMessage(IntPtr hWnd, int msg, int wParam, int lParam)
		{
			try
			{
				return SendMessageNative(hWnd, msg, new IntPtr(wParam), new IntPtr(lParam));
			}
			catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
			{
				return IntPtr.Zero;
			}
		}

		/// <summary>
		/// Without user32 the hit test leaves info as it is (no flags: nothing hit).
		/// </summary>
		public static IntPtr SendMessage(HandleRef hWnd, int msg, int wParam, TV_HITTESTINFO lParam)
		{
			try
			{
				return SendMessageNative(hWnd, msg, new IntPtr(wParam), lParam);
			}
			catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
			{
				return IntPtr.Zero;
			}
		}

		/// <summary>
		/// Without user32 this reports failure, the same as a native call that could not lock the
		/// window.
		/// </summary>
		public static bool LockWindowUpdate(IntPtr hWndLock)
		{
			try
			{
				return LockWindowUpdateNative(hWndLock);
			}
			catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
			{
				return false;
			}
		}

		/// <summary>
		/// Without user32 no key counts as pressed or toggled (0).
		/// </summary>
		public static short GetKeyState(int nVirtKey)
		{
			try
			{
				return GetKeyStateNative(nVirtKey);
			}
			catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
			{
				return 0;
			}
		}

		public static IntPtr GetDesktopWindow()
		{
			try
			{
				return GetDesktopWindowNative();
			}
			catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
			{
				return IntPtr.Zero;
			}
		}

		/// <summary>
		/// Without user32 the layout name is the keyboard layout id of the current culture, in
		/// the same eight hex digits (00000419 for Russian).
		/// </summary>
		public static bool GetKeyboardLayoutName(StringBuilder pwszKLID)
		{
			try
			{
				return GetKeyboardLayoutNameNative(pwszKLID);
			}
			catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
			{
				// Clearing the builder first leaves only the layout id in it; KeyboardLayoutId
				// 1033, for example, formats with X8 as "00000409".
				pwszKLID.Length = 0;
				pwszKLID.Append(CultureInfo.CurrentCulture.KeyboardLayoutId.ToString("X8"));
				// Returning true makes the fallback look like a successful native call, so callers
				// read the builder either way.
				return true;
			}
		}

		#endregion

		#region advapi32 services

		/// <summary>
		/// Win32 value passed to ChangeServiceConfig for a numeric setting that is to stay as it
		/// is.
		/// </summary>
		public const uint SERVICE_NO_CHANGE = 0xFFFFFFFF;
		/// <summary>
		/// Info level for QueryServiceConfig2 under which the buffer receives a
		/// SERVICE_DESCRIPTION.
		/// </summary>
		public const uint SERVICE_CONFIG_DESCRIPTION = 1;

		/// <summary>
		/// Start types as the numbers Win32 uses in dwStartType and nStartType.
		/// </summary>
		public enum ServiceStartMode : uint
		{
			SERVICE_AUTO_START = 2,
			SERVICE_DEMAND_START = 3
		}

		/// <summary>
		/// The string fields are marshalled as pointers in the platform's default character set;
		/// field order must follow the native structure.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
		public class QUERY_SERVICE_CONFIG
		{
			public uint dwServiceType;
			public uint dwStartType;
			public uint dwErrorControl;
			public string lpBinaryPathName;
			public string lpLoadOrderGroup;
			public uint dwTagId;
			public string lpDependencies;
			public string lpServiceStartName;
			public string lpDisplayName;
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
		public class SERVICE_DESCRIPTION
		{
			public string lpDescription;
		}

		/// <summary>
		/// SetLastError lets a caller read Marshal.GetLastWin32Error after a false return, for
		/// instance when the buffer is too small and pcbBytesNeeded gives the size needed.
		/// </summary>
		[DllImport("advapi32.dll", EntryPoint = "QueryServiceConfig", CharSet = CharSet.Auto, SetLastError = true)]
		private static extern bool QueryServiceConfigNative(IntPtr hService, IntPtr lpServiceConfig, uint cbBufSize, out uint pcbBytesNeeded);

		[DllImport("advapi32.dll", EntryPoint = "QueryServiceConfig2", CharSet = CharSet.Auto, SetLastError = true)]
		private static extern bool QueryServiceConfig2Native(IntPtr hService, uint dwInfoLevel, IntPtr buffer, uint cbBufSize, out uint pcbBytesNeeded);

		[DllImport("advapi32.dll", EntryPoint = "ChangeServiceConfig", CharSet = CharSet.Auto, SetLastError = true)]
		private static extern bool ChangeServiceConfigNative(IntPtr hService, uint nServiceType, uint nStartType, uint nErrorControl,
			string lpBinaryPathName, string lpLoadOrderGroup, IntPtr lpdwTagId, string lpDependencies, string lpServiceStartName,
			string lpPassword, string lpDisplayName);

		/// <summary>
		/// Without advapi32 the buffer is zeroed (an empty configuration) and false returned.
		/// </summary>
		public static bool QueryServiceConfig(IntPtr hService, IntPtr lpServiceConfig, uint cbBufSize, out uint pcbBytesNeeded)
		{
			try
			{
				return QueryServiceConfigNative(hService, lpServiceConfig, cbBufSize, out pcbBytesNeeded);
			}
			catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
			{
				// Zeroes cbBufSize bytes of the caller's buffer, so lpServiceConfig must point to
				// at least that many bytes; with cbBufSize 0 nothing is written.
				Marshal.Copy(new byte[cbBufSize], 0, lpServiceConfig, (int)cbBufSize);
				// The out parameter must be set on this path as well; 0 reports that no larger
				// buffer is needed.
				pcbBytesNeeded = 0;
				return false;
			}
		}

		/// <summary>
		/// Unlike QueryServiceConfig, this leaves the buffer untouched when advapi32 is missing.
		/// </summary>
		public static bool QueryServiceConfig2(IntPtr hService, uint dwInfoLevel, IntPtr buffer, uint cbBufSize, out uint pcbBytesNeeded)
		{
			try
			{
				return QueryServiceConfig2Native(hService, dwInfoLevel, buffer, cbBufSize, out pcbBytesNeeded);
			}
			catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
			{
				pcbBytesNeeded = 0;
				return false;
			}
		}

		public static bool ChangeServiceConfig(IntPtr hService, uint nServiceType, uint nStartType, uint nErrorControl,
			string lpBinaryPathName, string lpLoadOrderGroup, IntPtr lpdwTagId, string lpDependencies, string lpServiceStartName,
			string lpPassword, string lpDisplayName)
		{
			try
			{
				return ChangeServiceConfigNative(hService, nServiceType, nStartType, nErrorControl, lpBinaryPathName, lpLoadOrderGroup,
					lpdwTagId, lpDependencies, lpServiceStartName, lpPassword, lpDisplayName);
			}
			catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
			{
				return false;
			}
		}

		#endregion

		#region ODBC

		/// <summary>
		/// Handle types, return codes and the environment attribute of the ODBC 3 API;
		/// SQL_SUCCESS_WITH_INFO also counts as success, and SQL_NO_DATA ends an enumeration.
		/// </summary>
		public const short SQL_HANDLE_ENV = 1;
		public const short SQL_HANDLE_DBC = 2;
		public const short SQL_SUCCESS = 0;
		public const short SQL_SUCCESS_WITH_INFO = 1;
		public const short SQL_NO_DATA = 100;
		public const int SQL_ATTR_ODBC_VERSION = 200;
		public const int SQL_OV_ODBC3 = 3;
		public const ushort SQL_FETCH_NEXT = 1;
		/// <summary>
		/// SQL_FETCH_FIRST_SYSTEM starts SQLDataSources at the first system data source;
		/// SQL_FETCH_NEXT continues from the last one returned.
		/// </summary>
		public const ushort SQL_FETCH_FIRST_SYSTEM = 32;
		public const int SQL_DRIVER_COMPLETE = 1;
		public const int SQL_DRIVER_PROMPT = 2;

		[DllImport("odbc32.dll")]
		public static extern short SQLAllocHandle(short handleType, IntPtr inputHandle, out IntPtr outputHandle);

		/// <summary>
		/// ODBC 3 requires SQL_ATTR_ODBC_VERSION on the environment handle before a connection
		/// handle is allocated from it.
		/// </summary>
		[DllImport("odbc32.dll")]
		public static extern short SQLSetEnvAttr(IntPtr environmentHandle, int attribute, IntPtr value, int stringLength);

		[DllImport("odbc32.dll")]
		public static extern short SQLFreeHandle(short handleType, IntPtr handle);

		[DllImport("odbc32.dll")]
		public static extern short SQLDisconnect(IntPtr connectionHandle);

		/// <summary>
		/// CharSet.Ansi selects the narrow-character form, so the buffer lengths count single-byte
		/// characters.
		/// </summary>
		[DllImport("odbc32.dll", CharSet = CharSet.Ansi)]
		public static extern short SQLDataSources(IntPtr environmentHandle, ushort direction, StringBuilder serverName, short bufferLength1,
			ref short nameLength1, StringBuilder description, short bufferLength2, ref short nameLength2);

		/// <summary>
		/// The connection strings are raw pointers, so the caller allocates and frees both buffers;
		/// SQL_DRIVER_PROMPT needs a real window handle for the driver's dialog.
		/// </summary>
		[DllImport("odbc32.dll")]
		public static extern short SQLDriverConnect(IntPtr connectionHandle, IntPtr windowHandle, IntPtr inConnectionString, short stringLength1,
			IntPtr outConnectionString, short bufferLength, out short stringLength2, int driverCompletion);

		#endregion
	}
}
