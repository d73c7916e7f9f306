namespace customsg2bclientWpfTestApplication
{
	/// <summary>
	/// The window's DataContext: the Settings tab binds to these.
	/// </summary>
	public class AppData
	{
		public string TraderId { get; set; }

		public string TraderAppId { get; set; }

		public string Service { get; set; }

		public string[] AppIds { get; } = { "ECS", "NCTS", "ICS" };
	}
}
