/*
 * Shows progress toward unlocking a character: a portrait chosen by character type, a fill bar of
 * collected versus needed cards, a counter label and a buy button. Init works out how many cards
 * are still missing and their total price. The buy button reports the price from the most recent
 * Init that got past its null check.
 */
using System;
using Client.Game;
using Client.Lobby;
using Client.UI;
using UnityEngine;
using UnityEngine.UI;

namespace Client.MainMenu.UI.SkillsWindow
{
    public class CharacterProgress
    {
        public event OpenCharacterAction OnBuyButtonClick;

        private GameObject gameObject;

        private GameObject[] characterImages;
        private Image progressImg;
        private ITextMeshProUGUIAdapter buyCardsLabel;
        private ITextMeshProUGUIAdapter cardsCountLabel;

        private float cost;

        public CharacterProgress(Transform transform)
        {
            this.gameObject = transform.gameObject;
            progressImg = transform.FindChildComponent<Image>("ProgressFill");
            buyCardsLabel = transform.FindChildComponent<ITextMeshProUGUIAdapter>("BuyCardsText");
            cardsCountLabel = transform.FindChildComponent<ITextMeshProUGUIAdapter>("CardsCountText");

            var characterTypes = Enum.GetValues(typeof(CharacterType));
            // Holds one portrait for each CharacterType except Bandit. Each is found under
            // "CharacterMask/" by the enum name and stored at the enum's integer value.
            characterImages = new GameObject[characterTypes.Length - 1];
            foreach (CharacterType characterType in characterTypes)
            {
                if (characterType == CharacterType.Bandit)
                {
                    continue;
                }

                characterImages[(int)characterType] =
                    transform.Find("CharacterMask/" + characterType).gameObject;
            }

            transform.FindChildComponent<Button>("BuyButton").onClick.AddListener(() =>
            {
                if (OnBuyButtonClick != null)
                {
                    OnBuyButtonClick(cost);
                }
            });
        }
        public void Init(Client.Lobby.CharacterInfo characterInfo)
        {
            if (characterInfo == null)
            {
                Debug.LogWarning("characterInfo == null");
                return;
            }
            
            SetCharacterImage(characterInfo.type);
            // The zero check avoids dividing by zero when no cards are needed; for example, 4 of
            // 10 cards gives a fill of 0.4.
            this.progressImg.fillAmount = characterInfo.needCards == 0 ? 0f : characterInfo.cardsCount /
                                                                              (float) characterInfo.needCards;
            var needCards = characterInfo.needCards - characterInfo.cardsCount;
            // Holding more cards than needed clamps the shortfall at zero instead of producing a
            // negative price.
            if (needCards < 0)
            {
                needCards = 0;
            }

            // For example, 4 of 10 cards at a card cost of 5 leaves 6 missing and a cost of 30. A
            // cost of 0 switches the label to the "openCharacter" text.
            cost = needCards * characterInfo.cardCost;
            buyCardsLabel.Text = cost == 0
                ? LocalizationManager.GetLocalizedValue("openCharacter")
                : LocalizationManager.GetFormat("buyCharacterCards", needCards.ToString(), cost);
            cardsCountLabel.Text = $"{characterInfo.cardsCount}/{characterInfo.needCards}";
        }

        public void SetActive(bool active)
        {
            gameObject.SetActive(active);
        }

        private void SetCharacterImage(int characterType)
        {
            // Activates only the portrait at the given index and deactivates all the others.
            for (int i = 0; i < characterImages.Length; i++)
            {
                if (i == characterType)
                {
                    characterImages[i].SetActive(true);
                }
                else
                {
                    characterImages[i].SetActive(false);
                }
            }
        }
    }
}
