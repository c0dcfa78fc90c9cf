/*
 * Shows a league emblem and an optional background behind it by building sprite paths from rank
 * and league and passing them to DownloadableIcon for download. LoadIcon decides what is visible.
 * Show and Hide toggle both parts together and skip the background when it is absent.
 */
using System;
using GameClient.UI.MainMenu;

namespace Client.UI
{
    public class LeagueIcon
    {
        private DownloadableIcon icon;
        private DownloadableIcon bg;

        /// <summary>
        /// Only the league icon is required. The background may be null, and every later use checks
        /// it before touching it.
        /// </summary>
        public LeagueIcon(DownloadableIcon leagueIcon, DownloadableIcon bgIcon)
        {
            if (leagueIcon == null)
            {
                throw new NullReferenceException("icon == null");
            }

            icon = leagueIcon;
            bg = bgIcon;
        }

        /// <summary>
        /// For rank 3 and league 1 this requests "UI/LeagueIcons/Rank3League1" and
        /// "UI/LeagueIcons/Rank3Bg". A league of -1 or lower hides the emblem. The background shows
        /// only when enableBg is set and rank is -1 or higher, but it is requested even while
        /// hidden.
        /// </summary>
        public void LoadIcon(int rank, int league, bool enableBg)
        {
            icon.gameObject.SetActive(league > -1);

            if (league > -1)
            {
                var iconName = string.Format("{0}Rank{1}League{2}", spritesPath, rank.ToString(), league.ToString());
                icon.DownloadIcon(iconName);
            }
            if (!bg)
                return;

            bg.gameObject.SetActive(enableBg && rank > -2);

            var bgName = string.Format("{0}Rank{1}Bg", spritesPath, rank);
            bg.DownloadIcon(bgName);
        }

        public void Show()
        {
            icon.gameObject.SetActive(true);
            if (bg)
            {
                bg.gameObject.SetActive(true);
            }
        }
        public void Hide()
        {
            icon.gameObject.SetActive(false);
            if (bg)
            {
                bg.gameObject.SetActive(false);
            }
        }

        private const string spritesPath = "UI/LeagueIcons/";
    }
}
