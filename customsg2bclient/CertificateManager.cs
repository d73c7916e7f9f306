namespace customsg2bclient
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using SBPKCS11Base;
	using SBPKCS11CertStorage;
	using SBX509;

	/// <summary>
	/// The PKCS#11 storage of the trader's card: its module, slots, session, login and certificates.
	/// </summary>
	public class CertificateManager
	{
		/// <summary>The known PKCS#11 clients and where each one installs its library.</summary>
		internal static readonly Dictionary<string, string[]> Providers = new Dictionary<string, string[]>
		{
			["SoftHSM"] = new[] { @"%ProgramFiles%\SoftHSM2\lib\softhsm2-x64.dll", @"C:\SoftHSM2\lib\softhsm2-x64.dll", "/usr/lib/softhsm/libsofthsm2.so", "/usr/local/lib/softhsm/libsofthsm2.so" },
			["OpenSC"] = new[] { @"%ProgramFiles%\OpenSC Project\OpenSC\pkcs11\opensc-pkcs11.dll", @"%SystemRoot%\System32\opensc-pkcs11.dll", "/usr/lib/x86_64-linux-gnu/opensc-pkcs11.so", "/usr/lib/aarch64-linux-gnu/opensc-pkcs11.so", "/usr/local/lib/opensc-pkcs11.so" },
		};

		private readonly TElPKCS11CertStorage storage = new TElPKCS11CertStorage();
		private int activeslot;
		private string pin;

		/// <summary>The full path of the named client's library, or null when it is not installed.</summary>
		public string FindPKCS11Dll(string name)
		{
			return Providers[name].Select(Environment.ExpandEnvironmentVariables).FirstOrDefault(File.Exists);
		}

		public void SetActiveProvider(string name)
		{
			this.SetPKCS11Dll(this.FindPKCS11Dll(name));
		}

		public void SetPKCS11Dll(string path)
		{
			this.storage.DLLName = path;
		}

		public void OpenPKCS11Storage()
		{
			this.storage.Open();
		}

		public void ClosePKCS11Storage()
		{
			this.storage.Close();
		}

		public TElPKCS11SlotInfo[] GetSlots()
		{
			return this.storage.Slots;
		}

		/// <summary>Chooses the slot that sessions open on; the first slot is 1.</summary>
		public void SetActiveSlot(int slot)
		{
			this.activeslot = slot - 1;
		}

		public void OpenSession()
		{
			this.storage.OpenSession(this.activeslot);
		}

		public void CloseSession()
		{
			this.storage.CloseSession();
		}

		public void SetPin(string pin)
		{
			this.pin = pin;
		}

		public void LoginToCertStorage()
		{
			if (this.storage.Session == null)
				throw new InvalidOperationException("Open a session first.");
			this.storage.Session.Login(this.pin);
		}

		public void LogoutFromCertStorage()
		{
			if (this.storage.Session != null && this.storage.Session.LoggedIn)
				this.storage.Session.Logout();
		}

		public TElPKCS11CertStorage GetStorage()
		{
			return this.storage;
		}

		public List<TElX509Certificate> GetCertificates()
		{
			return Enumerable.Range(0, this.storage.Count).Select(this.storage.get_Certificates).ToList();
		}
	}
}
