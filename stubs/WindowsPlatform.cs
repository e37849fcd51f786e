// Stand-in for "this machine is Windows NT 6.1": under Mono it sets Environment.OSVersion,
// held per AppDomain in the private static field "os", so that Impersonator takes its Windows
// path onto the logon API stand-in (winlogon.c). Where the platform is already Windows it does nothing.
using System;
using System.Reflection;

namespace IxmeZo.Mseries.Security
{
	public static class WindowsPlatform
	{
		public static void Pretend()
		{
			if (Environment.OSVersion.Platform != PlatformID.Win32NT)
			{
				typeof(Environment).GetField("os", BindingFlags.Static | BindingFlags.NonPublic)
					.SetValue(null, new OperatingSystem(PlatformID.Win32NT, new Version(6, 1)));
			}
		}
	}
}
