// Stand-in for SecureBlackbox's PKCS#11 certificate storage (no registry serves SecureBlackbox):
// the token's slots, a session on one of them and the certificates it holds, through Pkcs11Interop.
namespace SBPKCS11Base
{
	using Net.Pkcs11Interop.HighLevelAPI;
	using SBPKCS11;

	public class TElPKCS11SlotInfo
	{
		internal TElPKCS11SlotInfo(ISlot slot)
		{
			this.Slot = slot;
		}

		internal ISlot Slot { get; }

		internal TElPKCS11SessionInfo Session { get; set; }

		public string SlotDescription => this.Slot.GetSlotInfo().SlotDescription.Trim();

		public bool LoggedIn => this.Session != null && this.Session.LoggedIn;

		public bool ReadOnly => this.Slot.GetTokenInfo().TokenFlags.WriteProtected;

		public bool PinNeeded() => this.Slot.GetTokenInfo().TokenFlags.LoginRequired;
	}
}

namespace SBPKCS11
{
	using Net.Pkcs11Interop.Common;
	using Net.Pkcs11Interop.HighLevelAPI;

	public class TElPKCS11SessionInfo
	{
		internal TElPKCS11SessionInfo(ISession session)
		{
			this.Session = session;
		}

		internal ISession Session { get; }

		public bool LoggedIn
		{
			get
			{
				var state = this.Session.GetSessionInfo().State;
				return state == CKS.CKS_RO_USER_FUNCTIONS || state == CKS.CKS_RW_USER_FUNCTIONS;
			}
		}

		public void Login(string pin) => this.Session.Login(CKU.CKU_USER, pin);

		public void Logout() => this.Session.Logout();
	}
}

namespace SBPKCS11CertStorage
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Security.Cryptography;
	using System.Security.Cryptography.X509Certificates;
	using Net.Pkcs11Interop.Common;
	using Net.Pkcs11Interop.HighLevelAPI;
	using SBPKCS11;
	using SBPKCS11Base;
	using SBX509;

	public class TElPKCS11CertStorage
	{
		private static readonly Pkcs11InteropFactories Factories = new Pkcs11InteropFactories();

		private IPkcs11Library library;

		public string DLLName { get; set; }

		public bool Opened => this.library != null;

		public TElPKCS11SlotInfo[] Slots { get; private set; } = new TElPKCS11SlotInfo[0];

		/// <summary>The open session whose certificates the storage shows; null when none is open.</summary>
		public TElPKCS11SessionInfo Session { get; private set; }

		public int Count => this.ReadCertificates().Count;

		public void Open()
		{
			this.library = Factories.Pkcs11LibraryFactory.LoadPkcs11Library(Factories, this.DLLName, AppType.MultiThreaded);
			this.Slots = this.library.GetSlotList(SlotsType.WithTokenPresent).Select(s => new TElPKCS11SlotInfo(s)).ToArray();
		}

		public void Close()
		{
			this.CloseSession();
			// Disposing the library finalizes the module.
			this.library?.Dispose();
			this.library = null;
			this.Slots = new TElPKCS11SlotInfo[0];
		}

		public void OpenSession(int slotIndex)
		{
			this.CloseSession();
			var slot = this.Slots[slotIndex];
			this.Session = slot.Session = new TElPKCS11SessionInfo(slot.Slot.OpenSession(SessionType.ReadOnly));
		}

		public void CloseSession()
		{
			if (this.Session == null)
				return;
			this.Session.Session.CloseSession();
			foreach (var slot in this.Slots.Where(s => s.Session == this.Session))
				slot.Session = null;
			this.Session = null;
		}

		public TElX509Certificate get_Certificates(int index) => this.ReadCertificates()[index];

		private List<TElX509Certificate> ReadCertificates()
		{
			var session = this.Session;
			if (session == null)
				return new List<TElX509Certificate>();
			var search = new List<IObjectAttribute> { Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE) };
			return session.Session.FindAllObjects(search)
				.Select(h => session.Session.GetAttributeValue(h, new List<CKA> { CKA.CKA_VALUE, CKA.CKA_ID }))
				.Select(a =>
				{
					var certificate = new X509Certificate2(a[0].GetValueAsByteArray());
					return new TElX509Certificate(certificate, new TokenKey(session, a[1].GetValueAsByteArray(), certificate));
				})
				.ToList();
		}

		/// <summary>
		/// An RSA key whose private half stays on the token: SignHash finds the private key with the
		/// certificate's CKA_ID and has the token sign.
		/// </summary>
		private class TokenKey : RSA
		{
			// The DER DigestInfo header of a SHA-256 hash (RFC 8017, section 9.2), which CKM_RSA_PKCS signs.
			private static readonly byte[] Sha256DigestInfo = { 0x30, 0x31, 0x30, 0x0d, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x01, 0x05, 0x00, 0x04, 0x20 };

			private readonly TElPKCS11SessionInfo session;
			private readonly byte[] id;
			private readonly RSAParameters publicKey;

			internal TokenKey(TElPKCS11SessionInfo session, byte[] id, X509Certificate2 certificate)
			{
				this.session = session;
				this.id = id;
				this.publicKey = certificate.GetRSAPublicKey().ExportParameters(false);
				this.KeySizeValue = this.publicKey.Modulus.Length * 8;
			}

			public override RSAParameters ExportParameters(bool includePrivateParameters)
			{
				if (includePrivateParameters)
					throw new CryptographicException("The private key does not leave the token.");
				return this.publicKey;
			}

			public override void ImportParameters(RSAParameters parameters) => throw new NotSupportedException();

			public override byte[] SignHash(byte[] hash, HashAlgorithmName hashAlgorithm, RSASignaturePadding padding)
			{
				if (hashAlgorithm != HashAlgorithmName.SHA256 || padding != RSASignaturePadding.Pkcs1)
					throw new NotSupportedException("The token signs SHA-256 hashes with PKCS#1 v1.5 padding only.");
				var search = new List<IObjectAttribute>
				{
					Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY),
					Factories.ObjectAttributeFactory.Create(CKA.CKA_ID, this.id),
				};
				var key = this.session.Session.FindAllObjects(search).FirstOrDefault()
					?? throw new CryptographicException("The certificate's private key is not found on the token: log in first.");
				return this.session.Session.Sign(Factories.MechanismFactory.Create(CKM.CKM_RSA_PKCS), key, Sha256DigestInfo.Concat(hash).ToArray());
			}
		}
	}
}
