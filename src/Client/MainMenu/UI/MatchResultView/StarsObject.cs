/*
 * Picks a sprite for a points value from a serialized list of thresholds and shows it on an icon.
 * Set builds, on first use, a calculator that matches the chosen order. The calculator sorts the
 * thresholds once and returns the sprite of the first one that matches.
 */
using System;
using UnityEngine;

namespace Client.MainMenu.UI.MatchResultView
{
	public class StarsObject : MonoBehaviour
	{
		[Serializable]
		public struct Config
		{
			public int points;

			public Sprite sprite;
		}

		public enum ConfigOrder
		{
			Ascending = 0,
			Descending = 1
		}

		[SerializeField]
		Config[] config;

		[SerializeField]
		Client.UI.SpriteIcon icon;

		[SerializeField]
		ConfigOrder configOrder;

		ConfigCalculator calculator;

		public ConfigOrder Order
		{
			get
			{
				return configOrder;
			}
			set
			{
				configOrder = value;
				// Each assignment builds a new calculator, which sorts config again. The base
				// keeps the same array reference, so the serialized array itself is reordered in
				// place.
				if (value == ConfigOrder.Ascending)
				{
					calculator = new AscendingConfigCalculator(config);
				}
				else
				{
					calculator = new DescendingConfigCalculator(config);
				}
			}
		}

		public void Set(int points)
		{
			// The calculator is built on first use from the serialized order.
			if (calculator == null)
			{
				Order = configOrder;
			}
			Sprite sprite = calculator.GetSprite(points);
			icon.SetSprite(sprite);
		}

		private abstract class ConfigCalculator
		{
			protected Config[] configs;

			public abstract Sprite GetSprite(int points);

			public ConfigCalculator(Config[] config)
			{
				// Null becomes an empty array, so GetSprite later logs a warning and returns null
				// instead of throwing.
				if (config == null)
				{
					config = new Config[0];
				}
				if (config.Length == 0)
				{
					Debug.LogWarning("Config isn't set");
				}
				configs = config;
			}
		}

		private sealed class AscendingConfigCalculator : ConfigCalculator
		{
			public AscendingConfigCalculator(Config[] config) : base(config)
			{
				// Sorts the largest threshold first, so the first threshold at or below points
				// wins: thresholds 0, 10 and 20 with points 15 give the sprite for 10, and points
				// below every threshold yield null.
				Array.Sort(configs, (Config i1, Config i2) => i2.points.CompareTo(i1.points));
			}

			public override Sprite GetSprite(int points)
			{
				for (int i = 0; i < configs.Length; i++)
				{
					Config config = configs[i];
					if (points >= config.points)
					{
						return config.sprite;
					}
				}
				Debug.LogWarning("Config doesn't found");
				return null;
			}
		}

		private sealed class DescendingConfigCalculator : ConfigCalculator
		{
			public DescendingConfigCalculator(Config[] config) : base(config)
			{
				// Sorts the smallest threshold first, so the first threshold at or above points
				// wins: thresholds 0, 10 and 20 with points 15 give the sprite for 20, and points
				// above every threshold yield null.
				Array.Sort(configs, (Config i1, Config i2) => i1.points.CompareTo(i2.points));
			}

			public override Sprite GetSprite(int points)
			{
				for (int i = 0; i < configs.Length; i++)
				{
					Config config = configs[i];
					if (points <= config.points)
					{
						return config.sprite;
					}
				}
				Debug.LogWarning("Config doesn't found");
				return null;
			}
		}
	}
}
