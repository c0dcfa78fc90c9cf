/*
 * Shows the local avatar's buffs as a row of HUD indicators. Awake builds one indicator per buff
 * index, leaving slot 0 null so that list index equals enum value. Update polls the avatar every
 * frame. It adds an indicator to the shared buffLine when a buff turns active and removes it when
 * the buff ends. Every add or remove re-lays out the whole row. Active indicators fade in, and
 * removed ones vanish at once.
 */
using System.Collections.Generic;
using Client.Game;
using Client.Game.Buffs;
using Client.UI;
using UnityEngine;
using UnityEngine.UI;

namespace Client.MonoBehaviours
{
    public class BuffView : MonoBehaviour
    {
        /// <summary>
        /// Indexed by BuffType value 1 to 15, with index 0 a null placeholder; localBuffItems does
        /// the same for LocalBuffType 1 to 4.
        /// </summary>
        private readonly List<IndicatorDesc> buffItems = new List<IndicatorDesc>(16);
        private readonly List<IndicatorDesc> localBuffItems = new List<IndicatorDesc>(16);

        /// <summary>
        /// Indicators now on screen, in order of appearance; list position sets screen position.
        /// </summary>
        private readonly List<IndicatorDesc> buffLine = new List<IndicatorDesc>(16);

        /// <summary>
        /// Position of the first indicator; each later one steps 125 units to the left.
        /// </summary>
        private Vector2 initialOffset = new Vector2(-18, -84);

        internal GameManager gameManager;

        /// <summary>
        /// Cached parts of one indicator prefab plus its countdown window; isActive mirrors
        /// membership in buffLine.
        /// </summary>
        private class IndicatorDesc
        {
            public CanvasGroup canvasGroup;
            public RectTransform rect;
            public ITextMeshProUGUIAdapter text;
            public Image circle;

            public float startTime;
            public float endTime;

            public bool isActive;
        }

        private void Awake()
        {
            // Placeholder, so BuffType value i lands at index i.
            buffItems.Add(null);
            for(int i = 1; i < 16; i++)
            {
                GameObject prefab = Instantiate(Resources.Load<GameObject>("Prefabs/UI/HUD/BuffIndicator"), transform);
                IndicatorDesc info = new IndicatorDesc();
                info.rect = prefab.GetComponent<RectTransform>();
                info.canvasGroup = prefab.GetComponent<CanvasGroup>();
                info.text = prefab.transform.Find("Text").GetComponent<ITextMeshProUGUIAdapter>();
                info.circle = prefab.transform.Find("Circle").GetComponent<Image>();
                Image icon = prefab.transform.Find("Image").GetComponent<Image>();

                // The sprite path is built from the enum name, so each BuffType from 1 to 15 is
                // expected to have a sprite of the same name under UI/Buffs.
                icon.sprite = Resources.Load<Sprite>("UI/Buffs/" + (BuffType)i);

                BuffType type = (BuffType)i;
                Color32 color = Settings.Instance.buffColorSettings.GetBuffColor(type);

                prefab.transform.Find("Circle").GetComponent<Image>().color = color;
                icon.color = color;

                // Zero end time makes the first active frame see a large difference, which sets
                // both ends of the window.
                info.startTime = info.endTime = 0;

                buffItems.Add(info);
            }

            localBuffItems.Add(null);
            for (int i = 1; i < 5; i++)
            {
                GameObject prefab = Instantiate(Resources.Load<GameObject>("Prefabs/UI/HUD/BuffIndicator"), transform);
                IndicatorDesc info = new IndicatorDesc();
                info.rect = prefab.GetComponent<RectTransform>();
                info.canvasGroup = prefab.GetComponent<CanvasGroup>();
                info.text = prefab.transform.Find("Text").GetComponent<ITextMeshProUGUIAdapter>();
                info.circle = prefab.transform.Find("Circle").GetComponent<Image>();
                Image icon = prefab.transform.Find("Image").GetComponent<Image>();

                icon.sprite = Resources.Load<Sprite>("UI/Buffs/" + (LocalBuffType)i);

                LocalBuffType type = (LocalBuffType)i;
                Color32 color = Settings.Instance.buffColorSettings.GetColor(type);

                prefab.transform.Find("Circle").GetComponent<Image>().color = color;
                icon.color = color;

                info.startTime = info.endTime = 0;

                localBuffItems.Add(info);
            }
        }

        /// <summary>
        /// Appending puts the newest indicator at the far left of the row.
        /// </summary>
        private void AddIndicator(IndicatorDesc buff)
        {
            buff.isActive = true;
            buffLine.Add(buff);
            CalculatePositions();
        }

        /// <summary>
        /// The full re-layout moves every indicator after the removed one one slot to the right.
        /// </summary>
        private void RemoveIndicator(IndicatorDesc buff)
        {
            buff.isActive = false;
            buffLine.Remove(buff);
            CalculatePositions();
        }

        private void CalculatePositions()
        {
            for(int i = 0; i < buffLine.Count; i++)
            {
                // Slot i sits 125*i units left of the first, so slot 2 is at (-268, -84).
                buffLine[i].rect.anchoredPosition = initialOffset - new Vector2(125 * i, 0);
            }
        }

        private void Update()
        {
            // Nothing is shown until gameManager has been set.
            if (gameManager == null)
            {
                return;
            }

            AvatarController avatar = gameManager.AvatarManager.LocalAvatar;

            if (avatar != null)
            {
                // Read by BuffType value 1 to 15, so the list must hold at least 16 entries.
                List<BuffInfo> buffs = avatar.buffs;

                for (int i = 1; i < 16; i++)
                {
                    // In easy mode FinishingAdrenaline is skipped entirely, so this loop never
                    // adds or removes its indicator.
                    if (gameManager.IsEasyMode && i == (byte)BuffType.FinishingAdrenaline)
                    {
                        continue;
                    }

                    if (buffs[i].isActive)
                    {
                        if (!buffItems[i].isActive)
                        {
                            AddIndicator(buffItems[i]);
                        }

                        float endTime = buffs[i].remainingTicks * buffs[i].period + Time.time;
                        // Small jitter keeps the stored end time, so the countdown stays smooth. A
                        // gap over 1.5 s resyncs the end, and a gap over 2 s also restarts the
                        // window. Example: at time 100 the stored end is 101 and a refreshed buff
                        // reports 110. The gap is 9, so start becomes 100 and the ring shows full.
                        float diff = Mathf.Abs(endTime - buffItems[i].endTime);
                        if (diff > 1.5f)
                        {
                            buffItems[i].endTime = endTime;
                        }

                        if (diff > 2)
                        {
                            buffItems[i].startTime = Time.time;
                        }

                        // Fraction of the window left: start 100, end 110 at time 104 gives 0.6.
                        float progress = (buffItems[i].endTime - Time.time) / (buffItems[i].endTime - buffItems[i].startTime);

                        switch ((BuffType)i)
                        {
                            case BuffType.KneeStateRegen:
                            case BuffType.DefenceMode:
                            case BuffType.Drone:
                                // Truncated seconds plus one, so 3.4 s left shows 4.
                                buffItems[i].text.Text = ((int)(buffItems[i].endTime - Time.time) + 1).ToString();
                                break;
                            case BuffType.FinishingAdrenaline:
                                buffItems[i].text.Text = string.Empty;
                                break;
                            default:
                                // Other buffs show their amount, or nothing when it is zero.
                                buffItems[i].text.Text = buffs[i].amount == 0 ? "" : buffs[i].amount.ToString();
                                break;
                        }

                        buffItems[i].circle.fillAmount = progress;
                    }
                    else if (buffItems[i].isActive)
                    {
                        RemoveIndicator(buffItems[i]);
                    }
                }

                for (int i = 1; i < 5; i++)
                {
                    // A local buff counts as active only when it exists and has a count above
                    // zero.
                    if (avatar.LocalBuffs[i] != null && avatar.LocalBuffs[i].count > 0)
                    {
                        if (!localBuffItems[i].isActive)
                        {
                            AddIndicator(localBuffItems[i]);
                        }

                        // MedKit shows how many are held. Other local buffs show the total amount:
                        // amount 25 with count 2 shows 50.
                        if (i == (byte) LocalBuffType.MedKit)
                        {
                            localBuffItems[i].text.Text = avatar.LocalBuffs[i].count.ToString();
                        }
                        else
                        {
                            localBuffItems[i].text.Text = (avatar.LocalBuffs[i].amount*avatar.LocalBuffs[i].count).ToString();
                        }

                        localBuffItems[i].circle.fillAmount = avatar.LocalBuffs[i].activeTimer/avatar.LocalBuffs[i].activeTime;
                    }
                    else if (localBuffItems[i].isActive)
                    {
                        RemoveIndicator(localBuffItems[i]);
                    }
                }
            }

            // From alpha 0, fading in takes half a second at speed 2; hiding is instant.
            const float appearSpeed = 2f;

            for (int i = 1; i < buffItems.Count; i++)
            {
                IndicatorDesc info = buffItems[i];

                if (info.isActive)
                {
                    if (info.canvasGroup.alpha < 1)
                    {
                        info.canvasGroup.alpha = Mathf.Min(1, info.canvasGroup.alpha + Time.deltaTime * appearSpeed);
                    }
                }
                else
                {
                    if (info.canvasGroup.alpha > 0)
                    {
                        info.canvasGroup.alpha = 0;
                    }
                }
            }

            // Same fade rule as above, applied to local buff indicators.
            for (int i = 1; i < localBuffItems.Count; i++)
            {
                IndicatorDesc info = localBuffItems[i];

                if (info.isActive)
                {
                    if (info.canvasGroup.alpha < 1)
                    {
                        info.canvasGroup.alpha = Mathf.Min(1, info.canvasGroup.alpha + Time.deltaTime * appearSpeed);
                    }
                }
                else
                {
                    if (info.canvasGroup.alpha > 0)
                    {
                        info.canvasGroup.alpha = 0;
                    }
                }
            }
        }
    }
}
