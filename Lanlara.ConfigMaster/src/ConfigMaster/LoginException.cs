/*
 * Defines an exception type with no message, data or constructor arguments.
 */
using System;
namespace Lanlara.ConfigMaster
{
	public class LoginException: Exception
	{
		public LoginException()
		{
		}
	}
}
