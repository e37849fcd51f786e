/*
 * Logs a user on through the Win32 API and can impersonate that user on the calling thread.
 * Dispose undoes the impersonation and closes the handles. The handles live in a caller-supplied
 * DualToken, so Impersonators built on the same instance reuse an open token instead of logging on
 * again. The constructor works in a fixed order: revert, log on if needed, then duplicate and
 * impersonate. On failure it closes what is open, zeroes those fields and throws.
 */
using System;
using System.ComponentModel;
using System.Security.Principal;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.InteropServices;

namespace IxmeZo.Mseries.Security
{
	[Guid("9DE4A0C5-6BAB-499d-AA4E-22A278B2136D")]
	[ClassInterface(ClassInterfaceType.None)]
	public class Impersonator : IDisposable
	{
    	internal const int LOGON32_LOGON_INTERACTIVE = 2;
    	private const int LOGON32_LOGON_SERVICE = 5;
    	internal const int LOGON32_PROVIDER_DEFAULT = 0;
    	private const int SECURITY_IMPERSONATION = 2;
    	
    	private WindowsImpersonationContext impersonationContext;
    	private Version version;
    	private PlatformID platformID;
    	private DualToken dualToken;
    	private bool disposed;
    	
     	[DllImport("advapi32.dll", SetLastError=true)]
    	private static extern int LogonUser(String lpszUserName,  
			String lpszDomain, 
			String lpszPassword, 
			int dwLogonType, 
			int dwLogonProvider, 
			ref IntPtr phToken);

		[DllImport("advapi32.dll", CharSet=CharSet.Auto, SetLastError=true)]
		private static extern int DuplicateToken(IntPtr hToken,
			int impersonationLevel, 
			ref IntPtr hNewToken);

		[DllImport("advapi32.dll", CharSet=CharSet.Auto, SetLastError=true)]
		private static extern bool RevertToSelf();
	
		[DllImport("kernel32.dll", CharSet=CharSet.Auto)]
		private static extern bool CloseHandle(IntPtr handle);
		
		public Impersonator(String user, String domain, String password, ref DualToken dualToken, bool authenticateOnly)
		{
			this.dualToken = dualToken;
			platformID = Environment.OSVersion.Platform;
			version = Environment.OSVersion.Version;
			// Only Windows NT 5.1 or later passes this check, for example 5.1 or 6.0 but not 5.0.
			// On any other platform the constructor does nothing and throws nothing.
			if ((platformID == PlatformID.Win32NT) && ((version.Major > 5) || ((version.Major == 5) && (version.Minor > 0))))
			{
    			// Drops any impersonation already on this thread, so LogonUser and DuplicateToken
    			// run as the process identity.
    			bool ret = RevertToSelf();	    
				if (!ret) 
				{
					throw new Win32Exception(Marshal.GetLastWin32Error());
				}
				if (dualToken.Logon == IntPtr.Zero)
				{
				    int logonResult = LogonUser(user, 
				    	domain, 
				    	password, 
				    	LOGON32_LOGON_INTERACTIVE, 
				    	LOGON32_PROVIDER_DEFAULT, 
				    	ref dualToken.Logon);
					if (logonResult == 0) 
					{
						if (dualToken.Logon != IntPtr.Zero)
						{
							CloseHandle(dualToken.Logon);
							dualToken.Logon = IntPtr.Zero;
						}
						throw new AuthenticationException(new Win32Exception(Marshal.GetLastWin32Error()).Message);
					}
				}
				// With authenticateOnly, the logon token stays open in the DualToken for reuse,
				// and the thread identity is left unchanged.
				if (!authenticateOnly)
				{
					if (dualToken.Duplicate == IntPtr.Zero)
					{
					    int duplicateResult = DuplicateToken(dualToken.Logon, SECURITY_IMPERSONATION, ref dualToken.Duplicate);    
					    if (duplicateResult == 0) 
					    {
							if (dualToken.Duplicate != IntPtr.Zero)
							{
								CloseHandle(dualToken.Duplicate);
								dualToken.Duplicate = IntPtr.Zero;
							}
							if (dualToken.Logon != IntPtr.Zero)
							{
								CloseHandle(dualToken.Logon);
								dualToken.Logon = IntPtr.Zero;
							}
							throw new ImpersonationException(new Win32Exception(Marshal.GetLastWin32Error()).Message); 
						}
					}
					try 
					{
	    				impersonationContext = new WindowsIdentity(dualToken.Duplicate).Impersonate();
					}
					catch 
					{
						throw new ImpersonationException("Could not impersonate user");
					}
				}
			}
		}
		
		/// <summary>
		/// Undoes the impersonation before closing the handles. It then zeroes the shared DualToken
		/// fields, so the next Impersonator built on that instance logs on afresh. Repeated calls
		/// do nothing.
		/// </summary>
		public void Dispose()
		{	
			if (!disposed) 
			{			
				if(impersonationContext!=null)
				{
					impersonationContext.Undo();
					impersonationContext = null;
				}
				if (dualToken.Duplicate != IntPtr.Zero)
				{
					CloseHandle(dualToken.Duplicate);
					dualToken.Duplicate = IntPtr.Zero;
				}
				if (dualToken.Logon != IntPtr.Zero)
				{
					CloseHandle(dualToken.Logon);
					dualToken.Logon = IntPtr.Zero;
				}
				version=null;
				disposed = true;
			} 
		}
	}
}
