/*
 * A skill slot that shows a skill's icon, type colour, level and name, and tells a tap apart from
 * a press-and-hold drag. Pointer handlers set press state and positions, and Update turns a long
 * enough hold into drag mode. While in drag mode the image turns invisible and reports start, move
 * and stop positions to dragProvider. A tap calls onClick instead.
 */
using System;
using Client.Network.Lobby.Skills;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Client.UI
{
	public class SkillImage : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IDragHandler
	{
		#region Inner
		/// <summary>
		/// Its alpha hides the slot while a drag is in progress and restores it on release.
		/// </summary>
		private CanvasGroup canvasGroup;

		private Image iconBg;
		private Color32 colorIconBgActive = new Color32(255, 159, 98, 255);
		private Color32 colorIconBgPassive = new Color32(98, 194, 255, 255);

		private Image iconFrame;
		private Color32 colorIconFrameOld = Color.black;
		private Color32 colorIconFrameNew = Color.white;

		protected Image icon;

		protected Image levelCircle;
		private Image equipped;
		private Text levelText;

		private ITextMeshProUGUIAdapter emptyText;
		private ITextMeshProUGUIAdapter nameText;

		private float holdTimer;
		private bool isPressed;
		public ISkillImageDragProvider dragProvider;
		private bool isDragged;
		private Vector3 dragPosition;
		/// <summary>
		/// The offset from pointer to slot position at drag start, so the dragged visual keeps the
		/// same place relative to the finger.
		/// </summary>
		private Vector3 dragPositionOffset;
		public Action<Skill> onClick;
		private Vector2 pressPosition;
		#endregion

		public Skill skill { get; protected set; }
		public bool highlighted { get; protected set; }
		public bool IsDragMode { get; protected set; }

		private void Awake()
		{
			Init();
		}

		/// <summary>
		/// Icon, IconBg and IconFrame are looked up as required children. The others are optional
		/// and may be null, which is why later code checks them.
		/// </summary>
		protected virtual void Init()
		{
			canvasGroup = GetComponent<CanvasGroup>();
			iconBg = transform.FindChildComponent<Image>("IconBg");
			iconFrame = transform.FindChildComponent<Image>("IconFrame");
			icon = transform.FindChildComponent<Image>("Icon");
			levelCircle = transform.Find("LevelCircle")?.GetComponent<Image>();
			equipped = transform.Find("Equipped")?.GetComponent<Image>();
			levelText = transform.Find("LevelText")?.GetComponent<Text>();
			emptyText = transform.Find("EmptyText")?.GetComponent<ITextMeshProUGUIAdapter>();
			nameText = transform.Find("Name")?.GetComponent<ITextMeshProUGUIAdapter>();
		}

		/// <summary>
		/// Holding for more than 0.1 s starts a drag, but only for a skill with a count above zero
		/// and a drag provider set. At that moment dragPosition plus the offset equals the slot's
		/// own position, so the drag begins exactly where the slot is.
		/// </summary>
		private void Update()
		{
			if (isPressed)
				holdTimer += Time.deltaTime;
			else
				holdTimer = 0.0f;

			if (!IsDragMode && holdTimer > 0.1f && skill != null && skill.count > 0 && dragProvider != null)
			{
				canvasGroup.alpha = 0.0f;
				IsDragMode = true;
				dragPositionOffset = transform.position - dragPosition;
				dragProvider.OnImageDragStart(dragPosition + dragPositionOffset, skill);
			}
		}

		/// <summary>
		/// Clears the slot to an unset state: colours become clear, the level and equipped parts
		/// are hidden, and the text is emptied.
		/// </summary>
		public void SetEmpty()
		{
			skill = null;
			iconBg.color = iconFrame.color = Color.clear;
			icon.gameObject.SetActive(false);
			levelCircle?.gameObject.SetActive(false);
			levelText?.gameObject.SetActive(false);
			equipped?.gameObject.SetActive(false);
			highlighted = false;
			if (emptyText != null)
			{
				emptyText.Text = "";
			}

			if (nameText != null)
			{
				nameText.Text = "";
			}
		}

		/// <summary>
		/// A null skill falls back to SetEmpty. Active skills get an orange background and all
		/// others blue. Highlighted skills get a white frame and others black.
		/// </summary>
		public virtual void SetSkill(Skill skill, bool highlighted)
		{
			if (skill == null)
			{
				SetEmpty();
				return;
			}

			this.skill = skill;
			this.highlighted = highlighted;

			if (skill.type == SkillType.Active)
			{
				iconBg.color = colorIconBgActive;
			}
			else
			{
				iconBg.color = colorIconBgPassive;
			}

			if (highlighted)
			{
				iconFrame.color = colorIconFrameNew;
			}
			else
			{
				iconFrame.color = colorIconFrameOld;
			}

			if (nameText != null)
			{
				nameText.Text = LocalizationManager.GetLocalizedValue("skillName" + skill.Name);
			}

			if (levelCircle != null)
			{
				// A count of zero shows the locked sprite with no number in place of a level.
				if (skill.count == 0)
				{
					levelCircle.sprite = Resources.Load<Sprite>("UI/Skills/ability_locked");
					levelText.text = string.Empty;
				}
				else
				{
					levelCircle.sprite = Resources.Load<Sprite>("UI/Skills/level_circle");
					levelText.text = skill.count.ToString();
				}
			}

			icon.sprite = Resources.Load<Sprite>("Sprites/Items/Consumables/" + skill.Name);
			icon.color = Color.black;
			icon.gameObject.SetActive(true);
			levelCircle?.gameObject.SetActive(true);
			levelText?.gameObject.SetActive(true);
			equipped?.gameObject.SetActive(skill.isEquipped);
			if (emptyText != null)
			{
				emptyText.Text = "";
			}
		}

		public void SetSkill(SkillImage image)
		{
			SetSkill(image.skill, image.highlighted);
		}

		/// <summary>
		/// A new press resets the drag state left over from the previous gesture.
		/// </summary>
		public void OnPointerDown(PointerEventData eventData)
		{
			IsDragMode = false;
			isPressed = true;
			isDragged = false;
			dragPosition = eventData.position;
			pressPosition = eventData.position;
		}

		/// <summary>
		/// Moving more than about 28 px (squared distance 800) before the hold triggers drops the
		/// press. That gesture then ends as neither a click nor a drag, which leaves it to
		/// scrolling.
		/// </summary>
		public void OnDrag(PointerEventData eventData)
		{
			dragPosition = eventData.position;
			if (IsDragMode)
			{
				dragProvider.OnImageDrag(dragPosition + dragPositionOffset, skill);
			}
			else if (dragPosition.SqrDistance(pressPosition) > 800)
			{
				isPressed = false;
			}

			isDragged = true;
		}

		/// <summary>
		/// A click fires only when the pointer was neither moved nor dropped from the press. After
		/// any release the flags are left so that nothing else fires until the next press.
		/// </summary>
		public void OnPointerUp(PointerEventData eventData)
		{
			if (IsDragMode)
			{
				dragProvider.OnImageDragStop(dragPosition + dragPositionOffset, skill);
				canvasGroup.alpha = 1.0f;
			}
			else if (!isDragged && isPressed)
			{
				onClick?.Invoke(skill);
			}

			IsDragMode = false;
			isPressed = false;
			isDragged = true;
		}
	}
}
