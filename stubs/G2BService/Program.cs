// Stand-in for the customs G2B web service: SOAP 1.1 over HttpListener, on the loopback URL given
// on the command line. It keeps, per TraderId and in memory, the documents sent and a message box.
// Usage: dotnet run --project stubs/G2BService -- http://127.0.0.1:8080/g2b/
using System.Net;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using System.Xml.Linq;

public static class Program
{
	private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
	private static readonly XNamespace G2b = "urn:customs:g2b";
	private static readonly Dictionary<string, Trader> Traders = new Dictionary<string, Trader>();

	public static void Main(string[] args)
	{
		if (args.Length != 1 || !new Uri(args[0]).IsLoopback)
		{
			Console.Error.WriteLine("usage: G2BService http://127.0.0.1:PORT/PATH/ (a loopback URL)");
			return;
		}

		var listener = new HttpListener();
		listener.Prefixes.Add(args[0]);
		listener.Start();
		Console.WriteLine("G2B service stand-in listening on " + args[0]);
		while (true)
			Handle(listener.GetContext());
	}

	private static void Handle(HttpListenerContext context)
	{
		XElement answer;
		try
		{
			var traderid = context.Request.Headers["TraderId"];
			if (string.IsNullOrEmpty(traderid))
				throw new Exception("No TraderId.");
			if (!Traders.TryGetValue(traderid, out var trader))
				Traders[traderid] = trader = new Trader();
			var operation = context.Request.Headers["SOAPAction"]?.Trim('"') ?? "";
			var call = XDocument.Load(context.Request.InputStream).Root!.Element(Soap + "Body")!.Elements().First();
			string Argument(string name) => (string?)call.Element(G2b + name) ?? "";
			answer = new XElement(G2b + (operation + "Response"), operation switch
			{
				"echo" => Argument("text"),
				"sendDocument" => Send(trader, Convert.FromBase64String(Argument("document"))),
				"listSentDocuments" => List(trader.Sent, Argument("correspondenceId"), "Y"),
				"getSentDocument" => Find(trader.Sent, Argument("uuid")).ToXml(true),
				"listMsgBox" => List(trader.Box, Argument("correspondenceId"), Argument("showAcknowledged")),
				"getDocument" => Find(trader.Box, Argument("uuid")).ToXml(true),
				"acknowledge" => Acknowledge(Find(trader.Box, Argument("uuid"))),
				_ => throw new Exception("Unknown operation: " + operation),
			});
		}
		catch (Exception e)
		{
			context.Response.StatusCode = 500;
			answer = new XElement(Soap + "Fault", new XElement("faultcode", "soap:Client"), new XElement("faultstring", e.Message));
		}

		var body = Encoding.UTF8.GetBytes(new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", Soap), new XElement(Soap + "Body", answer)).ToString());
		context.Response.ContentType = "text/xml; charset=utf-8";
		context.Response.OutputStream.Write(body);
		context.Response.Close();
	}

	/// <summary>Checks the document's signature, files it and puts a receipt into the message box.</summary>
	private static XElement Send(Trader trader, byte[] content)
	{
		var document = new XmlDocument { PreserveWhitespace = true };
		document.Load(new MemoryStream(content));
		var signature = document.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl).OfType<XmlElement>().FirstOrDefault()
			?? throw new Exception("The document is not signed.");
		var signedxml = new SignedXml(document);
		signedxml.LoadXml(signature);
		if (!signedxml.CheckSignature())
			throw new Exception("The document's signature is not valid.");

		var sent = new Document(Guid.NewGuid().ToString("D"), content);
		trader.Sent.Add(sent);
		var receipt = new XElement("receipt", new XElement("documentUUId", sent.Uuid), new XElement("correspondenceId", sent.CorrespondenceId));
		trader.Box.Add(new Document(sent.CorrespondenceId, Encoding.UTF8.GetBytes(receipt.ToString())));
		return sent.ToXml(false);
	}

	/// <summary>
	/// The documents of one correspondence (empty: all). Y lists all, A the unacknowledged ones and
	/// acknowledges them, anything else the unacknowledged ones.
	/// </summary>
	private static List<XElement> List(List<Document> documents, string correspondenceid, string showacknowledged)
	{
		var found = documents.Where(d => (correspondenceid == "" || d.CorrespondenceId == correspondenceid) && (showacknowledged == "Y" || !d.Acknowledged)).ToList();
		var listed = found.Select(d => d.ToXml(false)).ToList();
		if (showacknowledged == "A")
			found.ForEach(d => d.Acknowledged = true);
		return listed;
	}

	private static Document Find(List<Document> documents, string uuid)
	{
		return documents.FirstOrDefault(d => d.Uuid == uuid) ?? throw new Exception("Unknown UUId: " + uuid);
	}

	private static XElement Acknowledge(Document document)
	{
		document.Acknowledged = true;
		return document.ToXml(false);
	}

	private class Trader
	{
		public List<Document> Sent { get; } = new List<Document>();

		public List<Document> Box { get; } = new List<Document>();
	}

	private class Document(string correspondenceid, byte[] content)
	{
		public string Uuid { get; } = Guid.NewGuid().ToString("D");

		public string CorrespondenceId { get; } = correspondenceid;

		public bool Acknowledged { get; set; }

		public XElement ToXml(bool withcontent)
		{
			return new XElement(G2b + "document", new XAttribute("uuid", this.Uuid), new XAttribute("correspondenceId", this.CorrespondenceId),
				new XAttribute("acknowledged", this.Acknowledged ? "Y" : "N"), withcontent ? Convert.ToBase64String(content) : null);
		}
	}
}
