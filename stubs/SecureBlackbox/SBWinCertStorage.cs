// Stand-in for SecureBlackbox's system certificate storage (no registry serves SecureBlackbox):
// the current user's personal store, read through the platform's X509Store.
namespace SBWinCertStorage
{
	using System.Collections.Generic;
	using System.Linq;
	using System.Security.Cryptography.X509Certificates;
	using SBX509;

	public class TElWinCertStorage
	{
		private readonly List<TElX509Certificate> certificates;

		public TElWinCertStorage()
		{
			using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
			{
				store.Open(OpenFlags.ReadOnly);
				this.certificates = store.Certificates.Cast<X509Certificate2>().Select(c => new TElX509Certificate(c)).ToList();
			}
		}

		public int Count => this.certificates.Count;

		public TElX509Certificate get_Certificates(int index) => this.certificates[index];
	}
}
