namespace customsg2bclient
{
	/// <summary>
	/// One certificate as the window lists it.
	/// </summary>
	public class CertificateInfo
	{
		public string FriendlyName { get; set; }

		public bool CanEncrypt { get; set; }

		public bool CanSign { get; set; }

		public bool NonRepudiation { get; set; }

		public string SerialNumber { get; set; }
	}
}
