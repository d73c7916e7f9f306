/*
 * Sends each G2B operation as a SOAP 1.1 POST and answers the inner content of the response
 * element as text. The do methods only name the operation and its parameter pairs. Call builds the
 * envelope, sends it with the trader headers, records the bodies and headers that went and came,
 * and turns a SOAP Fault into an exception. doSetServiceData has to run before the first call. The
 * trader, proxy and SSLCert settings are read again on each call, so a change applies to the next
 * one.
 */
namespace customsg2bclient
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using System.Net;
	using System.Net.Http;
	using System.Net.Http.Headers;
	using System.Text;
	using System.Xml.Linq;
	using SBX509;

	/// <summary>
	/// Talks to the customs G2B service: a SOAP 1.1 POST per operation. After each call the bodies and
	/// headers that went and came are kept for the window to show.
	/// </summary>
	public class Connector
	{
		/// <summary>
		/// The envelope is SOAP 1.1; the operation element and each parameter element are put in
		/// the G2b namespace.
		/// </summary>
		private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
		private static readonly XNamespace G2b = "urn:customs:g2b";

		private Uri service;
		private string traderid;
		private string appid;
		private string traderappid;
		private IWebProxy proxy;

		/// <summary>The client certificate for https.</summary>
		public TElX509Certificate SSLCert { get; set; }

		public MemoryStream RequestBody { get; private set; }

		public MemoryStream ResponseBody { get; private set; }

		public List<string> RequestHeaders { get; private set; }

		public List<string> DefaultRequestHeaders { get; private set; }

		public List<string> ResponseHeaders { get; private set; }

		public void doSetServiceData(string scheme, string host, string port, string path)
		{
			this.service = new UriBuilder(scheme, host, int.Parse(port), path).Uri;
		}

		public void doSetTraderData(string traderid, string appid, string traderappid)
		{
			this.traderid = traderid;
			this.appid = appid;
			this.traderappid = traderappid;
		}

		/// <summary>An empty url means no proxy.</summary>
		public void doSetProxyData(string url, string user, string password)
		{
			// When a url is given, credentials are set from user and password as they are, even
			// when they are empty.
			this.proxy = string.IsNullOrEmpty(url) ? null : new WebProxy(url) { Credentials = new NetworkCredential(user, password) };
		}

		public string doEcho(string text)
		{
			return this.Call("echo", "text", text);
		}

		public string dosendDocument(Stream document)
		{
			var content = new MemoryStream();
			document.CopyTo(content);
			// The stream is copied from its current position to its end and sent base64-encoded as
			// the document parameter.
			return this.Call("sendDocument", "document", Convert.ToBase64String(content.ToArray()));
		}

		public void dolistSentDocuments(string correspondenceid, out string corresp)
		{
			corresp = this.Call("listSentDocuments", "correspondenceId", correspondenceid);
		}

		public void dogetSentDocument(string uuid, out string corresp)
		{
			corresp = this.Call("getSentDocument", "uuid", uuid);
		}

		public void dolistMsgBox(string correspondenceid, string showack, out string corresp)
		{
			// showack goes as given; the service decides what its values mean.
			corresp = this.Call("listMsgBox", "correspondenceId", correspondenceid, "showAcknowledged", showack);
		}

		public void dogetDocument(string uuid, out string corresp)
		{
			corresp = this.Call("getDocument", "uuid", uuid);
		}

		public void doacknowledge(string uuid, out string corresp)
		{
			corresp = this.Call("acknowledge", "uuid", uuid);
		}

		/// <summary>Posts the operation with its (name, value) pairs and answers the result as text.</summary>
		private string Call(string operation, params string[] parameters)
		{
			var call = new XElement(G2b + operation);
			// parameters are read as name, value pairs: ("uuid", "x") becomes <uuid>x</uuid>
			// inside the operation element, and an odd count throws IndexOutOfRangeException.
			for (var i = 0; i < parameters.Length; i += 2)
				call.Add(new XElement(G2b + parameters[i], parameters[i + 1]));
			var body = Encoding.UTF8.GetBytes(new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", Soap), new XElement(Soap + "Body", call)).ToString());

			// A new handler and HttpClient are made per call; UseProxy is false when no proxy is
			// set, so no system proxy is used either.
			var handler = new HttpClientHandler { Proxy = this.proxy, UseProxy = this.proxy != null };
			if (this.SSLCert != null)
				handler.ClientCertificates.Add(this.SSLCert.Certificate);
			using (var http = new HttpClient(handler))
			using (var request = new HttpRequestMessage(HttpMethod.Post, this.service) { Content = new ByteArrayContent(body) })
			{
				// TryAddWithoutValidation accepts any value; a setting that was never given goes
				// as an empty header.
				http.DefaultRequestHeaders.TryAddWithoutValidation("TraderId", this.traderid ?? "");
				http.DefaultRequestHeaders.TryAddWithoutValidation("AppId", this.appid ?? "");
				http.DefaultRequestHeaders.TryAddWithoutValidation("TraderAppId", this.traderappid ?? "");
				// SOAP 1.1 gives the SOAPAction value in quotes.
				request.Headers.Add("SOAPAction", "\"" + operation + "\"");
				request.Content.Headers.ContentType = new MediaTypeHeaderValue("text/xml") { CharSet = "utf-8" };
				// This is kept before sending. After a failed send, RequestBody and
				// DefaultRequestHeaders already show this call, while RequestHeaders and the
				// response properties still show the previous one.
				this.RequestBody = new MemoryStream(body);
				this.DefaultRequestHeaders = Lines(http.DefaultRequestHeaders);
				using (var response = http.SendAsync(request).GetAwaiter().GetResult())
				{
					this.RequestHeaders = Lines(request.Headers).Concat(Lines(request.Content.Headers)).ToList();
					// The status code is not checked, so a 500 answer that carries a Fault still
					// reaches the Fault test below.
					var answer = response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
					this.ResponseBody = new MemoryStream(answer);
					this.ResponseHeaders = Lines(response.Headers).Concat(Lines(response.Content.Headers)).ToList();
					// The answer is decoded as UTF-8 and the first element in Body is taken; a
					// body that is not XML throws XmlException.
					var result = XDocument.Parse(Encoding.UTF8.GetString(answer)).Root.Element(Soap + "Body").Elements().First();
					if (result.Name == Soap + "Fault")
						throw new Exception((string)result.Element("faultstring"));
					// The child nodes are joined as text: an echo of hi gives hi, and a list
					// answer gives its elements' XML one after another.
					return string.Concat(result.Nodes());
				}
			}
		}

		private static List<string> Lines(HttpHeaders headers)
		{
			// One line per header, with several values joined by a comma, e.g. Content-Type:
			// text/xml; charset=utf-8.
			return headers.Select(h => h.Key + ": " + string.Join(", ", h.Value)).ToList();
		}
	}
}
