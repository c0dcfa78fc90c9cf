// Stand-in for the VK sign-in plugin (VkApi, global namespace). Signed out until Login, which signs in at once with a token
// made here ("vkstub-" and a fresh GUID); the server stand-in accepts only tokens of this form.
using System;
using UnityEngine;

public static class VkApi
{
    public const string TokenPrefix = "vkstub-";

    public static string AccessToken { get; private set; }

    public static void Init()
    {
    }

    public static bool IsLoggedIn()
    {
        return AccessToken != null;
    }

    public static void Login()
    {
        AccessToken = TokenPrefix + Guid.NewGuid();
    }

    public static void Logout()
    {
        AccessToken = null;
    }

    public static void OpenGroup(int groupId)
    {
        Application.OpenURL("https://vk.com/club" + groupId);
    }
}
