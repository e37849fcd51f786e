/*
 * Carries a user name, password and domain as Base64 ciphertext and turns them into Windows logons
 * when asked. Values are encrypted with shared static Rijndael transforms and decrypted only when
 * passed to Impersonator. Logon handles are cached per host name in tokenMap, so calls on one
 * machine reuse an open token until an Impersonator disposes it. Because the class implements
 * ILogicalThreadAffinative, an instance placed in the remoting call context flows with remote
 * calls.
 */
using System;
using System.Data;
using System.Text;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Collections;

using System.IO;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Channels;
using System.Runtime.Serialization.Formatters;
using System.Runtime.Serialization.Formatters.Binary;
using System.Runtime.InteropServices;
using System.Net;

namespace IxmeZo.Mseries.Security
{
	[Guid("C88036C6-A92C-4038-8F6B-90C616FF39D6")]
	[ClassInterface(ClassInterfaceType.None)]
	[Serializable()]
	public class UserCredentials : ILogicalThreadAffinative
	{
		private static RijndaelManaged symmetricKey = new RijndaelManaged();
		private static byte[] initVectorBytes = Encoding.ASCII.GetBytes("initvector123456");
		private static byte[] keyBytes = new byte[] {0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
			0x00, 0x00, 0x00, 0x00, 0x00, 0x00};
		/// <summary>
		/// Static initializers run in textual order, so the key and vector fields must stay above
		/// these lines. Otherwise the transforms would be built from null arrays.
		/// </summary>
		private static ICryptoTransform encryptor = symmetricKey.CreateEncryptor(keyBytes, initVectorBytes);
		private static ICryptoTransform decryptor = symmetricKey.CreateDecryptor(keyBytes, initVectorBytes);
		
		[NonSerialized]
		private Random random;
		private StringBuilder builder;
		private Hashtable tokenMap;
    	private bool encrypted;
    	private String user;
    	private String password;
    	private String domain;
   
 		[DllImport("Advapi32", CharSet=CharSet.Unicode, SetLastError = true)]
		private static extern bool LogonUser(String userName, 
			String domainName,
			String password, 
			int logonType, 
			int provider,
			out IntPtr token);
		    	
		public UserCredentials(String user, String password, String domain, bool encrypted)
		{
			// This must be set before the properties, because each setter reads it.
			this.encrypted = encrypted;
			User = user;
			Password = password;
			Domain = domain;
			symmetricKey.Mode = CipherMode.CBC;
			tokenMap = new Hashtable();
		}
		
		#region Properties
		public String User
		{
			get { return user; }
			set 
			{ 
				// All three setters follow this rule: true stores the value as given, and false
				// stores Encrypt(value). That result is an empty string if encryption fails.
				if (encrypted) 
					user = value;
				else
					user = Encrypt(value);
			}
		}
		public String Password
		{
			get { return password; }
			set 
			{ 
				if (encrypted) 
					password = value;
				else
					password = Encrypt(value);
			}
		}
		public String Domain
		{
			get { return domain; }
			set 
			{ 
				if (encrypted) 
					domain = value;
				else
					domain = Encrypt(value);
			}
		}
		#endregion
		
		#region Client Methods
		/// <summary>
		/// Produces size characters with codes 32 to 126. The expression 94 * NextDouble() + 32
		/// stays below 126, and Convert.ToInt32 rounds to the nearest integer. The generator is
		/// seeded once from the current millisecond.
		/// </summary>
		String RandomAsciiString(int size, bool lowerCase)
		{
		  	builder = new StringBuilder();
		  	if (random == null) 
		  	{
		    		random = new Random(DateTime.Now.Millisecond);
		  	}
		  	char ch;
		  	for (int i=0; i< size; i++)
		  	{
		    		ch = Convert.ToChar(Convert.ToInt32( 94 * random.NextDouble() + 32));
		    		builder.Append(ch);
		  	}
		  	if (lowerCase)
		    		return builder.ToString().ToLower();
		  	return builder.ToString();
		}

		String Encrypt(String plainText)
		{
    			// The lock serializes use of the static transforms that every instance shares.
    			lock (typeof(UserCredentials))
    			{
    				String ret = "";
    				try
    				{
						byte[] plainTextBytes = Encoding.UTF8.GetBytes(plainText);

	    					using (MemoryStream memoryStream = new MemoryStream())
						{
							using (CryptoStream cryptoStream = new CryptoStream(memoryStream,
							encryptor, CryptoStreamMode.Write)) 
							{
								cryptoStream.Write(plainTextBytes, 0, plainTextBytes.Length);
								// FlushFinalBlock writes the padded last block. Any exception,
								// such as one from a null input, yields an empty string.
								cryptoStream.FlushFinalBlock();
								cryptoStream.Close();
							}
						    	byte[] cipherTextBytes = memoryStream.ToArray();
						    	ret = Convert.ToBase64String(cipherTextBytes);
						    	memoryStream.Close();
						}
    				}
    				catch
    				{
    					ret = "";
    				}
    			
    				return ret;
    			}
		}
		
		String Decrypt(String cipherText)
		{
    			lock (typeof(UserCredentials))
    			{
    				String ret = "";
    				try
    				{
	    					byte[] cipherTextBytes = Convert.FromBase64String(cipherText);
						using (MemoryStream memoryStream = new MemoryStream(cipherTextBytes))
						{
							using (CryptoStream cryptoStream = new CryptoStream(memoryStream, 
							decryptor, CryptoStreamMode.Read))
							{
								// Padded ciphertext is never shorter than its plaintext, so this
								// buffer is large enough. Bad Base64 or bad padding returns an
								// empty string.
								byte[] plainTextBytes = new byte[cipherTextBytes.Length];
								int decryptedByteCount = cryptoStream.Read(plainTextBytes, 
								0, 
								plainTextBytes.Length);
								ret = Encoding.UTF8.GetString(plainTextBytes, 
								0, 
								decryptedByteCount);
								cryptoStream.Close();
							}
							memoryStream.Close();
						}
    				}
    				catch
    				{ 
    					ret = "";
    				}
    			
    				return ret;
    			}
		}
	
		#endregion
		
		#region Server Methods
		/// <summary>
		/// Returns the DualToken stored under this machine's host name, creating and storing one if
		/// none exists. Every call on one host therefore gets the same instance.
		/// </summary>
		DualToken getDualToken()
		{
			DualToken dualToken = null;
			String hostName = Dns.GetHostName();
  			if (tokenMap == null)
  			{
    				tokenMap = new Hashtable();
  			}
  			else
  			{
     				if (tokenMap.ContainsKey(hostName))
     				{
     					dualToken = (DualToken)tokenMap[hostName];
    				}
    			}
    			if (dualToken == null)
    			{
    				dualToken = new DualToken();
    				tokenMap.Add(hostName, dualToken);
    			}
    			return dualToken;
		}
		
		public Impersonator Authenticate()
		{
			DualToken dualToken = getDualToken();
			// Arguments follow Impersonator's user, domain, password order, which differs from
			// this class's constructor. Passing true means logon only, and the caller disposes the
			// result to close the handle.
			return new Impersonator(Decrypt(user), Decrypt(domain), Decrypt(password), ref dualToken, true);
		}
	
		public Impersonator Impersonate()
		{
			DualToken dualToken = getDualToken();
			return new Impersonator(Decrypt(user), Decrypt(domain), Decrypt(password), ref dualToken, false);
		}
	
		public Impersonator IsInRole(String role)
		{
			DualToken dualToken = getDualToken();
			Impersonator impersonatedEntity = new Impersonator(Decrypt(user), Decrypt(domain), Decrypt(password), ref dualToken, false); 
			// GetCurrent runs after impersonation has started, so the role check tests the
			// impersonated user. On failure, Dispose reverts and closes the handles before the
			// throw.
			WindowsPrincipal windowsPrincipal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
			if (!windowsPrincipal.IsInRole(role))
			{
				impersonatedEntity.Dispose();
				throw new NotInRoleException("User is not in role " + role);
			}
			return impersonatedEntity;
		}

		public int GetUserToken()
		{
			IntPtr token;
			// Opens a separate logon that is not recorded in tokenMap, so no Impersonator closes
			// it. Returns the handle as an int, or 0 if LogonUser fails.
			return (LogonUser(Decrypt(user), // user name
			Decrypt(domain), // domain or server
			Decrypt(password), // password
			Impersonator.LOGON32_LOGON_INTERACTIVE, // logon type
			Impersonator.LOGON32_PROVIDER_DEFAULT, // logon provider
			out token)) ? token.ToInt32() : 0; 
		}
	
		#endregion
		
	}
}
