namespace customsg2bclient
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using SBWinCertStorage;

	/// <summary>
	/// The client's parts: the card's certificates, the signer and the connection to the G2B service.
	/// </summary>
	public class Client
	{
		public CertificateManager certificateManager;
		public Signer signer;
		public Connector connector;

		public void Init()
		{
			this.certificateManager = new CertificateManager();
			this.signer = new Signer();
			this.connector = new Connector();
		}

		/// <summary>The names of the known PKCS#11 clients whose library is installed here.</summary>
		public List<string> FindInstalledProviders()
		{
			return CertificateManager.Providers.Keys.Where(name => this.certificateManager.FindPKCS11Dll(name) != null).ToList();
		}

		/// <summary>The certificates of the current user's personal store.</summary>
		public List<CertificateInfo> GetAvailableCertificatesInfo()
		{
			var storage = new TElWinCertStorage();
			var certificates = new List<CertificateInfo>();
			for (var i = 0; i < storage.Count; i++)
			{
				var certificate = storage.get_Certificates(i);
				certificates.Add(new CertificateInfo
				{
					FriendlyName = $"CN={certificate.SubjectName.CommonName} O={certificate.SubjectName.Organization}",
					CanEncrypt = certificate.CanEncrypt,
					CanSign = certificate.CanSign,
					NonRepudiation = certificate.Extensions.KeyUsage.NonRepudiation,
					SerialNumber = BitConverter.ToString(certificate.SerialNumber),
				});
			}

			return certificates;
		}
	}
}
