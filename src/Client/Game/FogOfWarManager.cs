/*
 * Tracks what the local player can see, once per Update call. Each other living avatar gets a
 * line-of-sight test from the local avatar's eye. An avatar out of sight fades while the time
 * since it was last seen is below its invisible delay and is then flagged invisible for fog of
 * war; an avatar seen again is reset at once. The constructor also maps each texel of a 128 by 128
 * mask to the world patch under it, and the patch the local avatar enters fades from 1 to 0 over
 * RevealTime before the mask is uploaded and copied for the minimap.
 */
using System.Collections.Generic;
using Client.MonoBehaviours;
using UnityEngine;

namespace Client.Game
{
    /// <summary>
    /// What the local player cannot see: the avatars out of his line of sight fade out (gray, then transparent) over their
    /// invisible delay and then hide, and the points behind obstacles are not visible. It also reveals the world's patches
    /// the local avatar walks into; the fog mask (1 where unrevealed) goes to the shaders and to the minimap.
    /// </summary>
    internal class FogOfWarManager
    {
        private const int FogTextureSize = 128;
        private const float RevealTime = 1f;

        private readonly GameManager gameManager;
        /// <summary>
        /// Only colliders on the "Default" layer block sight.
        /// </summary>
        private readonly int obstacleMask = LayerMask.GetMask("Default");
        /// <summary>
        /// Avatars whose fade was started, so that only those get their effect reset to zero when
        /// they are seen again.
        /// </summary>
        private readonly HashSet<AvatarController> fadingAvatars = new HashSet<AvatarController>();

        private readonly Patch[] patches;
        private readonly Vector2[] vertices;
        private readonly List<RevealedPatch> revealedPatches = new List<RevealedPatch>();
        /// <summary>
        /// For each patch, the flat indices (y * 128 + x) of the texels inside it, so a reveal
        /// rewrites only those texels.
        /// </summary>
        private readonly List<int>[] patchTexels;
        private readonly Texture2D fogTexture;
        private readonly RenderTexture fogRenderTexture;

        internal FogOfWarManager(GameManager gameManager)
        {
            this.gameManager = gameManager;
            World world = gameManager.World;
            // A world with no patches gets empty arrays: no texel is fogged and FindPatch always
            // returns -1.
            patches = world.patches ?? new Patch[0];
            vertices = world.vertices ?? new Vector2[0];

            patchTexels = new List<int>[patches.Length];
            for (int i = 0; i < patches.Length; i++)
            {
                // Resets the world's patches, so a new manager starts with every patch fogged and
                // each patch knowing its own index.
                patches[i].patchIndex = i;
                patches[i].revealed = false;
                patchTexels[i] = new List<int>();
            }

            fogTexture = new Texture2D(FogTextureSize, FogTextureSize, TextureFormat.RFloat, false);
            for (int y = 0; y < FogTextureSize; y++)
            {
                for (int x = 0; x < FogTextureSize; x++)
                {
                    // Samples each texel at its centre: x = 0 maps to left + (right - left) * 0.5
                    // / 128, and x = 127 to just inside right; y runs from bottom to top.
                    Vector2 point = new Vector2(
                        Mathf.Lerp(world.left, world.right, (x + 0.5f) / FogTextureSize),
                        Mathf.Lerp(world.bottom, world.top, (y + 0.5f) / FogTextureSize));
                    int patchIndex = FindPatch(point);
                    if (patchIndex >= 0)
                    {
                        patchTexels[patchIndex].Add(y * FogTextureSize + x);
                    }
                    // Red is 1 for a texel inside some patch, which is still hidden, and 0 for one
                    // outside all patches, which is never fogged.
                    fogTexture.SetPixel(x, y, new Color(patchIndex >= 0 ? 1f : 0f, 0f, 0f, 0f));
                }
            }
            fogTexture.Apply();

            fogRenderTexture = new RenderTexture(FogTextureSize, FogTextureSize, 0);
            // The shaders read fogTexture itself, while the minimap gets this copy, which is
            // refreshed by a Blit each time the texture changes.
            Graphics.Blit(fogTexture, fogRenderTexture);
            Shader.SetGlobalTexture("_FogOfWar", fogTexture);
            gameManager.HUD.minimap.SetFogTexture(fogRenderTexture);
        }

        internal void Update()
        {
            AvatarController localAvatar = gameManager.AvatarManager.LocalAvatar;
            // A dead local avatar is treated as no avatar: every other avatar then counts as
            // visible and no patch is revealed.
            if (localAvatar != null && localAvatar.CurrentState == AvatarController.State.Dead)
            {
                localAvatar = null;
            }

            UpdateAvatars(localAvatar);
            if (localAvatar != null)
            {
                // The avatar's world x and z form the 2D point, matching the x/z layout of the
                // patch vertices.
                RevealPatch(FindPatch(new Vector2(localAvatar.character.transform.position.x, localAvatar.character.transform.position.z)));
            }
            UpdateRevealedPatches();
        }

        /// <summary>
        /// Whether the local player sees the point: nothing stands between his eyes and it. With no living local avatar all is seen.
        /// </summary>
        internal bool PointIsVisible(Vector3 point)
        {
            AvatarController localAvatar = gameManager.AvatarManager.LocalAvatar;
            if (localAvatar == null || localAvatar.CurrentState == AvatarController.State.Dead)
            {
                return true;
            }

            Vector3 eye = localAvatar.character.transform.position + new Vector3(0f, localAvatar.EyeHeight, 0f);
            // Any obstacle-layer hit between the eye and the point blocks sight.
            return !Physics.Linecast(eye, point, obstacleMask);
        }

        private void UpdateAvatars(AvatarController localAvatar)
        {
            foreach (AvatarController avatar in gameManager.AvatarManager.avatars)
            {
                // The local avatar and dead avatars are skipped, so their flags and fade stay as
                // they are.
                if (avatar.isLocalAvatar || avatar.CurrentState == AvatarController.State.Dead)
                {
                    continue;
                }

                // Sight runs from eye to eye: from the local avatar's eye to a point at the other
                // avatar's eye height above its position.
                bool visible = localAvatar == null ||
                               PointIsVisible(avatar.character.transform.position + new Vector3(0f, avatar.EyeHeight, 0f));
                if (visible)
                {
                    avatar.LastVisibleTime = Time.time;
                    if (fadingAvatars.Remove(avatar))
                    {
                        avatar.UpdateInvisibleEffect(0f);
                    }
                    avatar.SetInvisibleFlag(AvatarController.InvisibleFlags.FogOfWar, false);
                    continue;
                }

                // Example: with an invisible delay of 2 and last seen at time 10, at time 11 the
                // effect gets 1 while the avatar fades, and from time 12 on the avatar is flagged
                // invisible.
                float elapsedTime = Time.time - avatar.LastVisibleTime;
                if (elapsedTime < avatar.calculatedInvisibleDelayTime)
                {
                    fadingAvatars.Add(avatar);
                    avatar.UpdateInvisibleEffect(elapsedTime);
                }
                else
                {
                    avatar.SetInvisibleFlag(AvatarController.InvisibleFlags.FogOfWar, true);
                }
            }
        }

        private void RevealPatch(int patchIndex)
        {
            // -1 (outside every patch) and patches already revealed are ignored, so each patch
            // starts its reveal at most once.
            if (patchIndex < 0 || patches[patchIndex].revealed)
            {
                return;
            }

            patches[patchIndex].revealed = true;
            revealedPatches.Add(new RevealedPatch { patchIndex = patchIndex, endTime = Time.time + RevealTime, opacity = 0f });
        }

        private void UpdateRevealedPatches()
        {
            if (revealedPatches.Count == 0)
            {
                return;
            }

            // Walks backwards so that RemoveAt does not skip the next entry.
            for (int i = revealedPatches.Count - 1; i >= 0; i--)
            {
                RevealedPatch revealedPatch = revealedPatches[i];
                // Opacity rises from 0 to 1 over RevealTime; 0.25 seconds before endTime it is 1 -
                // 0.25 / 1 = 0.75, so the texels get red 0.25.
                revealedPatch.opacity = Mathf.Clamp01(1f - (revealedPatch.endTime - Time.time) / RevealTime);
                foreach (int texel in patchTexels[revealedPatch.patchIndex])
                {
                    // Turns the flat index back into coordinates: texel 300 is x = 300 % 128 = 44,
                    // y = 300 / 128 = 2.
                    fogTexture.SetPixel(texel % FogTextureSize, texel / FogTextureSize, new Color(1f - revealedPatch.opacity, 0f, 0f, 0f));
                }

                // An entry is dropped only after a frame in which its clamped opacity reached 1,
                // so its texels end at exactly 0.
                if (Time.time >= revealedPatch.endTime)
                {
                    revealedPatches.RemoveAt(i);
                }
            }

            // Upload and minimap copy run only on frames with a reveal in progress, because of the
            // early return above.
            fogTexture.Apply();
            Graphics.Blit(fogTexture, fogRenderTexture);
        }

        // The patch whose triangles (indices into the world's vertices, in x and z) hold the point, or -1.
        private int FindPatch(Vector2 point)
        {
            for (int i = 0; i < patches.Length; i++)
            {
                int[] indices = patches[i].indices;
                if (indices == null)
                {
                    continue;
                }

                // Steps one triangle at a time, so one or two trailing indices that make no full
                // triangle are never tested; the first patch in array order that holds the point
                // wins.
                for (int j = 0; j + 2 < indices.Length; j += 3)
                {
                    if (InTriangle(point, vertices[indices[j]], vertices[indices[j + 1]], vertices[indices[j + 2]]))
                    {
                        return i;
                    }
                }
            }

            return -1;
        }

        private static bool InTriangle(Vector2 p, Vector2 a, Vector2 b, Vector2 c)
        {
            // Each d is a 2D cross product whose sign tells which side of an edge p lies on; p is
            // inside when no two signs disagree, so a point exactly on an edge (d = 0) counts as
            // inside.
            float d1 = (p.x - b.x) * (a.y - b.y) - (a.x - b.x) * (p.y - b.y);
            float d2 = (p.x - c.x) * (b.y - c.y) - (b.x - c.x) * (p.y - c.y);
            float d3 = (p.x - a.x) * (c.y - a.y) - (c.x - a.x) * (p.y - a.y);
            bool hasNegative = d1 < 0 || d2 < 0 || d3 < 0;
            bool hasPositive = d1 > 0 || d2 > 0 || d3 > 0;
            return !(hasNegative && hasPositive);
        }
    }
}
