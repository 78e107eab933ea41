/*
 * Holds license settings in shared, mutable static fields, plus fixed demo limits as constants; by
 * default demo mode and editing are off and validity never expires.
 */
using System;
namespace Lanlara.Xml
{
	public class License
	{
		public static bool IsDemoMode = false;
		public static bool IsEditable = false;

		public static DateTime ValidTill = DateTime.MaxValue;
		public static uint MaxNodes = 5;
		public static int MaxConnections = 1;
		public static string LicenseID = "";
		public const int MaxDemoHours = 8;
		public const int MaxDemoNodes = 5;
		public const int MaxDemoLoadings = 2;
	}
}
