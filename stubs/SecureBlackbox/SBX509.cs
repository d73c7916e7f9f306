// Stand-in for SecureBlackbox's X.509 certificate class (no registry serves SecureBlackbox):
// the platform's X509Certificate2 read through the members that the client and its window call.
namespace SBX509
{
	using System.Linq;
	using System.Security.Cryptography;
	using System.Security.Cryptography.X509Certificates;

	public class TElX509Certificate
	{
		// Every usage, for a certificate with no key usage extension: X.509 then sets no limit.
		private const X509KeyUsageFlags AnyUsage = (X509KeyUsageFlags)0xFFFF;

		private readonly X509KeyUsageFlags usage;

		public TElX509Certificate(X509Certificate2 certificate, RSA privateKey = null)
		{
			this.Certificate = certificate;
			this.PrivateKey = privateKey;
			this.usage = certificate.Extensions.OfType<X509KeyUsageExtension>().FirstOrDefault()?.KeyUsages ?? AnyUsage;
			this.SubjectName = new TElX509Name(certificate.SubjectName);
			this.Extensions = new TElX509Extensions(this.usage);
		}

		public X509Certificate2 Certificate { get; }

		/// <summary>The key that signs on the token the certificate was read from; null elsewhere.</summary>
		public RSA PrivateKey { get; }

		public TElX509Name SubjectName { get; }

		public TElX509Extensions Extensions { get; }

		public bool CanSign => (this.usage & (X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.NonRepudiation)) != 0;

		public bool CanEncrypt => (this.usage & (X509KeyUsageFlags.KeyEncipherment | X509KeyUsageFlags.DataEncipherment)) != 0;

		/// <summary>The serial number as the certificate holds it, big-endian.</summary>
		public byte[] SerialNumber => this.Certificate.GetSerialNumber().Reverse().ToArray();
	}

	public class TElX509Name
	{
		private readonly string[] parts;

		internal TElX509Name(X500DistinguishedName name)
		{
			this.parts = name.Decode(X500DistinguishedNameFlags.UseNewLines).Split('\n').Select(p => p.Trim()).ToArray();
		}

		public string CommonName => this.Part("CN=");

		public string Organization => this.Part("O=");

		private string Part(string key) => this.parts.Where(p => p.StartsWith(key)).Select(p => p.Substring(key.Length)).FirstOrDefault() ?? "";
	}

	public class TElX509Extensions
	{
		internal TElX509Extensions(X509KeyUsageFlags usage)
		{
			this.KeyUsage = new TElKeyUsage(usage);
		}

		public TElKeyUsage KeyUsage { get; }
	}

	public class TElKeyUsage
	{
		private readonly X509KeyUsageFlags usage;

		internal TElKeyUsage(X509KeyUsageFlags usage)
		{
			this.usage = usage;
		}

		public bool NonRepudiation => (this.usage & X509KeyUsageFlags.NonRepudiation) != 0;

		public bool KeyEncipherment => (this.usage & X509KeyUsageFlags.KeyEncipherment) != 0;
	}
}
