/*
 * Holds lowercase key strings as constants. Because they are const, their values are compiled into
 * every caller that uses them, so changing one needs those callers rebuilt.
 */
using System;

namespace Lanlara.BelveLix.Constants
{
	public class ReleaseTxtNames
	{
		public const string Version = "version";
		public const string Product = "product";
		public const string Model = "model";
		public const string Minversion = "minversion";
		public const string Maxpartsize = "maxpartsize";

		public const string Minversionos = "minversionos";
		public const string Minversioneos = "minversioneos";
		public const string Minversionctls = "minversionctls";

		public const string Loadorder = "loadorder";
		public const string Subproduct = "subproduct";
		public const string Minversionschema = "minversionschema";

		/// <summary>
		/// Unlike the other keys, this value does not match its member name and contains a slash.
		/// </summary>
		public const string PartitionNumber = "p/n";

		public const string BuildDate = "builddate";
		public const string InstallType = "installtype";
		public const string SignType = "signtype";
		public const string ControllerBT = "controllerbt";
		public const string ExcludingComponent = "excludingcomponent";
		public const string ExcludingComponentVersion = "excludingcomponentversion";
		public const string ExcludingComponentVersionName = "excludingcomponentversionname";

	}
}
