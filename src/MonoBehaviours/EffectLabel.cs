namespace Client.MonoBehaviours
{
	using UI;
	using Client.UI;
	using UnityEngine;

	/// <summary>
	/// Manager of number effects in Damage Manager.
	/// </summary>
	public class EffectLabel : MonoBehaviour
	{
		public enum Type
		{
			WeaponDamage = 0,
			DOT = 1,
			Heal = 2
		}

		[SerializeField]
		private ITextMeshProUGUIAdapter textMesh;

		/// <summary>
		/// Сurrent force movement of effect.
		/// </summary>
		private Vector3 impulse;
		/// <summary>
		/// Effect gain time.
		/// </summary>
		private float timePassed;
		/// <summary>
		/// Effect state.
		/// </summary>
		private bool isActive;
		/// <summary>
		/// Initial scale of effect.
		/// </summary>
		private float startScale;
		/// <summary>
		/// Effect setting number.
		/// </summary>
		private int currentEffectNum;

		/// <summary>
		/// Return effect status.
		/// </summary>
		public bool IsActive
		{
			get { return isActive; }
		}

		/// <summary>
		/// Settings presets for damage effects.
		/// </summary>
		private SettingsPreset[] settingsPresets = new SettingsPreset[3] {
			new SettingsPreset(){
				time = 0.7f, speedCoef = 10f, speedUpCoef = 13f, notCriticalStartScale = 1f, finalScale = 0.5f,
				impulseYDecreaseCoef = 25f, criticalStartScale = 2f, normalColor = Color.white, criticalColor = Color.yellow,
				applySourcePosition = true, valuePrefix = "-"
			},
			new SettingsPreset(){
				time = 0.7f, speedCoef = 0f, speedUpCoef = 2f, notCriticalStartScale = 1f, finalScale = 1.3f,
				impulseYDecreaseCoef = -5f, criticalStartScale = 1.5f, normalColor = Color.red, criticalColor = Color.yellow,
				applySourcePosition = false, valuePrefix = "-"
			},
			new SettingsPreset(){
				time = 0.7f, speedCoef = 0f, speedUpCoef = 2f, notCriticalStartScale = 1f, finalScale = 1.3f,
				impulseYDecreaseCoef = -5f, criticalStartScale = 1.5f, normalColor = new Color32(33, 214, 27, 255), criticalColor = Color.yellow,
				applySourcePosition = false, valuePrefix = "+"
			}
		};

		private struct SettingsPreset
		{
			/// <summary>
			/// Effect living time.
			/// </summary>
			public float time;
			/// <summary>
			/// Speed of effect flying away from hit place.
			/// </summary>
			public float speedCoef;
			/// <summary>
			/// Speed of effect flying up.
			/// </summary>
			public float speedUpCoef;
			/// <summary>
			/// Initial regular scale.
			/// </summary>
			public float notCriticalStartScale;
			/// <summary>
			/// Final scale.
			/// </summary>
			public float finalScale;
			/// <summary>
			/// Decrease of physics force on vertical axis.
			/// </summary>
			public float impulseYDecreaseCoef;
			/// <summary>
			/// Initial scale on critical hit.
			/// </summary>
			public float criticalStartScale;
			/// <summary>
			/// Regular hit color.
			/// </summary>
			public Color normalColor;
			/// <summary>
			/// Crit color.
			/// </summary>
			public Color criticalColor;
			/// <summary>
			/// Apply "hit place source" position.
			/// </summary>
			public bool applySourcePosition;
			/// <summary>
			/// Prefix for damage value.
			/// </summary>
			public string valuePrefix;
		}

		/// <summary>
		/// Enables effect to start. Call after create.
		/// </summary>
		public void Enable(Vector3 position, Vector3 damageSourcePos, string text, bool isCriticalHit, Type type)
		{
			currentEffectNum = (int)type;

			var settings = settingsPresets[currentEffectNum];

			if (!settings.applySourcePosition)
			{
				damageSourcePos = position;
			}

			text = settings.valuePrefix + text;

			var randomSpeedUp = Random.value + (0.5f * settings.speedUpCoef);
			var randomSpeed = Random.value + (0.5f * settings.speedCoef);
			var additionalHorizontalSpeed = Random.Range(-randomSpeed * 0.3f, randomSpeed * 0.3f);

			isActive = true;

			textMesh.Text = text;
			transform.position = position;
			timePassed = 0;

			impulse = (position - damageSourcePos).normalized * randomSpeed
				+ new Vector3(additionalHorizontalSpeed, randomSpeedUp, additionalHorizontalSpeed);

			if (isCriticalHit)
			{
				textMesh.Color = settings.criticalColor;
				startScale = settings.criticalStartScale;
			}
			else
			{
				textMesh.Color = settings.normalColor;
				startScale = settings.notCriticalStartScale;
			}
		}

		private void Awake()
		{
			textMesh = GetComponent<ITextMeshProUGUIAdapter>();
		}

		private void Update()
		{
			if(!isActive)
			{
				return;
			}

			transform.rotation = Camera.main.transform.rotation;

			timePassed += Time.deltaTime;

			transform.position += impulse * Time.deltaTime;

			var effectTimePercent = timePassed / settingsPresets[currentEffectNum].time;

			//Update color.
			textMesh.Color = new Color(
				textMesh.Color.r,
				textMesh.Color.g,
				textMesh.Color.b,
				Mathf.Lerp(1f, 0f, effectTimePercent));

			//Update scale.
			var scale = Mathf.Lerp(startScale, settingsPresets[currentEffectNum].finalScale, effectTimePercent);
			transform.localScale = new Vector3(scale, scale, scale);

			if (timePassed < settingsPresets[currentEffectNum].time)
			{
				impulse = new Vector3(impulse.x, impulse.y
					- Time.deltaTime * settingsPresets[currentEffectNum].impulseYDecreaseCoef, impulse.z);
			}
			else
			{
				isActive = false;
				transform.position = new Vector3(0, -1000f, 0);
			}
		}
	}
}
