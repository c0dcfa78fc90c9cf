/*
 * Builds one tab and one screen per NewsScreenTheme value from the window prefab and shows one
 * screen at a time. A theme counts as seen once its screen is opened. OpenScreen then writes a
 * per-theme flag to PlayerPrefs and hides that tab's unseen marker, and GetScreenSeen and
 * GetHasUnseenScreen read the flag back. While enabled is false, SetScreen only records the theme.
 * Show then opens the last chosen theme, so a screen is marked seen only when it is actually
 * displayed.
 */
using System;
using System.Collections.Generic;
using Client.UI;
using UnityEngine;
using UnityEngine.UI;

namespace Client.MainMenu.UI.NewsWindow
{
    /// <summary>
    /// Window of news screens, one per <see cref="NewsScreenTheme"/>; a screen once opened is kept as seen
    /// </summary>
    internal class NewsWindow : MenuView
    {
        private class NewsScreen
        {
            public GameObject screenObject;
            public GameObject tabSelectFrame;
            public GameObject tabUnseenMarker;
        }

        /// <summary>
        /// The theme's enum name is appended to form each theme's key, so renaming a theme value
        /// leaves its old flag unread and the theme shows as unseen again.
        /// </summary>
        private const string seenPrefsKeyPrefix = "news_screen_seen_";

        private readonly Dictionary<NewsScreenTheme, NewsScreen> screens = new Dictionary<NewsScreenTheme, NewsScreen>();
        private NewsScreenTheme currentTheme;

        public event Action<NewsScreenTheme> OnScreenLinkClick;
        public event Action<NewsScreenTheme> OnScreenOpened;

        public NewsWindow(Transform parent) : base(parent, "Prefabs/UI/MainMenu/NewsWindow")
        {
            var themes = (NewsScreenTheme[])Enum.GetValues(typeof(NewsScreenTheme));
            foreach (var theme in themes)
            {
                // Copy captured by the two button listeners below, so each listener opens or
                // reports its own theme.
                var screenTheme = theme;
                // The prefab needs children named Tabs/<theme> and Screens/<theme>, with
                // SelectFrame and Marker under the tab; if one is missing, Find returns null and
                // the constructor throws.
                var tab = Transform.Find("Tabs/" + theme);
                var screen = new NewsScreen
                {
                    screenObject = Transform.Find("Screens/" + theme).gameObject,
                    tabSelectFrame = tab.Find("SelectFrame").gameObject,
                    tabUnseenMarker = tab.Find("Marker").gameObject
                };
                screens.Add(theme, screen);

                tab.GetComponent<Button>().onClick.AddListener(() => SetScreen(screenTheme));
                screen.screenObject.transform.FindChildComponent<Button>("LinkButton").onClick.AddListener(() =>
                {
                    OnScreenLinkClick?.Invoke(screenTheme);
                });
                screen.screenObject.SetActive(false);
                screen.tabSelectFrame.SetActive(false);
                // The marker shows only for themes whose stored flag is not 1.
                screen.tabUnseenMarker.SetActive(!GetScreenSeen(theme));
            }

            // Starts on the first unseen theme in enum order, falling back to the first theme when
            // all are seen; e.g. with three themes where only the first is seen, the second is
            // chosen.
            currentTheme = themes[0];
            foreach (var theme in themes)
            {
                if (!GetScreenSeen(theme))
                {
                    currentTheme = theme;
                    break;
                }
            }
        }

        public override void Show()
        {
            base.Show();
            OpenScreen(currentTheme);
        }

        public void SetScreen(NewsScreenTheme theme)
        {
            currentTheme = theme;
            // While hidden, the choice is only stored for the next Show, so it is not marked seen
            // yet.
            if (enabled)
            {
                OpenScreen(theme);
            }
        }

        public bool GetScreenSeen(NewsScreenTheme theme)
        {
            // Any stored value other than 1, or no key at all, counts as unseen.
            return PlayerPrefs.GetInt(seenPrefsKeyPrefix + theme, 0) == 1;
        }

        public bool GetHasUnseenScreen()
        {
            foreach (var theme in screens.Keys)
            {
                if (!GetScreenSeen(theme))
                {
                    return true;
                }
            }

            return false;
        }

        private void OpenScreen(NewsScreenTheme theme)
        {
            foreach (var pair in screens)
            {
                pair.Value.screenObject.SetActive(pair.Key == theme);
                pair.Value.tabSelectFrame.SetActive(pair.Key == theme);
            }

            // Written on every open, even a repeat one, and OnScreenOpened fires each time as
            // well.
            PlayerPrefs.SetInt(seenPrefsKeyPrefix + theme, 1);
            screens[theme].tabUnseenMarker.SetActive(false);
            OnScreenOpened?.Invoke(theme);
        }
    }
}
