/*
 * Wraps a string so it can travel in the remoting logical call context and print back as that
 * string.
 */
using System;
using System.Runtime.Remoting.Messaging;

namespace Lanlara.SAM {
	[Serializable]	//Данный класс можно будет передать удалённо
	public class CallContextString : ILogicalThreadAffinative {
		readonly string _str = "";

		public CallContextString(string str) {
			_str = str;
			// Deserialized copies skip constructors, so only instances built in code print this.
			Console.WriteLine("CallContextString created.");
		}

		public override string ToString() {
			return _str;
		}
	}
}
