/*
 * Fades a building's walls while the local player's character stays inside its trigger.
 * OnTriggerStay stamps the time. UpdateTransparency must be called repeatedly to advance the fade.
 * Diffuse materials switch to a transparent shader when opacity leaves 1 and switch back when it
 * returns to 1. Shaders are looked up once and kept in static fields that all instances share.
 */
namespace Client.MonoBehaviours
{
	using System.Collections.Generic;
	using UnityEngine;

	public class TransparentBuilding : MonoBehaviour
	{
		public Renderer[] renderers;

		private int opacityId;
		private float currentOpacity = 1;

		/// <summary>
		/// Filled in Awake by exact shader name. Other materials only get LOCAL_FOG disabled.
		/// </summary>
		private readonly List<Material> diffuseMaterials = new List<Material>();
		private readonly List<Material> particleAdditiveMaterials = new List<Material>();

		private float hideWallsTime;
		private float alpha;

		private void Awake()
		{
			opacityId = Shader.PropertyToID("_Opacity");
			if(diffuseTransparentShader == null)
			{
				diffuseShader = Shader.Find("Custom/DiffuseFOW");
				diffuseTransparentShader = Shader.Find("Custom/TransparentDiffuseFOW");
			}
			if(CustomParticlesAdditiveShader == null)
			{
				particlesAdditiveShader = Shader.Find("Particles/Additive");
				CustomParticlesAdditiveShader = Shader.Find("Custom/Particles/Additive");
			}
			foreach(var r in renderers)
			{
				// Renderer.materials returns instanced copies, so shader swaps affect only this
				// building.
				foreach(var m in r.materials)
				{
					if(m.shader.name == "Custom/DiffuseFOW")
					{
						diffuseMaterials.Add(m);
					}
					else if(m.shader.name == "Particles/Additive")
					{
						particleAdditiveMaterials.Add(m);
					}
					m.DisableKeyword("LOCAL_FOG");
				}
			}
		}

		private static Shader diffuseShader;
		private static Shader particlesAdditiveShader;

		private static Shader diffuseTransparentShader;
		private static Shader CustomParticlesAdditiveShader;

		private void UpdateOpacity()
		{
			foreach(var m in diffuseMaterials)
			{
				m.SetFloat(opacityId, currentOpacity);
			}
			foreach(var m in particleAdditiveMaterials)
			{
				m.SetFloat(opacityId, currentOpacity);
			}
		}

		private void OnTriggerStay(Collider other)
		{
			var character = other.gameObject.GetComponent<Character>();
			// Reacts only to the local avatar's own character.
			if(character == null || character.avatar.avatarManager.LocalAvatarId != character.avatar.id)
			{
				return;
			}
			hideWallsTime = Time.time;
			enabled = true;
		}

		public void UpdateTransparency()
		{
			// alpha falls at 3 per second while the last stay is under 0.3 s old, and otherwise
			// rises at 4 per second. Walls therefore fade out in about a third of a second and
			// return in a quarter second.
			alpha += (Time.time - hideWallsTime < 0.3f) ? -Time.deltaTime * 3f : Time.deltaTime * 4f;
			alpha = Mathf.Clamp01(alpha);
			if(alpha != currentOpacity)
			{
				// Back to fully opaque, diffuse materials regain the original shader and queue.
				// Particle materials keep the custom additive shader, made transparent.
				if(alpha == 1)
				{
					foreach(var m in diffuseMaterials)
					{
						m.shader = diffuseShader;
						m.renderQueue = m.shader.renderQueue;
					}
					foreach(var m in particleAdditiveMaterials)
					{
						m.shader = CustomParticlesAdditiveShader;
						m.renderQueue = m.shader.renderQueue;
						TransparencyManager.MakeTransparent(m);
					}
				}
				else
				{
					// Only the first frame below 1 swaps shaders. Queues get increasing offsets
					// starting at 10 (shader queue + 10, + 11, ...) to give each material its own
					// slot.
					if(currentOpacity == 1)
					{
						int renderQueueOffset = 10;
						foreach(var m in diffuseMaterials)
						{
							m.shader = diffuseTransparentShader;
							m.renderQueue = m.shader.renderQueue + renderQueueOffset++;
						}
						foreach(var m in particleAdditiveMaterials)
						{
							m.shader = CustomParticlesAdditiveShader;
							m.renderQueue = m.shader.renderQueue + renderQueueOffset++;
						}
					}
				}
				currentOpacity = alpha;
				UpdateOpacity();
			}
		}
	}
}
