/*
 * Raised by IsInRole when the user lacks the role, as the tests expect for "root"; it is
 * serializable, with a fixed COM Guid.
 */
using System;
using System.Runtime.Serialization;
using System.Runtime.InteropServices;

namespace IxmeZo.Mseries.Security
{
	[Guid("814730FC-3DB0-4830-A7E8-1C72640FDCBD")]
	[ClassInterface(ClassInterfaceType.None)]
	[Serializable]
	public class NotInRoleException : Exception
	{
		public NotInRoleException(String message) : base(message)
		{
		}

		protected NotInRoleException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}
	}
}
