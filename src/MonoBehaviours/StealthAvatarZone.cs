/*
 * Trigger volume that adds a stealth influence to any Character's avatar on enter and removes it
 * on exit, keyed by this zone's id and the enableInvisible flag.
 */
namespace Client.MonoBehaviours
{
	using UnityEngine;

	[RequireComponent(typeof(Collider))]
	public class StealthAvatarZone : MonoBehaviour
	{
		public bool enableInvisible;

		private int id;

		private void Awake()
		{
			if (transform.parent == null)
			{
				id = StealthAvatarZoneParent.NewId;
			}
			else
			{
				// Sibling zones under one parent reuse that parent's StealthAvatarZoneParent,
				// adding it on first need, so they share its id.
				var component = transform.parent.GetComponent<StealthAvatarZoneParent>();
				if (component == null)
				{
					component = transform.parent.gameObject.AddComponent<StealthAvatarZoneParent>();
				}

				id = component.Id;
			}
		}

		private void OnTriggerEnter(Collider other)
		{
			var character = other.GetComponent<Character>();

			if (character != null)
			{
				character.avatar.AddStealthAvatarZoneInfluence(id, enableInvisible);
			}
		}

		private void OnTriggerExit(Collider other)
		{
			var character = other.GetComponent<Character>();

			if (character != null)
			{
				// Passes the same id and flag as on enter.
				character.avatar.RemoveStealthAvatarZoneInfluence(id, enableInvisible);
			}
		}
	}
}
