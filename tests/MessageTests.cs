/*
 * Runs the program's Main as a loopback HTTP service on a background thread, then drives the
 * client's connector against it the same way the window does: log in to the card, set the service,
 * proxy and trader data, then echo, send, list, fetch and acknowledge documents. The fixture, and
 * so the running service, is shared by every test in the class. Each test gets a fresh Client that
 * is initialised and logged in by the constructor and has its PKCS#11 storage closed by Dispose.
 */
namespace customsg2bclient.Tests
{
	using System;
	using System.IO;
	using System.Linq;
	using System.Net;
	using System.Net.Sockets;
	using System.Threading;
	using Xunit;

	/// <summary>The G2B service stand-in, started on a free loopback port.</summary>
	public class ServiceFixture
	{
		public ServiceFixture()
		{
			// Binding port 0 lets the OS choose an unused port, which is then released so Main can
			// bind it.
			var port = FreePort();
			this.Url = $"http://127.0.0.1:{port}/g2b/";
			// A background thread does not keep the test process alive after the run ends.
			new Thread(() => Program.Main(new[] { this.Url })) { IsBackground = true }.Start();
			// Polls by opening a TCP connection until one succeeds or 10 seconds pass; the
			// SpinUntil result is not checked.
			SpinWait.SpinUntil(() => { try { new TcpClient("127.0.0.1", port).Dispose(); return true; } catch (SocketException) { return false; } }, 10000);
		}

		public string Url { get; }

		public static int FreePort()
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			var port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}
	}

	/// <summary>
	/// Jobs 9 to 13: each call is made as the window's handlers make it, after ConnectorSetup.
	/// </summary>
	[Collection("card")]
	public class MessageTests : IClassFixture<ServiceFixture>, IDisposable
	{
		/// <summary>
		/// xUnit builds a new class instance for each test, so no connector settings carry over
		/// between tests.
		/// </summary>
		private readonly Client client = new Client();
		private readonly ServiceFixture service;

		public MessageTests(ServiceFixture service)
		{
			this.service = service;
			// Init must run before LogIn.
			this.client.Init();
			CardTests.LogIn(this.client);
		}

		public void Dispose()
		{
			this.client.certificateManager.ClosePKCS11Storage();
		}

		/// <summary>What the window's ConnectorSetup does with the Settings tab's values.</summary>
		private void ConnectorSetup(string traderid, string proxy = "")
		{
			var url = new Uri(this.service.Url);
			// Takes the first certificate whose key usage allows key encipherment; if there is
			// none, indexing the empty list throws ArgumentOutOfRangeException.
			this.client.connector.SSLCert = this.client.certificateManager.GetCertificates().Where(n => n.Extensions.KeyUsage.KeyEncipherment).ToList()[0];
			this.client.connector.doSetServiceData(url.Scheme, url.Host, url.Port.ToString(), url.AbsolutePath);
			this.client.connector.doSetProxyData(proxy, "user", "password");
			this.client.connector.doSetTraderData(traderid, "ECS", "App 1");
		}

		[Fact]
		public void EchoesAndKeepsWhatWentAndCame()
		{
			this.ConnectorSetup("T-echo");
			Assert.Equal("Quick brown fox", this.client.connector.doEcho("Quick brown fox"));
			Assert.Contains("TraderId: T-echo", this.client.connector.DefaultRequestHeaders);
			Assert.Contains("AppId: ECS", this.client.connector.DefaultRequestHeaders);
			Assert.Contains("SOAPAction: \"echo\"", this.client.connector.RequestHeaders);
			Assert.Contains("Quick brown fox", System.Text.Encoding.UTF8.GetString(this.client.connector.RequestBody.ToArray()));
			Assert.Contains("<echoResponse", System.Text.Encoding.UTF8.GetString(this.client.connector.ResponseBody.ToArray()));
			Assert.Contains(this.client.connector.ResponseHeaders, h => h.StartsWith("Content-Type: text/xml"));
		}

		[Fact]
		public void SendsADocumentAndFollowsItsReceipt()
		{
			// Signing comes before ConnectorSetup and returns the path of the signed file.
			var signed = CardTests.Sign(this.client, true, "tosend");
			this.ConnectorSetup("T-send");
			var sent = this.client.connector.dosendDocument(new MemoryStream(File.ReadAllBytes(signed)));
			var uuid = Attribute(sent, "uuid");
			var correspondenceid = Attribute(sent, "correspondenceId");

			this.client.connector.dolistSentDocuments("", out var corresp);
			Assert.Contains(uuid, corresp);
			this.client.connector.dogetSentDocument(uuid, out corresp);
			// The reply's text is the Base64 form of exactly the bytes that were sent.
			Assert.Equal(File.ReadAllBytes(signed), Convert.FromBase64String(System.Xml.Linq.XElement.Parse(corresp).Value));

			// Before acknowledge, listing with "N" shows the receipt; after it, only listing with
			// "Y" does.
			this.client.connector.dolistMsgBox(correspondenceid, "N", out corresp);
			var receipt = Attribute(corresp, "uuid");
			Assert.NotEqual(uuid, receipt);
			this.client.connector.dogetDocument(receipt, out corresp);
			Assert.Contains(uuid, System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(System.Xml.Linq.XElement.Parse(corresp).Value)));
			this.client.connector.doacknowledge(receipt, out corresp);
			this.client.connector.dolistMsgBox(correspondenceid, "N", out corresp);
			Assert.DoesNotContain(receipt, corresp);
			this.client.connector.dolistMsgBox(correspondenceid, "Y", out corresp);
			Assert.Contains(receipt, corresp);
		}

		[Fact]
		public void AutoListingAcknowledgesWhatItLists()
		{
			var signed = CardTests.Sign(this.client, true, "auto");
			this.ConnectorSetup("T-auto");
			this.client.connector.dosendDocument(new MemoryStream(File.ReadAllBytes(signed)));
			// Listing with "A" also acknowledges what it returns, so the plain listing that
			// follows comes back as an empty string.
			this.client.connector.dolistMsgBox("", "A", out var corresp);
			Assert.Contains("uuid", corresp);
			this.client.connector.dolistMsgBox("", "", out corresp);
			Assert.Equal("", corresp);
		}

		[Fact]
		public void TheServiceAnswersFaults()
		{
			var signed = CardTests.Sign(this.client, true, "faulty");
			this.ConnectorSetup("T-fault");
			var error = Assert.ThrowsAny<Exception>(() => this.client.connector.dosendDocument(new MemoryStream(System.Text.Encoding.UTF8.GetBytes("<invoice/>"))));
			Assert.Contains("not signed", error.Message);
			// Changing one amount after signing must make the signature check fail.
			var tampered = File.ReadAllText(signed).Replace("12.50", "99.50");
			error = Assert.ThrowsAny<Exception>(() => this.client.connector.dosendDocument(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(tampered))));
			Assert.Contains("not valid", error.Message);
			error = Assert.ThrowsAny<Exception>(() => this.client.connector.dogetDocument(Guid.NewGuid().ToString(), out _));
			Assert.Contains("Unknown UUId", error.Message);
			// An empty trader id makes even echo fail.
			this.ConnectorSetup("");
			error = Assert.ThrowsAny<Exception>(() => this.client.connector.doEcho("text"));
			Assert.Contains("No TraderId", error.Message);
		}

		[Fact]
		public void CallsGoThroughTheProxy()
		{
			// The proxy points at a free port where nothing listens, so the call can only fail if
			// it really goes through the proxy.
			this.ConnectorSetup("T-proxy", $"http://127.0.0.1:{ServiceFixture.FreePort()}/");
			Assert.ThrowsAny<Exception>(() => this.client.connector.doEcho("text"));
			this.ConnectorSetup("T-proxy");
			Assert.Equal("text", this.client.connector.doEcho("text"));
		}

		private static string Attribute(string corresp, string name)
		{
			// Parses only up to the first "/>", which is the first self-closing element. For "<d
			// uuid="a"/><d uuid="b"/>" this reads "a". With no "/>", IndexOf gives -1, the
			// substring is "<", and parsing throws.
			return System.Xml.Linq.XElement.Parse(corresp.Substring(0, corresp.IndexOf("/>") + 2)).Attribute(name).Value;
		}
	}
}
