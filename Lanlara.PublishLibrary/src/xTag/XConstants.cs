/*
 * Defines byte type codes 0 to 13 for tagged values, exposed as read-only static properties over
 * private fields. Nothing in the class writes the fields after their initializers, so each
 * property always returns the value listed here.
 */
using System;

namespace xTag
{
    public class XConstants
	{ 
		private static byte _none     =  0;
		private static byte _string   =  1;
		private static byte _long     =  2;
		private static byte _int64    =  3;
		private static byte _double   =  4;
		private static byte _data     =  5;
		private static byte _bool     =  6; 
		private static byte _ushort   =  7; 
		private static byte _short    =  8;
		private static byte _ulong    =  9;
		private static byte _byte     = 10;
		private static byte _date     = 11;
		private static byte _time     = 12;
		private static byte _datetime = 13;
        
		public static byte None     { get {return _none;}     } 
		public static byte String   { get {return _string;}   }
		public static byte Long     { get {return _long;}     }
		public static byte Int64    { get {return _int64;}    }
		public static byte Double   { get {return _double;}   }
		/// <summary>
		/// BinaryData returns the code kept in _data.
		/// </summary>
		public static byte BinaryData   { get {return _data;}     }
		public static byte Bool     { get {return _bool;}     }  
		public static byte UShort   { get {return _ushort;}   }  
		public static byte Short    { get {return _short;  }  }
		public static byte ULong    { get {return _ulong;  }  }
		public static byte Byte     { get {return _byte;   }  }
		public static byte Date     { get {return _date;   }  }
		public static byte Time     { get {return _time;   }  }
		public static byte DateTime { get {return _datetime;} }  
	}
}
