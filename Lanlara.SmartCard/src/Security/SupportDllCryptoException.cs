/*
 * ApplicationException subclass adding nothing beyond constructors with and without a message.
 */
using System;

namespace Lanlara.SmartCard.Security
{
	public class SupportDllCryptoException : System.ApplicationException 
	{
		public SupportDllCryptoException()
		{
		}

		public SupportDllCryptoException(string message)
			: base(message)
		{
		}

	}	
}
