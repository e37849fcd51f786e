/*
 * Signals a failed logon, as Authenticate raises on a wrong password; the protected constructor
 * allows deserialization, and the fixed Guid gives COM a stable identity.
 */
using System;
using System.Runtime.Serialization;
using System.Runtime.InteropServices;

namespace IxmeZo.Mseries.Security
{
	[Guid("4F1C344A-8969-463D-A026-F4E4C3AAC378")]
	[ClassInterface(ClassInterfaceType.None)]
	[Serializable]
	public class AuthenticationException : Exception
	{
		public AuthenticationException(String message) : base(message)
		{
		}

		protected AuthenticationException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}
	}
}
