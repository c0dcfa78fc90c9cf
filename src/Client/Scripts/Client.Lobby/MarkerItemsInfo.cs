/*
 * Remembers a last-seen count and a current count per item id and per profile, stored in
 * PlayerPrefs as JSON, so items can be flagged as new. SetProfileId should be called before Save
 * or Load so the keys are per profile. Save reads the stored state first and keeps the old last
 * count unless told to overwrite it.
 */
using UnityEngine;

namespace Client.Lobby
{
    public class MarkerItemsInfo
    {
        public enum Category
        {
            Skills
        }

        public struct Info : IMarkerItemInfo
        {
            public InfoState GetState()
            {
                return state;
            }

            public void SetState(InfoState state)
            {
                this.state = state;
            }

            public int Id { get { return state.id; } }
            public float LastCount { get { return state.lastCount; } }
            public float CurrentCount { get { return state.currentCount; } }
            /// <summary>
            /// New means nothing was seen before and something is present now. An item never saved
            /// reads as all zeros, so it is not new.
            /// </summary>
            public bool IsNew { get { return LastCount == 0 && CurrentCount > 0; } }

            private InfoState state;
        }

        [System.Serializable]
        public struct InfoState
        {
            public int id;
            public float lastCount;
            public float currentCount;
        }
        
        private static string savePath = "markerItemsInfo";

        private Category category;
        private string profileId;

        public MarkerItemsInfo(Category category)
        {
            this.category = category;
        }

        public void SetProfileId(string profileId)
        {
            this.profileId = profileId;
        }

        public void Save(int id, float count, bool overriteLastCount)
        {
            var info = Load(id);
            // E.g. Save(7, 3, false) with nothing stored keeps lastCount 0 and sets currentCount
            // 3, so IsNew is true. A later Save(7, 3, true) sets lastCount to 3 and clears the
            // flag.
            float lastCount = overriteLastCount ? count : info.LastCount;

            string key = GetSavePath(id);
            string data = JsonUtility.ToJson(new InfoState() { id = id, lastCount = lastCount, currentCount = count });
            PlayerPrefs.SetString(key, data);
        }

        public Info Load(int id)
        {
            string data = PlayerPrefs.GetString(GetSavePath(id));
            Info info = new Info();

            if (!string.IsNullOrEmpty(data))
            {
                var state = JsonUtility.FromJson<InfoState>(data);
                info.SetState(state);
            }

            return info;
        }

        private string GetSavePath(int id)
        {
            // The key joins prefix, category name, id and profile id with no separator, e.g.
            // Skills, id 5, profile p gives markerItemsInfoSkills5p. An unset profile id adds
            // nothing.
            return string.Format("{0}{1}{2}{3}", savePath, category.ToString(), id.ToString(), profileId);
        }
    }
}
