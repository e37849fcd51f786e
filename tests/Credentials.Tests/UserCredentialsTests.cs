/*
 * Checks UserCredentials against a local account named credtest. Its values must be held encrypted
 * and round-trip, and a wrong password must be rejected without changing identity. Impersonation
 * and role checks may switch the process identity only inside their using block, and the token
 * must be the account's uid. Credentials carried in the remoting call context must work in another
 * AppDomain. The constructor makes the platform report Windows and records the caller's name,
 * which tests compare against after disposal.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Remoting.Messaging;
using System.Security.Principal;
using Xunit;

namespace IxmeZo.Mseries.Security.Tests
{
	// One class: impersonation changes the whole process's identity, so these tests must not run in parallel.
	public class UserCredentialsTests
	{
		private String caller;

		public UserCredentialsTests()
		{
			WindowsPlatform.Pretend();
			caller = WindowsIdentity.GetCurrent().Name;
		}

		[Fact]
		public void CredentialsAreHeldEncrypted()
		{
			UserCredentials plain = new UserCredentials("credtest", "secret", "domain", false);
			Assert.NotEqual("credtest", plain.User);
			Assert.NotEqual("secret", plain.Password);
			Assert.NotEqual("domain", plain.Domain);
			// Passing true takes the values as already encrypted, so they must come back
			// unchanged.
			UserCredentials cipher = new UserCredentials(plain.User, plain.Password, plain.Domain, true);
			Assert.Equal(plain.User, cipher.User);
			Assert.Equal(plain.Password, cipher.Password);
			Assert.Equal(plain.Domain, cipher.Domain);
		}

		[Fact]
		public void AuthenticateChecksThePasswordAndKeepsTheCaller()
		{
			UserCredentials plain = new UserCredentials("credtest", "secret", ".", false);
			UserCredentials credentials = new UserCredentials(plain.User, plain.Password, plain.Domain, true);
			using (credentials.Authenticate())
			{
				Assert.Equal(caller, WindowsIdentity.GetCurrent().Name);
			}
			credentials = new UserCredentials("credtest", "wrong", ".", false);
			Assert.Throws<AuthenticationException>(() => credentials.Authenticate());
		}

		[Fact]
		public void ImpersonateActsAsTheUserUntilDisposed()
		{
			using (new UserCredentials("credtest", "secret", ".", false).Impersonate())
			{
				Assert.Equal("credtest", WindowsIdentity.GetCurrent().Name);
			}
			Assert.Equal(caller, WindowsIdentity.GetCurrent().Name);
		}

		[Fact]
		public void IsInRoleChecksTheUsersGroups()
		{
			UserCredentials credentials = new UserCredentials("credtest", "secret", ".", false);
			using (credentials.IsInRole("users"))
			{
				Assert.Equal("credtest", WindowsIdentity.GetCurrent().Name);
			}
			Assert.Throws<NotInRoleException>(() => credentials.IsInRole("root"));
			Assert.Equal(caller, WindowsIdentity.GetCurrent().Name);
		}

		[Fact]
		public void GetUserTokenIsTheUsersTokenOrZero()
		{
			// The expected token is the account's numeric uid, the third colon-separated field of
			// its /etc/passwd entry.
			String uid = File.ReadAllLines("/etc/passwd").First(line => line.StartsWith("credtest:")).Split(':')[2];
			Assert.Equal(uid, new UserCredentials("credtest", "secret", ".", false).GetUserToken().ToString());
			// A failed logon yields zero rather than throwing.
			Assert.Equal(0, new UserCredentials("credtest", "wrong", ".", false).GetUserToken());
		}

		[Fact]
		public void CredentialsTravelWithARemotingCall()
		{
			// A new domain has its own Environment state, so it does not report Windows until
			// Pretend runs inside it.
			AppDomain domain = AppDomain.CreateDomain("server", null, AppDomain.CurrentDomain.SetupInformation);
			try
			{
				Server server = (Server)domain.CreateInstanceAndUnwrap(typeof(Server).Assembly.FullName, typeof(Server).FullName);
				// The server reads these credentials from the call context on its side of the
				// call.
				CallContext.SetData("credentials", new UserCredentials("credtest", "wrong", ".", false));
				// Before the server's domain is Windows, Impersonator does not log on, and its Dispose still works.
				Assert.Equal(caller, server.ImpersonatedName(false));
				// Once the server's domain reports Windows, the wrong password makes Impersonate
				// throw.
				Assert.Throws<AuthenticationException>(() => server.ImpersonatedName(true));
				CallContext.SetData("credentials", new UserCredentials("credtest", "secret", ".", false));
				Assert.Equal("credtest", server.ImpersonatedName(true));
			}
			finally
			{
				// Clearing the slot keeps the credentials out of later calls on this thread.
				CallContext.FreeNamedDataSlot("credentials");
				AppDomain.Unload(domain);
			}
		}

		public class Server : MarshalByRefObject
		{
			public String ImpersonatedName(bool windows)
			{
				if (windows)
				{
					WindowsPlatform.Pretend();
				}
				using (((UserCredentials)CallContext.GetData("credentials")).Impersonate())
				{
					return WindowsIdentity.GetCurrent().Name;
				}
			}
		}
	}
}
