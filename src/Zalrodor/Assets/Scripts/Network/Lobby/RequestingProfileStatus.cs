namespace Client.Network.Lobby
{
	public enum RequestingProfileStatus: byte
	{
		Inactive,
		NotRequested = Inactive,
		InProgress,
		Failed,
		Success
	}
}
