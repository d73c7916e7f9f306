/*
 * Runs the client against a SoftHSM token. Each test drives a fresh Client through the calls the
 * window makes, from finding the PKCS#11 library through slots, session and login to listing
 * certificates and signing a file. LogIn and Sign hold the call order those steps need and are
 * shared by the tests. The card collection keeps these tests from running in parallel, and Dispose
 * closes the storage after each test, so the next one starts without a session or login.
 */
namespace customsg2bclient.Tests
{
	using System;
	using System.IO;
	using System.Linq;
	using System.Security.Cryptography;
	using System.Security.Cryptography.X509Certificates;
	using System.Security.Cryptography.Xml;
	using System.Xml;
	using Xunit;

	/// <summary>
	/// A PKCS#11 login is per token, so every test that uses the card runs in this one collection.
	/// </summary>
	[CollectionDefinition("card")]
	public class CardCollection
	{
	}

	/// <summary>
	/// Jobs 2 to 8, driving a Client as the window's handlers do, on the card that
	/// stubs/make-test-card.sh made and SOFTHSM2_CONF names.
	/// </summary>
	[Collection("card")]
	public class CardTests : IDisposable
	{
		// The PIN that stubs/make-test-card.sh gives the card.
		public const string Pin = "1234";

		/// <summary>
		/// xUnit makes a new instance per test, so every test gets its own Client.
		/// </summary>
		private readonly Client client = new Client();

		public CardTests()
		{
			// Init creates the manager, signer and connector; without it Manager is null.
			this.client.Init();
		}

		private CertificateManager Manager => this.client.certificateManager;

		public void Dispose()
		{
			// Runs after every test, also when the test failed or opened nothing; closing the
			// storage also closes its session.
			this.Manager.ClosePKCS11Storage();
		}

		/// <summary>Find, Open storage, Get slots, Open session and Login, as the window does them.</summary>
		internal static void LogIn(Client client, int slot = 1, string pin = Pin)
		{
			var names = client.FindInstalledProviders();
			// names[0] throws when no known client is installed; the next call then points the
			// manager at SoftHSM, whichever name came first.
			client.certificateManager.SetActiveProvider(names[0]);
			client.certificateManager.SetPKCS11Dll(client.certificateManager.FindPKCS11Dll("SoftHSM"));
			client.certificateManager.OpenPKCS11Storage();
			// The slots are fetched only as the window does; the result is not needed.
			client.certificateManager.GetSlots();
			// Slot 1 is index 0, the card.
			client.certificateManager.SetActiveSlot(slot);
			client.certificateManager.OpenSession();
			client.certificateManager.SetPin(pin);
			client.certificateManager.LoginToCertStorage();
		}

		[Fact]
		public void FindsTheInstalledClientAndItsLibrary()
		{
			Assert.Contains("SoftHSM", this.client.FindInstalledProviders());
			// This holds only where this Linux path is the first listed SoftHSM path that exists.
			Assert.Equal("/usr/lib/softhsm/libsofthsm2.so", this.Manager.FindPKCS11Dll("SoftHSM"));
		}

		[Fact]
		public void OpensAndClosesTheStorage()
		{
			this.Manager.SetPKCS11Dll(this.Manager.FindPKCS11Dll("SoftHSM"));
			this.Manager.OpenPKCS11Storage();
			Assert.True(this.Manager.GetStorage().Opened);
			this.Manager.ClosePKCS11Storage();
			Assert.False(this.Manager.GetStorage().Opened);
		}

		[Fact]
		public void AStorageWhoseLibraryIsMissingDoesNotOpen()
		{
			this.Manager.SetPKCS11Dll("/nonexistent/libpkcs11.so");
			Assert.ThrowsAny<Exception>(() => this.Manager.OpenPKCS11Storage());
			// Open threw before the library was kept, so the storage stays closed.
			Assert.False(this.Manager.GetStorage().Opened);
		}

		[Fact]
		public void ListsTheSlots()
		{
			this.Manager.SetPKCS11Dll(this.Manager.FindPKCS11Dll("SoftHSM"));
			this.Manager.OpenPKCS11Storage();
			var slots = this.Manager.GetSlots();
			// The card, then SoftHSM's empty uninitialized slot.
			Assert.Equal(2, slots.Length);
			Assert.StartsWith("SoftHSM slot", slots[0].SlotDescription);
			Assert.True(slots[0].PinNeeded());
			Assert.False(slots[0].LoggedIn);
			Assert.False(slots[0].ReadOnly);
		}

		[Fact]
		public void ASessionShowsTheCardsCertificatesUntilItCloses()
		{
			this.Manager.SetPKCS11Dll(this.Manager.FindPKCS11Dll("SoftHSM"));
			this.Manager.OpenPKCS11Storage();
			this.Manager.GetSlots();
			this.Manager.SetActiveSlot(1);
			// No session is open yet, so the storage shows no certificates.
			Assert.Equal(0, this.Manager.GetStorage().Count);
			this.Manager.OpenSession();
			var storage = this.Manager.GetStorage();
			Assert.Equal(1, storage.Count);
			var certificate = storage.get_Certificates(0);
			Assert.Equal("Test Trader", certificate.SubjectName.CommonName);
			Assert.Equal("Test Trading Ltd", certificate.SubjectName.Organization);
			Assert.True(certificate.Extensions.KeyUsage.NonRepudiation);
			Assert.True(certificate.Extensions.KeyUsage.KeyEncipherment);
			// X509Certificate2.SerialNumber is big-endian hex, so bytes 01 A2 give "01-A2" from
			// BitConverter and "01A2" once the dashes are removed.
			Assert.Equal(certificate.Certificate.SerialNumber, BitConverter.ToString(certificate.SerialNumber).Replace("-", ""));
			this.Manager.CloseSession();
			Assert.Equal(0, this.Manager.GetStorage().Count);
		}

		[Fact]
		public void LogsInAndOut()
		{
			LogIn(this.client);
			// LoggedIn asks the token each time, so the same slot object shows the logout.
			var slot = this.Manager.GetSlots()[0];
			Assert.True(slot.LoggedIn);
			this.Manager.LogoutFromCertStorage();
			Assert.False(slot.LoggedIn);
		}

		[Fact]
		public void AWrongPinOrAnEmptySlotIsRefused()
		{
			Assert.ThrowsAny<Exception>(() => LogIn(this.client, 1, "0000"));
			// The session stays open after the refused login, but it is not logged in; closing the
			// storage clears it before the empty slot is tried.
			Assert.False(this.Manager.GetSlots()[0].LoggedIn);
			this.Manager.ClosePKCS11Storage();
			// Slot 2 is the uninitialized one, so the login sequence throws.
			Assert.ThrowsAny<Exception>(() => LogIn(this.client, 2));
		}

		[Fact]
		public void LogOutAndCloseDoNothingWhenNothingIsOpen()
		{
			this.Manager.LogoutFromCertStorage();
			this.Manager.CloseSession();
			this.Manager.ClosePKCS11Storage();
			Assert.False(this.Manager.GetStorage().Opened);
		}

		[Fact]
		public void FindsThePersonalStoresCertificates()
		{
			using (var key = RSA.Create(2048))
			using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
			{
				var request = new CertificateRequest("CN=Store Trader, O=Store Trading", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
				// Only NonRepudiation is set, so CanSign is true and CanEncrypt is false.
				request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.NonRepudiation, true));
				var certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
				store.Open(OpenFlags.ReadWrite);
				// The certificate goes into the real personal store; the finally block removes it
				// even when an assertion fails.
				store.Add(certificate);
				try
				{
					// Single also fails if the store holds this name twice.
					var info = this.client.GetAvailableCertificatesInfo().Single(i => i.FriendlyName == "CN=Store Trader O=Store Trading");
					Assert.True(info.NonRepudiation && info.CanSign && !info.CanEncrypt);
					Assert.Equal(certificate.SerialNumber, info.SerialNumber.Replace("-", ""));
				}
				finally
				{
					store.Remove(certificate);
				}
			}
		}

		/// <summary>Get certificates, then Sign, as the window does them; answers the signed file.</summary>
		internal static string Sign(Client client, bool testmode, string name = "invoice")
		{
			var input = Path.Combine(Path.GetTempPath(), name + ".xml");
			File.WriteAllText(input, "<invoice>\n  <amount currency=\"EUR\">12.50</amount>\n</invoice>");
			// invoice.xml in the temp folder gives invoice_Signed.xml next to it. The old output
			// is deleted first so that a stale file cannot pass a test.
			var output = Path.Combine(Path.GetDirectoryName(input), Path.GetFileNameWithoutExtension(input) + "_Signed" + Path.GetExtension(input));
			File.Delete(output);
			// Takes the first card certificate with non-repudiation; ToList()[0] throws when there
			// is none.
			client.signer.Signingcert = client.certificateManager.GetCertificates().Where(n => n.Extensions.KeyUsage.NonRepudiation).ToList()[0];
			client.signer.Testmode = testmode;
			client.signer.Signg2bDocument(input, output);
			return output;
		}

		[Fact]
		public void SignsAFileWithTheCardInTestMode()
		{
			LogIn(this.client);
			var output = Sign(this.client, true);
			var document = new XmlDocument { PreserveWhitespace = true };
			document.Load(output);
			var signedxml = new SignedXml(document);
			signedxml.LoadXml((XmlElement)document.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0]);
			Assert.Equal(SignedXml.XmlDsigRSASHA256Url, signedxml.SignatureMethod);
			// true checks only the signature value, not the self-signed certificate's chain.
			Assert.True(signedxml.CheckSignature(this.Manager.GetCertificates()[0].Certificate, true));
			// The signed file keeps the original content, since the signature is enveloped.
			Assert.Contains("<amount currency=\"EUR\">12.50</amount>", File.ReadAllText(output));
		}

		[Fact]
		public void OutsideTestModeTheCardsSelfSignedCertificateIsRefused()
		{
			LogIn(this.client);
			var error = Assert.Throws<InvalidOperationException>(() => Sign(this.client, false, "refused"));
			Assert.Contains("trusted root", error.Message);
			// The certificate is refused before any file is written.
			Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "refused_Signed.xml")));
		}

		[Fact]
		public void SigningNeedsALogin()
		{
			LogIn(this.client);
			this.Manager.LogoutFromCertStorage();
			// After logout the token hides the private key, so signing fails with the token key's
			// message.
			var error = Assert.Throws<CryptographicException>(() => Sign(this.client, true));
			Assert.Contains("log in", error.Message);
		}
	}
}
