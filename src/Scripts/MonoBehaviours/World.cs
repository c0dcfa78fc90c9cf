/*
 * Holds a map's serialized data: world bounds, map and height textures, minimap range, and patches
 * of index arrays.
 */
namespace Client.MonoBehaviours
{
	using System;
	using UnityEngine;

	[Serializable] 
	public class Patch
	{
		public int[] indices;
		[HideInInspector]
		public int patchIndex;
		[HideInInspector]
		public bool revealed;
	}
	
	public class World : MonoBehaviour
	{
		public float left, top, right, bottom;
		public Texture2D map;
		public Texture2D heightMap;
		
		public float minimapRange = 30f;

		[HideInInspector]
		public float minimapRangeMultiplier = 1f;

		/// <summary>
		/// Example: a range of 30 with multiplier 1.5 gives 45.
		/// </summary>
		public float ModifiedMinimapRange
		{
			get
			{
				return minimapRange * minimapRangeMultiplier;
			}
		}

		public Vector2[] vertices;
		public Patch[] patches;
	}
}
