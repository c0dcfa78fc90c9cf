namespace Client.MainMenu.UI
{
    /// <summary>
    /// Describles different kind of background backgrounds due to different screens
    /// with different backgorund widow extent
    /// <see cref="BackController"/>
    /// </summary>
	public enum BackType
	{
        // Backgrounds for screens with character model dispaying 
		Character,
        
        // Bacgkrounds for window animation box (the big one)
        NoCharacter
	}
}
