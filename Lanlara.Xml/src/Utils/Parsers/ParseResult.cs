/*
 * Carries a parse outcome: its state, the last error text, and a list of parsed items that starts
 * empty rather than null.
 */
using System.Collections.Generic;
namespace Lanlara.Utils.Parsers
{
	public class ParseResult<T>
	{
		public ParseResult()
		{
			this.ParseInfos = new List<T>();
		}

		public ParseFileState State { get; set; }

		public string LastErrorMessage { get; set; }

		public List<T> ParseInfos { get; set; }
	}
}
