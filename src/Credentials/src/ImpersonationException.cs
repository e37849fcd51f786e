/*
 * Signals a failed impersonation; the serialization constructor lets it cross AppDomain
 * boundaries, and the fixed Guid with no class interface keeps its COM identity stable.
 */
using System;
using System.Runtime.Serialization;
using System.Runtime.InteropServices;

namespace IxmeZo.Mseries.Security
{
	[Guid("DC3D2079-1810-4F4D-852C-0E0879ECCF3D")]
	[ClassInterface(ClassInterfaceType.None)]
	[Serializable]
	public class ImpersonationException : Exception
	{
		public ImpersonationException(String message) : base(message)
		{
		}

		protected ImpersonationException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}
	}
}
