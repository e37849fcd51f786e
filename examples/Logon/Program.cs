/*
 * Runs command-line credentials (user, password, domain, role) through authentication,
 * impersonation, a role check and a token lookup, printing each result. Any failure, including too
 * few arguments, prints the exception's type and message and returns 1.
 */
using System;
using System.Security.Principal;
using IxmeZo.Mseries.Security;

namespace IxmeZo.Mseries.Security.Examples
{
	public class Program
	{
		public static int Main(String[] args)
		{
			// This must run before any credentials call so that the platform already reports
			// Windows.
			WindowsPlatform.Pretend();
			try
			{
				UserCredentials credentials = new UserCredentials(args[0], args[1], args[2], false);
				Console.WriteLine("encrypted user: " + credentials.User);
				using (credentials.Authenticate())
				{
					Console.WriteLine("authenticated");
				}
				using (credentials.Impersonate())
				{
					Console.WriteLine("impersonating: " + WindowsIdentity.GetCurrent().Name);
				}
				Console.WriteLine("after: " + WindowsIdentity.GetCurrent().Name);
				using (credentials.IsInRole(args[3]))
				{
					Console.WriteLine("in role: " + args[3]);
				}
				Console.WriteLine("token: " + credentials.GetUserToken());
				return 0;
			}
			catch (Exception e)
			{
				Console.WriteLine(e.GetType().Name + ": " + e.Message);
				return 1;
			}
		}
	}
}
