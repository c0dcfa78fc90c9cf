namespace Client.Lobby
{
	/// <summary>
	/// A ladder of leagues
	/// </summary>
	public enum Rank
	{
		/// <summary>
		/// Division which player starts with
		/// </summary>
		Bronze,
		
		/// <summary>
		/// A middle on ladder between the first and third divisions
		/// </summary>
		Silver,
		
		/// <summary>
		/// Highest league on ladder
		/// </summary>
		Gold
	}
}
