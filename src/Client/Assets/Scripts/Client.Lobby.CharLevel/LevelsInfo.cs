/*
 * Holds per-level data in a list where level N lives at index N - 1. SetLevelInfo fills it in any
 * order, and it is read by level number or by accumulated experience.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Client.Lobby.CharLevel
{
    public class LevelsInfo
    {
        public int MaxLevel { get; private set; }
        private List<LevelInfo> levelsInfo = new List<LevelInfo>();

        public void SetLevelInfo(LevelInfo levelInfo)
        {
            if (levelInfo.level < 1)
            {
                throw new System.ArgumentException("Level can't be lesser than 1");
            }

            // Pads with placeholder entries so the index exists. E.g. setting level 3 into an
            // empty list adds three entries, then replaces the third. As a result MaxLevel always
            // equals the list length.
            while (levelsInfo.Count < levelInfo.level)
            {
                levelsInfo.Add(new LevelInfo());
            }

            levelsInfo[levelInfo.level - 1] = levelInfo;

            if (MaxLevel < levelInfo.level)
            {
                MaxLevel = levelInfo.level;
            }
        }

        public LevelInfo GetLevelInfo(int level)
        {
            if (level > levelsInfo.Count)
            {
                Debug.LogWarning("Levels info doesn't contains info for level " + level + ", max level = " + MaxLevel);
                return new LevelInfo();
            }

            if (level < 1)
            {
                Debug.LogWarning("Attempt to get level info for level < 1, min level is 1");
                level = 1;
            }

            return levelsInfo[level - 1];
        }

        public LevelInfo GetLevelByExp(int exp)
        {
            // Scans from the highest level down and returns the first entry whose expRequirement
            // is at most exp. With requirements 0, 100, 250 and exp 120, the level-2 entry is
            // returned.
            for (int i = levelsInfo.Count - 1; i >= 0; i--)
            {
                if (levelsInfo[i].expRequirement <= exp)
                {
                    return levelsInfo[i];
                }
            }

            return new LevelInfo();
        }

        public void Clear()
        {
            MaxLevel = 0;
            levelsInfo.Clear();
        }
    }
}
