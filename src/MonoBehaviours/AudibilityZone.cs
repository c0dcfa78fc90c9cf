/*
 * A trigger zone that adds its Kind to a character's avatar on entry and removes it on exit. Kind
 * is a flags enum, so a single zone can be Water | Bushes (3).
 */
namespace Client.MonoBehaviours
{
	using UnityEngine;

	[RequireComponent(typeof(Collider))]
	public class AudibilityZone : MonoBehaviour
	{
		[System.Flags]
		public enum Kind
		{
			None = 0,
			Water = 1,
			Bushes = 2
		}

		public Kind zoneKind;
		
		private void OnTriggerEnter(Collider other)
		{
			var character = other.GetComponent<Character>();

			if (character != null)
			{
				character.avatar.AddAudibilityZoneInfluence(zoneKind);
			}
		}

		private void OnTriggerExit(Collider other)
		{
			var character = other.GetComponent<Character>();
			if (character != null)
			{
				character.avatar.RemoveAudibilityZoneInfluence(zoneKind);
			}
		}
	}
}
