/*
 * Queues the levels that characters reached and shows them one at a time through the level object.
 * Update takes the next level only when the window is enabled, nothing is on screen and the queue
 * is not empty. The continue button clears the shown flag so a later Update can show the next
 * level, and it raises OnLevelsApproved once the queue is empty.
 */
using System;
using System.Collections.Generic;
using Client.Game;
using Client.UI;
using UnityEngine;
using UnityEngine.UI;

namespace Client.MainMenu.UI.Level
{
    /// <summary>
    /// Shows the levels reached one after another; when the last one is approved <see cref="OnLevelsApproved"/> is raised
    /// </summary>
    internal class LevelUpWindow : MenuView
    {
        private struct ReachedLevel
        {
            public CharacterType characterType;
            public int level;
        }

        private readonly Queue<ReachedLevel> levelsQueue = new Queue<ReachedLevel>();
        private readonly LevelObject levelObject;
        /// <summary>
        /// True from the moment Update hands a level to the level object until continue is pressed,
        /// so a queued level never replaces one the player has not approved.
        /// </summary>
        private bool levelShown;

        public event Action OnLevelsApproved;

        public LevelUpWindow(Transform parent) : base(parent, "Prefabs/UI/MainMenu/LevelUpWindow")
        {
            levelObject = Transform.FindChildComponent<LevelObject>("LevelObject");
            Transform.FindChildComponent<Button>("ContinueButton").onClick.AddListener(OnContinueClick);
        }

        public void AddLevelIntoQueue(CharacterType characterType, int level)
        {
            levelsQueue.Enqueue(new ReachedLevel { characterType = characterType, level = level });
        }

        public void Update()
        {
            if (!enabled || levelShown || levelsQueue.Count == 0)
            {
                return;
            }

            var reachedLevel = levelsQueue.Dequeue();
            levelObject.Set(reachedLevel.characterType, reachedLevel.level);
            levelShown = true;
        }

        private void OnContinueClick()
        {
            // A click while nothing is shown does nothing, so it cannot raise the event before any
            // level was displayed.
            if (!levelShown)
            {
                return;
            }

            levelShown = false;
            // With two queued levels, the first click finds one still queued and raises nothing.
            // The second click, after Update shows that level, raises the event.
            if (levelsQueue.Count == 0)
            {
                OnLevelsApproved?.Invoke();
            }
        }
    }
}
