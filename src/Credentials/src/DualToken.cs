/*
 * Holds the two Win32 token handles an Impersonator uses: the logon token and its impersonation
 * duplicate. Zero means the handle is not open.
 */
using System;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.InteropServices;

namespace IxmeZo.Mseries.Security
{
	[Guid("6CFDF55C-0DA0-4974-BC8B-C25E898A79D7")]
	[ClassInterface(ClassInterfaceType.None)]
	[Serializable]
	public class DualToken
	{
   		public IntPtr Logon;
    	public IntPtr Duplicate;
    	public DualToken()
    	{
    		Logon = IntPtr.Zero;
    		Duplicate = IntPtr.Zero;
   		}
	}
}
