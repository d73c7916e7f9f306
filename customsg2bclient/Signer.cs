/*
 * Signs an XML file with an enveloped RSA-SHA256 signature made with the chosen certificate's
 * PrivateKey, and saves the result to a second file. Unless Testmode is set, the certificate must
 * first be inside its validity period and chain to a trusted root.
 */
namespace customsg2bclient
{
	using System;
	using System.Linq;
	using System.Security.Cryptography.X509Certificates;
	using System.Security.Cryptography.Xml;
	using System.Xml;
	using SBX509;

	/// <summary>
	/// Signs G2B documents with an enveloped XML signature, computed on the card.
	/// </summary>
	public class Signer
	{
		public TElX509Certificate Signingcert { get; set; }

		/// <summary>Test mode signs with test cards' certificates too: no validity or trust check.</summary>
		public bool Testmode { get; set; }

		public void Signg2bDocument(string inputfile, string outputfile)
		{
			if (this.Signingcert == null)
				throw new InvalidOperationException("No signing certificate is chosen.");
			var certificate = this.Signingcert.Certificate;
			if (!this.Testmode)
				CheckCertificate(certificate);

			var document = new XmlDocument { PreserveWhitespace = true };
			document.Load(inputfile);
			// The signature is computed with this key; if signing throws, no output file is
			// written.
			var signedxml = new SignedXml(document) { SigningKey = this.Signingcert.PrivateKey };
			signedxml.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA256Url;
			// An empty URI references the whole document. The enveloped transform leaves the
			// Signature element out of the digest, which is why appending it below keeps the
			// signature valid.
			var reference = new Reference("") { DigestMethod = SignedXml.XmlDsigSHA256Url };
			reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
			signedxml.AddReference(reference);
			signedxml.KeyInfo.AddClause(new KeyInfoX509Data(certificate));
			signedxml.ComputeSignature();
			document.DocumentElement.AppendChild(document.ImportNode(signedxml.GetXml(), true));
			document.Save(outputfile);
		}

		private static void CheckCertificate(X509Certificate2 certificate)
		{
			if (DateTime.Now < certificate.NotBefore || DateTime.Now > certificate.NotAfter)
				throw new InvalidOperationException("The signing certificate is outside its validity period.");
			using (var chain = new X509Chain())
			{
				// Revocation is not checked; building a chain to a trusted root alone decides.
				chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
				if (!chain.Build(certificate))
					throw new InvalidOperationException("The signing certificate does not chain to a trusted root: " + string.Join(" ", chain.ChainStatus.Select(s => s.StatusInformation.Trim())));
			}
		}
	}
}
