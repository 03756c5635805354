namespace Metaphysis.Frontend.MainApplication
{
	/// <summary>
	/// The theme chosen at startup: Aero where visual styles are on, Royale otherwise.
	/// </summary>
	public enum GlobalTheme
	{
		Aero,
		Royale
	}
}
