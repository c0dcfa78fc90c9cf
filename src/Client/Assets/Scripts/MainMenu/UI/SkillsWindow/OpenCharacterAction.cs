namespace Client.MainMenu.UI.SkillsWindow
{
    /// <summary>
    /// Displaies that player is chose particular character type
    /// </summary>
    /// <param name="cost">Character unlocking cost in status currency</param>
    public delegate void OpenCharacterAction(float cost);
}
