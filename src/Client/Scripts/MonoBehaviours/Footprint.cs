/*
 * Fades a footprint decal over the configured lifetime, then parks it far below the world.
 * Listeners hear its active state through OnStateChanged. SetVisible restarts the fade, so one
 * instance can be reused.
 */
namespace Client.MonoBehaviours
{
	using System;
	using UnityEngine;

    public class Footprint : MonoBehaviour
    {
        private Transform childTransform;
		private Material material;
        private Vector3 initialScale;
		private float lifeTime;
		private bool active = true;

		public enum SideOrientation
		{
			Left,
			Right,
			/// <summary>
			/// These have the same values as Left and Right and compare equal to them.
			/// </summary>
			left = Left,
			right = Right
		}

		private SideOrientation side;

		/// <summary>
		/// Emits the current state.
		/// </summary>
		public event Action<bool> OnStateChanged;

		public bool Active 
		{
			get { return active; }
		}

        public SideOrientation Side
        {
            get
            {
                return side;
            }
            // Left mirrors the print by negating the child's X scale, and Right restores the scale
            // captured in Awake. side starts as Left, the enum default, so assigning Left first
            // returns early and leaves the child's prefab pose untouched.
            set
            {
                if (side == value)
                {
                    return;
                }
                side = value;
                if (side == SideOrientation.Left)
                {
                    childTransform.localPosition = new Vector3(0.2f, 0.01f, 0f);
                    childTransform.localRotation = Quaternion.Euler(90f, -5f, 0f);
                    childTransform.localScale = new Vector3(-initialScale.x, initialScale.y, initialScale.z);
				}
				else
				{
                    childTransform.localPosition = new Vector3(-0.2f, 0.01f, 0f);
                    childTransform.localRotation = Quaternion.Euler(90f, 6.5f, 0f);
                    childTransform.localScale = initialScale;
				}
            }
        }

        private void Awake()
        {
			childTransform = transform.GetChild(0);
			// The first child must have a MeshRenderer. Renderer.material gives a per-instance
			// copy, so fading one print leaves the others alone.
			material = childTransform.GetComponent<MeshRenderer>().material;
			initialScale = childTransform.localScale;
        }

		public void SetVisible()
        {
			var wasActive = active;
			lifeTime = 0;
			active = true;

			// The event fires here only on a transition from inactive to active.
			if(!wasActive && OnStateChanged != null)
			{
				OnStateChanged(active);
			}
        }

        private void Update()
        {
			if(!active)
			{
				return;
			}

			lifeTime += Time.deltaTime;

			if(lifeTime < Settings.Instance.playerSettings.footprintsLifetime)
			{
				// Example: with a 10 s lifetime, alpha is 0.75 after 2.5 s.
				material.color = new Color(1f, 1f, 1f, Mathf.Lerp(1f, 0f, lifeTime / Settings.Instance.playerSettings.footprintsLifetime));
			}
			else
			{
				active = false;
				// Hides the print by dropping Y to -1000 and keeping X and Z.
				transform.position = new Vector3(transform.position.x, -1000f, transform.position.z);
			}
			
			// Fires on every active frame, including the one that turns it inactive.
			if(OnStateChanged != null)
			{
				OnStateChanged(active);
			}
        }
    }
}
