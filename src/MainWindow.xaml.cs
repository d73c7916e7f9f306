/*
 * Drives a test window for a client that reads certificates from a PKCS#11 token, signs XML files
 * and calls a remote document service through the client's connector. The storage buttons are
 * meant to be used in order: pick a provider or library path, open the storage, read the slots,
 * open a session, log in with the PIN, then list certificates for signing or for the TLS
 * connection. The client object, the cached slot array and the chosen signing certificate are
 * shared by all handlers. Combo box indexes are mapped back onto certificate lists that are
 * fetched again and filtered the same way. Each service call first rebuilds the connector settings
 * from the form, then copies the raw request and response into text boxes.
 */
namespace customsg2bclientWpfTestApplication
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using System.Text;
	using System.Windows;
	using System.Windows.Controls;
	using Microsoft.Win32;
	using SBPKCS11;
	using SBPKCS11Base;
	using SBPKCS11CertStorage;
	using SBX509;
	using System.Security.Cryptography.X509Certificates;
	using customsg2bclient;
	using SBWinCertStorage;
	using System.ComponentModel;
	using System.Xml.Serialization;
	using System.Xml;

	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>
	public partial class MainWindow : Window
	{
		/// <summary>
		/// Single client instance used by every handler; its certificateManager, signer and
		/// connector keep their state from one click to the next.
		/// </summary>
		Client client = new Client();
		/// <summary>
		/// Filled by buttonGetSlots_Click; ShowActiveSlotStatus indexes it with the slot combo
		/// index, so slots must be read before any slot status is shown.
		/// </summary>
		private TElPKCS11SlotInfo[] slots;
		private TElX509Certificate sslcert;
		/// <summary>
		/// Set when the signing combo selection changes and handed to the signer in
		/// buttonSign_Click.
		/// </summary>
		private TElX509Certificate signingcert;

		public MainWindow()
		{
			this.InitializeComponent();
			// AppData backs the bound fields; ConnectorSetup casts DataContext back to AppData to
			// read Service, TraderId and TraderAppId.
			this.DataContext = new AppData();
			// The client is initialized only after the controls have been created.
			client.Init();
		}

		private void buttonFind_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// Provider names fill the combo and the first one becomes active; an empty result
				// makes lcnames[0] throw, and the catch reports it.
				var lcnames = client.FindInstalledProviders();
				this.comboBoxInstalledClients.Items.Clear();
				foreach(var cname in lcnames)
					this.comboBoxInstalledClients.Items.Add(cname);
				this.comboBoxInstalledClients.SelectedIndex = 0;
				this.client.certificateManager.SetActiveProvider(lcnames[0]);
				// The PKCS#11 library path found for the provider goes into textBox, which
				// buttonOpenStorage_Click reads.
				this.textBox.Text = this.client.certificateManager.FindPKCS11Dll(lcnames[0]);
			}
			catch (System.Exception ex)
			{
				this.ShowExceptionData(ex);
			}
		}

		private void buttonBrowse_Click(object sender, RoutedEventArgs e)
		{
			var openFileDialog = new OpenFileDialog();
			openFileDialog.Multiselect = false;
			openFileDialog.Filter = "Text files (*.txt)|*.txt|All files (*.*)|*.*";
			openFileDialog.InitialDirectory = Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
			// Multiselect is off, so the loop assigns at most one path to textBox.
			if (openFileDialog.ShowDialog() == true)
				foreach (var fdnames in openFileDialog.FileNames)
				{ this.textBox.Text = fdnames; }
		}

		private void comboBoxInstalledClients_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// A null selection happens, for example, when Items.Clear empties the list; it is
			// ignored.
			if ((sender as ComboBox).SelectedItem != null)
			{
				this.client.certificateManager.SetActiveProvider((sender as ComboBox).SelectedItem.ToString());
				this.textBox.Text = this.client.certificateManager.FindPKCS11Dll((sender as ComboBox).SelectedItem.ToString());
			}
		}

		private void buttonOpenStorage_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// The path is trimmed so stray whitespace in the text box is not passed on with
				// the library path.
				client.certificateManager.SetPKCS11Dll(this.textBox.Text.Trim());
				client.certificateManager.OpenPKCS11Storage();
				ShowStorageStatus();
			}
			catch (System.Exception ex)
			{
				this.ShowExceptionData(ex);
			}
		}

		private void buttonGetSlots_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				this.slots = this.client.certificateManager.GetSlots();

				this.comboBoxSlots.Items.Clear();
				foreach (var si in this.slots)
				{
					// Padding to 12 characters keeps the logged-in column aligned: "Pin needed"
					// (10 characters) and "-" both end at the same width, giving e.g. "Slot A Pin
					// needed  Logged in".
					this.comboBoxSlots.Items.Add(si.SlotDescription + " " + (si.PinNeeded() ? "Pin needed" : "-").PadRight(12) + (si.LoggedIn ? "Logged in" : "-"));
				}

				this.comboBoxSlots.SelectedIndex = 0;
				// The manager receives the combo index plus one, so the first entry (index 0)
				// selects slot 1; comboBoxSlots_SelectionChanged uses the same mapping.
				client.certificateManager.SetActiveSlot(this.comboBoxSlots.SelectedIndex + 1);
				ShowActiveSlotStatus();

				ShowStorageStatus();
			}
			catch (Exception ex)
			{
				this.ShowExceptionData(ex);
			}
		}

		private void buttonOpenSession_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				client.certificateManager.OpenSession();
				ShowActiveSlotStatus();
				ShowStorageStatus();
			}
			catch (System.Exception ex)
			{
				this.ShowExceptionData(ex);
			}
		}

		private void comboBoxSlots_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if ((sender as ComboBox).SelectedIndex < 0)
				return;
			try
			{
				client.certificateManager.SetActiveSlot((sender as ComboBox).SelectedIndex + 1);
				ShowActiveSlotStatus();
			}
			catch (Exception ex)
			{
				this.ShowExceptionData(ex);
			}
		}

		private void buttonLogin_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				client.certificateManager.SetPin(this.passwordBoxPin.Password);
				client.certificateManager.LoginToCertStorage();
				ShowActiveSlotStatus();
				ShowStorageStatus();
			}
			catch (Exception ex)
			{
				this.ShowExceptionData(ex);
			}
		}

		private void ShowActiveSlotStatus()
		{
			// The combo index and the slots array share an order because the combo was filled by
			// iterating slots; a negative index or an unread slots array throws here.
			var activeslotinfo = this.slots[this.comboBoxSlots.SelectedIndex];
			this.labelPinNeeded.Content = activeslotinfo.PinNeeded() ? "Need Pin" : "";
			this.labelLoggedIn.Content = (activeslotinfo.LoggedIn ? "Logged in" : "");
			this.labelReadOnly.Content = (activeslotinfo.ReadOnly ? "Read only" : "");
		}

		private void buttonLogOut_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				client.certificateManager.LogoutFromCertStorage();
				ShowActiveSlotStatus();
				ShowStorageStatus();
			}
			catch (Exception ex)
			{
				this.ShowExceptionData(ex);
			}
		}

		private void buttonCloseSession_Click(object sender, RoutedEventArgs e)
		{
			client.certificateManager.CloseSession();
		}

		private void buttonCloseStorage_Click(object sender, RoutedEventArgs e)
		{
			client.certificateManager.ClosePKCS11Storage();
			ShowStorageStatus();
		}

		/// <summary>
		/// Rebuilds the storage labels and the certificate list from the current storage state; the
		/// count label stays blank when the storage holds no certificates.
		/// </summary>
		private void ShowStorageStatus()
		{
			var currentstorage = client.certificateManager.GetStorage();
			this.labelCertStorageOpened.Content = currentstorage.Opened ? "Open" : "";
			this.labelCertStorageCount.Content = currentstorage.Count != 0 ? $"Certificates {currentstorage.Count}" : "";

			this.listViewCertificates.Items.Clear();
			for (var i = 0; i < currentstorage.Count; i++)
			{
				var certificate = currentstorage.get_Certificates(i);
				var cn = $"CN={certificate.SubjectName.CommonName} O={certificate.SubjectName.Organization}";
				// BitConverter.ToString renders the serial bytes as hyphen-separated hex, e.g.
				// bytes 0x01, 0xAB become "01-AB".
				var ci = new CertificateInfo
				{
					FriendlyName = cn,
					CanEncrypt = certificate.CanEncrypt,
					CanSign = certificate.CanSign,
					NonRepudiation = certificate.Extensions.KeyUsage.NonRepudiation,
					SerialNumber = BitConverter.ToString(certificate.SerialNumber),
				};

				this.listViewCertificates.Items.Add(ci);
			}
		}

		private void comboBoxSigningCertificate_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if ((sender as ComboBox).SelectedIndex < 0)
				return;
			// Fetches and filters by non-repudiation the same way as
			// buttonGetSigningCertificates_Click, so the combo index points at the same
			// certificate as long as the storage contents are unchanged in between.
			var certificates = GetCertificates().Where(n => n.Extensions.KeyUsage.NonRepudiation).ToList();
			this.signingcert = certificates[(sender as ComboBox).SelectedIndex];
		}

		private void buttonGetSigningCertificates_Click(object sender, RoutedEventArgs e)
		{
			var certificates = GetCertificates().Where(n => n.Extensions.KeyUsage.NonRepudiation);
			this.comboBoxSigningCertificate.Items.Clear();
			foreach (var certificate in certificates)
			{
				var cn = $"CN={certificate.SubjectName.CommonName} O={certificate.SubjectName.Organization} SN={BitConverter.ToString(certificate.SerialNumber)}";
				this.comboBoxSigningCertificate.Items.Add(cn);
			}

			// Selecting the first entry fires comboBoxSigningCertificate_SelectionChanged, which
			// sets signingcert.
			this.comboBoxSigningCertificate.SelectedIndex = 0;
		}

		private List<TElX509Certificate> GetCertificates()
		{
			return client.certificateManager.GetCertificates();
		}

		private void buttonFileToSign_Click(object sender, RoutedEventArgs e)
		{
			var openFileDialog = new OpenFileDialog();
			openFileDialog.Multiselect = false;
			openFileDialog.Filter = "XML files (*.xml)|*.xml|All files (*.*)|*.*";
			openFileDialog.Title = "Choose file to sign";
			openFileDialog.InitialDirectory = Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
			if (openFileDialog.ShowDialog() == true)
				foreach (var fdnames in openFileDialog.FileNames)
				{ this.textBoxFileToSign.Text = fdnames; }
		}

		private void buttonSign_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				client.signer.Signingcert = this.signingcert;
				// An indeterminate (null) checkbox counts as not test mode.
				client.signer.Testmode = this.checkBoxTestMode.IsChecked ?? false;
				var finputfile = this.textBoxFileToSign.Text;
				// The output file is written next to the input, with "_Signed" before the
				// extension: "C:\docs\a.xml" becomes "C:\docs\a_Signed.xml".
				var foutfile = Path.Combine(Path.GetDirectoryName(finputfile), Path.GetFileNameWithoutExtension(finputfile) + "_Signed" + Path.GetExtension(finputfile));
				client.signer.Signg2bDocument(finputfile, foutfile);
			}
			catch (Exception ex)
			{
				this.ShowExceptionData(ex);
			}
		}


		private void ShowExceptionData(Exception ex)
		{
			// Only the message and source are shown; the stack trace is not displayed.
			MessageBox.Show(
				  $"A handled exception just occurred: {ex.Message}\n" +
				  $"Source: {ex.Source}",
				  "Exception Sample", MessageBoxButton.OK,
				  MessageBoxImage.Exclamation);
		}

		private void buttonEcho_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				this.ConnectorSetup();
				// Sends a fixed text so the echo round trip can be checked in the request and
				// response boxes.
				this.client.connector.doEcho("Quick brown fox jumps over the lazy dog");
				this.PopulateTextBoxes();
			}
			catch (Exception ex)
			{
				this.ShowExceptionData(ex);
			}
		}

		private void PopulateTextBoxes()
		{
			// Each part has its own try block, so a failure in one still lets the later boxes be
			// filled.
			try
			{
				var msgsent = client.connector.RequestBody.ToArray();
				this.textBoxMsgSent.Text = System.Text.Encoding.UTF8.GetString(msgsent);
			}
			catch (Exception ex)
			{
				this.ShowExceptionData(ex);
			}

			try
			{
				var msgreceived = client.connector.ResponseBody.ToArray();
				this.textBoxMsgReceived.Text = System.Text.Encoding.UTF8.GetString(msgreceived);
			}
			catch (Exception ex)
			{
				this.ShowExceptionData(ex);
			}

			try
			{
				this.textBoxHttpRequest.Text = System.Text.Encoding.UTF8.GetString(client.connector.RequestBody.ToArray());
				this.textBoxHttpRequestHeaders.Text = String.Join(Environment.NewLine, client.connector.RequestHeaders.ToArray());
				this.textBoxHttpRequestDefaultHeaders.Text = String.Join(Environment.NewLine, client.connector.DefaultRequestHeaders.ToArray());
			}
			catch (Exception ex)
			{
				this.ShowExceptionData(ex);
			}

			try
			{
				// Response headers are listed one per line, followed by a line break and then the
				// body decoded as UTF-8.
				this.textBoxHttpResponse.Text = String.Join(Environment.NewLine, client.connector.ResponseHeaders.ToArray()) + Environment.NewLine +
				System.Text.Encoding.UTF8.GetString(client.connector.ResponseBody.ToArray());
			}
			catch (Exception ex)
			{
				this.ShowExceptionData(ex);
			}
		}

        /// <summary>
        /// Called before every connector request and reads the form each time, so edits take effect
        /// on the next call.
        /// </summary>
        public void ConnectorSetup()
		{
			var appdata = (AppData)this.DataContext;
			var url = new Uri(appdata.Service);
			// The TLS certificate is picked among certificates allowing key encipherment, the same
			// filter buttonGetSSLCertificate_Click used to fill the combo; with no selection the
			// index is -1 and this throws.
			client.connector.SSLCert = this.GetCertificates().Where(n => n.Extensions.KeyUsage.KeyEncipherment).ToList()[this.comboBoxSSLCertificate.SelectedIndex];
			client.connector.doSetServiceData(url.Scheme, url.Host, url.Port.ToString(), url.AbsolutePath);
			// The proxy URL is sent as empty when the checkbox is not checked, but the user name
			// and password are passed either way.
			client.connector.doSetProxyData((this.checkBoxUseProxy.IsChecked ?? false) ? this.textBoxProxyUrl.Text : "", this.textBoxProxyUsr.Text, this.passwordBoxProxyPwd.Password);
			// The application id comes from the combo's selected item; with nothing selected,
			// ToString on null throws and the caller's catch reports it.
			client.connector.doSetTraderData(appdata.TraderId, this.comboBoxAppId.SelectedItem.ToString(), appdata.TraderAppId);
		}

		private void buttonGetSSLCertificate_Click(object sender, RoutedEventArgs e)
		{
			var certificates = GetCertificates().Where(n => n.Extensions.KeyUsage.KeyEncipherment);
			this.comboBoxSSLCertificate.Items.Clear();
			foreach (var certificate in certificates)
			{
				var cn = $"CN={certificate.SubjectName.CommonName} O={certificate.SubjectName.Organization} SN={BitConverter.ToString(certificate.SerialNumber)}";
				this.comboBoxSSLCertificate.Items.Add(cn);
			}
			this.comboBoxSSLCertificate.SelectedIndex = 0;
		}

		private void comboBoxSSLCertificate_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
		}

		private void buttonDocUUId_Click(object sender, RoutedEventArgs e)
		{
			this.textBoxDocUUId.Text = Guid.NewGuid().ToString("D");
		}

		private void buttonTraderMsgId_Click(object sender, RoutedEventArgs e)
		{
			this.textBoxTraderMsgId.Text = Guid.NewGuid().ToString("D");
		}

		private void comboBoxAppId_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
		}

		private void buttonListMessageBox_Click(object sender, RoutedEventArgs e)
		{
			String corresp = "";
			try
			{
				string showack = "";
				// Radio buttons map to "Y", "N" or "A"; if none is checked the flag stays empty,
				// and a null IsChecked makes the bool cast throw.
				if ((bool)this.radioButtonAckYes.IsChecked) showack = "Y";
				else if ((bool)this.radioButtonAckNo.IsChecked) showack = "N";
				else if ((bool)this.radioButtonAckAuto.IsChecked) showack = "A";
				this.ConnectorSetup();
				this.client.connector.dolistMsgBox(this.textBoxCorId.Text, showack, out corresp);
				this.PopulateTextBoxes();
			}
			catch (Exception ex)
			{
				this.ShowExceptionData(ex);
			}
		}

		private void buttonListSentDocuments_Click(object sender, RoutedEventArgs e)
		{
			String corresp = "";
			try
			{
				this.ConnectorSetup();
				this.client.connector.dolistSentDocuments(this.textBoxCorId.Text, out corresp);
				this.PopulateTextBoxes();
			}
			catch (Exception ex)
			{
				this.ShowExceptionData(ex);
			}
		}

		private void buttonGetDocument_Click(object sender, RoutedEventArgs e)
		{
			String corresp = "";
			try
			{
				this.ConnectorSetup();
				this.client.connector.dogetDocument(this.textBoxDocUUId.Text, out corresp);
				this.PopulateTextBoxes();
			}
			catch (Exception ex)
			{
				this.ShowExceptionData(ex);
			}
		}

		private void buttonGetSentDocument_Click(object sender, RoutedEventArgs e)
		{
			String corresp = "";
			try
			{
				this.ConnectorSetup();
				this.client.connector.dogetSentDocument(this.textBoxDocUUId.Text, out corresp);
				this.PopulateTextBoxes();
			}
			catch (Exception ex)
			{
				this.ShowExceptionData(ex);
			}
		}

		private void buttonAcknowledge_Click(object sender, RoutedEventArgs e)
		{
			String corresp = "";
			try
			{
				this.ConnectorSetup();
				this.client.connector.doacknowledge(this.textBoxDocUUId.Text, out corresp);
				this.PopulateTextBoxes();
			}
			catch (Exception ex)
			{
				this.ShowExceptionData(ex);
			}
		}

		private void buttonFileToSend_Click(object sender, RoutedEventArgs e)
		{
			// Configure open file dialog box
			Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
			dlg.DefaultExt = ".xml"; // Default file extension
			dlg.Filter = "XML Files (*.xml)|*.xml"; // Filter files by extension

			// Show open file dialog box
			bool? result = dlg.ShowDialog();

			// Process open file dialog box results
			if (result == true)
			{
				// Open document
				string filename = dlg.FileName;
				this.textBoxFileToSend.Text = filename;
			}
		}

		public string DecodeMTOM(string fixedMtom)
		{
			// The string is turned back into UTF-8 bytes and wrapped in a MemoryStream so the MTOM
			// reader can parse it; the Max quotas lift the reader's size limits.
			byte[] responseBytes = System.Text.Encoding.UTF8.GetBytes(fixedMtom);
			XmlDictionaryReader mtomReader = XmlDictionaryReader.CreateMtomReader(new MemoryStream(responseBytes), Encoding.UTF8, XmlDictionaryReaderQuotas.Max);
			return mtomReader.ReadContentAsString();
		}

		public string DecodeMTOM(MemoryStream ms)
		{
			// Reads the MTOM content from the stream as given, with the Max quotas so large parts
			// are not rejected.
			System.Xml.XmlDictionaryReader mtomReader = System.Xml.XmlDictionaryReader.CreateMtomReader(ms, Encoding.UTF8, XmlDictionaryReaderQuotas.Max);
			return mtomReader.ReadContentAsString();
		}

		private void buttonFindAllAvailableCertificates_Click(object sender, RoutedEventArgs e)
		{
			// The list view is replaced with whatever entries the client reports.
			var certinfo = this.client.GetAvailableCertificatesInfo();
			this.listViewCertificates1.Items.Clear();
			foreach (var ci in certinfo)
			{
				this.listViewCertificates1.Items.Add(ci);
			}
		}

		private void buttonSendDocument_Copy_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// If the file does not exist, nothing is sent and no message is shown.
				if (File.Exists(this.textBoxFileToSend.Text))
				{
					// The whole file is read into memory before the connector settings are rebuilt
					// and the stream is sent.
					var fs = new System.IO.MemoryStream(System.IO.File.ReadAllBytes(this.textBoxFileToSend.Text));
					this.ConnectorSetup();
					this.client.connector.dosendDocument(fs);
					this.PopulateTextBoxes();
				}
			}
			catch (Exception ex)
			{
				this.ShowExceptionData(ex);
			}
		}
	}
}
