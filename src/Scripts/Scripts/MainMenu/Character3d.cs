/*
 * Shows one 3D character model at a time in the main menu, choosing from child objects of a given
 * transform, along with an object named "UI_Rock". SetCharacterType switches which model is
 * active, marks it locked or unlocked and requests or replaces its skin. Hide and Show toggle the
 * current model and the rock without losing the selection. Pose requests go through PlayPoseAnim
 * to the model's CharacterAnimatorFacadeUI. Update must be called by the owner every frame, and it
 * replays the inspection pose whenever no pose has been requested for inspectionPoseInterval
 * seconds.
 */
using UnityEngine;

#region

using Debug = UnityEngine.Debug;

#endregion

namespace Client.MainMenu
{
    internal class Character3d
    {
        private readonly GameObject[] characterPrefabs;
        /// <summary>
        /// Filled lazily per character in SetCharacterType: a null entry means no skin has been
        /// requested yet for that model, so the first request creates it and later ones replace it.
        /// </summary>
        private readonly CharacterSkinnedMeshCreator.ISkinnedMeshCreateOperation[] characterSkinOperation;
        private readonly CharacterAnimatorFacadeUI[] characterAnimators;
        private Game.CharacterType currentCharacter = Game.CharacterType.SpecialForce;
        /// <summary>
        /// Seconds of idle time before Update replays the inspection pose; with 17, a pose played
        /// at t=0 is followed by Inspection on the first frame past t=17, then again every 17 s.
        /// </summary>
        private static float inspectionPoseInterval = 17f;

        public bool Enabled { get; private set; } = true;

        private float stateChangedTime;

        private GameObject rockObj;

        public Character3d(Transform characterTransform)
        {
            var characterTypes = System.Enum.GetValues(typeof(Game.CharacterType));
            characterPrefabs = new GameObject[characterTypes.Length - 1]; // minus "Count" value
            characterAnimators = new CharacterAnimatorFacadeUI[characterTypes.Length - 1]; // minus "Count" value
            characterSkinOperation =
                new CharacterSkinnedMeshCreator.ISkinnedMeshCreateOperation[characterTypes.Length - 1];
            // Index i stands for enum value i, so the arrays rely on the enum values running 0, 1,
            // 2… in order; each value's name must match a direct child of characterTransform, or
            // Find returns null and .gameObject throws.
            for (var i = 0; i < characterPrefabs.Length; i++)
            {
                var characterName = characterTypes.GetValue(i).ToString();
                characterPrefabs[i] = characterTransform.Find(characterName).gameObject;
                characterAnimators[i] = characterPrefabs[i].GetComponent<CharacterAnimatorFacadeUI>();
            }

            rockObj = GameObject.Find("UI_Rock");
        }

        public void Hide()
        {
            Enabled = false;
            characterPrefabs[(int) currentCharacter].gameObject.SetActive(false);
            rockObj.SetActive(false);
        }

        public void Show()
        {
            Enabled = true;
            characterPrefabs[(int) currentCharacter].gameObject.SetActive(true);
            rockObj.SetActive(true);
        }

        public void SetCharacterType(Game.CharacterType type, bool isUnlocked, string skinName)
        {
            for (var i = 0; i < characterPrefabs.Length; i++)
            {
                var isCurrent = i == (int) type;
                if (isCurrent)
                {
                    characterAnimators[i].Unlocked = isUnlocked;
                    if (characterSkinOperation[i] == null)
                    {
                        characterSkinOperation[i] = CharacterSkinnedMeshCreator.RequestCreate(characterPrefabs[i].transform,
                            skinName, true);
                    }
                    else
                    {
                        CharacterSkinnedMeshCreator.RequestReplace(characterSkinOperation[i], skinName, true);
                    }
                }

                // Activation also requires Enabled, so choosing a character while hidden keeps
                // every model inactive until Show.
                characterPrefabs[i].SetActive(isCurrent && Enabled);
            }

            currentCharacter = type;
        }

        public void SetMatchSearchingPose()
        {
            PlayPoseAnim(AnimationPose.Preparation);
        }

        public void PlayCharacterUnlocked()
        {
            PlayPoseAnim(AnimationPose.Unlocked);
        }

        public void CancelMatchSearchingPose()
        {
            PlayPoseAnim(AnimationPose.Inspection);
        }

        public void Update()
        {
            stateChangedTime += Time.deltaTime;

            if (stateChangedTime > inspectionPoseInterval)
            {
                PlayPoseAnim(AnimationPose.Inspection);
            }
        }

        private void PlayPoseAnim(AnimationPose pose)
        {
            // The timer is reset even when the pose is skipped, so an inactive model does not
            // trigger Inspection on every frame.
            if (characterPrefabs[(int) currentCharacter].activeSelf && characterAnimators[(int) currentCharacter] != null)
            {
                characterAnimators[(int) currentCharacter].PlayPoseAnim(pose);
            }

            stateChangedTime = 0;
        }
    }
}
