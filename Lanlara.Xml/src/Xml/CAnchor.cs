/*
 * Wraps a tick count as an identifier value. The DateTime.Now-based CreateNew overloads work under
 * a shared lock and raise any value not greater than the last one issued, so anchors from them
 * strictly increase within the process. Zero marks the empty anchor, and equality, hashing,
 * ordering and the string form all use the tick value alone.
 */
using System;
using ProtoBuf;

namespace Lanlara.Xml
{
	[Serializable]
	[ProtoContract]
#pragma warning disable 660,661
	public struct CAnchor
#pragma warning restore 660,661

	{
		#region Private fields

		[ProtoMember(1)]
		private long anchorAsTicks;
		[ProtoMember(2)]
		private static long prevAnchorAsTicks;
		[ProtoMember(3)]
		private static readonly object lockObject = new object();
		private static readonly CAnchor emptyAnchor = new CAnchor{anchorAsTicks = 0,};

		#endregion

		#region Public Methods

		public static CAnchor CreateNew()
		{
			CAnchor anchor = new CAnchor {anchorAsTicks = DateTime.Now.Ticks};
			lock ( lockObject )
			{
				// Example: if the last anchor was 100 and the clock still reads 100, this anchor
				// gets 101, and 101 becomes the new last value.
				if ( anchor.anchorAsTicks <= prevAnchorAsTicks )
					anchor.anchorAsTicks = ++prevAnchorAsTicks;
				else
					prevAnchorAsTicks = anchor.anchorAsTicks;
			}
			return anchor;
		}

		public static CAnchor[] CreateNew(int numberOf)
		{
			long anchor;
			CAnchor[] anchors;
			lock ( lockObject )
			{
				anchor = DateTime.Now.Ticks;
				if ( anchor <= prevAnchorAsTicks )
					anchor = ++prevAnchorAsTicks;
				anchors = new CAnchor[numberOf];
				for ( int i = 0; i < numberOf; i++ )
				{
					anchors[i] = new CAnchor {anchorAsTicks = anchor};
					anchor++;
				}
				// Leaves the counter one past the last anchor handed out: three anchors starting
				// at 500 are 500, 501 and 502 and leave 503, so a following call that reads at
				// most 503 gets 504.
				prevAnchorAsTicks = anchor;
			}
			return anchors;
		}

		public static CAnchor CreateNew(string arg)
		{
			// Parses a decimal tick string as produced by ToString; null gives the empty anchor,
			// and a non-numeric string throws.
			return new CAnchor { anchorAsTicks = (arg != null) ? Convert.ToInt64(arg) : 0 };
		}

		public static CAnchor Empty()
		{
			return emptyAnchor;
		}

		public bool IsEmpty()
		{
			return anchorAsTicks == 0;
		}

		public bool IsNotEmpty()
		{
			return anchorAsTicks != 0;
		}

		public static bool operator ==(CAnchor a1, CAnchor a2)
		{
			return a1.anchorAsTicks == a2.anchorAsTicks;
		}

		public static bool operator !=(CAnchor a1, CAnchor a2)
		{
			return a1.anchorAsTicks != a2.anchorAsTicks;
		}

		public override bool Equals(Object a1)
		{
			CAnchor anchor = (CAnchor)a1;
			return anchorAsTicks == anchor.anchorAsTicks;
		}

		public override int GetHashCode()
		{
			return anchorAsTicks.GetHashCode();
		}

		public override string ToString()
		{
			return anchorAsTicks.ToString();
		}

		public static int Compare(CAnchor a1, CAnchor a2)
		{
			//1 - a1 > a2
			//-1 - a1 < a2
			//0 - a1 = a2
			if (a1.anchorAsTicks > a2.anchorAsTicks)
			{
				return 1;
			}
			return (a1.anchorAsTicks < a2.anchorAsTicks) ? -1 : 0;
		}
		#endregion
	}
}
