/*
 * Draws a play zone that moves from its current circle to a next circle. Two looped line renderers
 * trace both circles, particle prefabs mark both areas, and a volume light sits between the local
 * player and the next zone. The constructor builds every renderer and effect instance once and
 * stops all particles. Update is then called with fresh zone info: it moves and rescales
 * everything into world space using the game manager's map offset, and it starts effects only when
 * they are not already playing.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace Client.Game
{
    class ZoneCircle
    {
        /// <summary>
        /// Both position arrays and both positionCount values use this size, so each Update refills
        /// the same buffers. The angle step is 2π/125, about 0.0503 rad.
        /// </summary>
        const int vertexCount = 125;
        Vector3[] linePositionsGreen = new Vector3[vertexCount];
        Vector3[] linePositionsRed = new Vector3[vertexCount];

        readonly GameManager gameManager;
        readonly LineRenderer lineRendererGreen;
        readonly LineRenderer lineRendererRed;

        readonly Transform dangerousZonePSTransform;
        readonly ParticleSystem[] dangerousZonePS;
        readonly Transform safetyZonePSTransform;
        readonly ParticleSystem[] safetyZonePS;
        Transform volumeLightTransform;
        ParticleSystem volumeLightPS;

        internal ZoneCircle(GameManager gameManager)
        {
            this.gameManager = gameManager;

            // With the -90° X rotation the transform's Z axis points up, so TransformZ alignment
            // lays the ribbon flat on the ground.
            var GreenLine = new GameObject("GreenLine");
            this.lineRendererGreen = GreenLine.AddComponent<LineRenderer>();
            this.lineRendererGreen.shadowCastingMode = ShadowCastingMode.Off;
            this.lineRendererGreen.receiveShadows = false;
            this.lineRendererGreen.loop = true;
            this.lineRendererGreen.material = Resources.Load<Material>("Materials/ZoneLineGlow");
            this.lineRendererGreen.startWidth = lineRendererGreen.endWidth = 4.5f;
            this.lineRendererGreen.transform.localRotation = Quaternion.Euler(-90, 0, 0);
            this.lineRendererGreen.alignment = LineAlignment.TransformZ;
            this.lineRendererGreen.textureMode = LineTextureMode.Tile;
            
            var RedLine = new GameObject("RedLine");
            this.lineRendererRed = RedLine.AddComponent<LineRenderer>();
            this.lineRendererRed.shadowCastingMode = ShadowCastingMode.Off;
            this.lineRendererRed.receiveShadows = false;
            this.lineRendererRed.loop = true;
            this.lineRendererRed.material = Resources.Load<Material>("Materials/ZoneLineGlow");
            this.lineRendererRed.startWidth = lineRendererRed.endWidth = 8f;
            this.lineRendererRed.transform.localRotation = Quaternion.Euler(-90, 0, 0);
            this.lineRendererRed.alignment = LineAlignment.TransformZ;
            this.lineRendererRed.textureMode = LineTextureMode.Tile;
            

            lineRendererGreen.startColor = new Color32(120, 109, 62, 87);
            lineRendererGreen.endColor = new Color32(120, 109, 62, 87);
            lineRendererRed.startColor = new Color32(0, 65, 255, 49);
            lineRendererRed.endColor = new Color32(0, 65, 255, 49);
            this.lineRendererGreen.positionCount = vertexCount;
            this.lineRendererRed.positionCount = vertexCount;

            // Each effect prefab is instantiated once, and its particles are stopped so nothing
            // shows until Update has placed it.
            var dangerousZonePSPrefab = Resources.Load<Transform>("Prefabs/Effects/DangerousZone");
            dangerousZonePSTransform = UnityEngine.Object.Instantiate(dangerousZonePSPrefab);
            dangerousZonePS = dangerousZonePSTransform.GetComponentsInChildren<ParticleSystem>();
            foreach (var particleSystem in dangerousZonePS)
                particleSystem.Stop();

            var safetyZonePSPrefab = Resources.Load<Transform>("Prefabs/Effects/SafetyZone");
            safetyZonePSTransform = UnityEngine.Object.Instantiate(safetyZonePSPrefab);
            safetyZonePS = safetyZonePSTransform.GetComponentsInChildren<ParticleSystem>();
            foreach (var particleSystem in safetyZonePS)
                particleSystem.Stop();

            var volumeLightPSPrefab = Resources.Load<Transform>("Prefabs/Effects/VolumeLight");
            volumeLightTransform = UnityEngine.Object.Instantiate(volumeLightPSPrefab);
            // Only the first particle system under the volume light is controlled.
            volumeLightPS = volumeLightTransform.GetComponentInChildren<ParticleSystem>();
            volumeLightPS.Stop();
        }

        internal void Update(Zone.ZoneInfo zoneInfo)
        {
            var avatar = gameManager.AvatarManager.LocalAvatar;
            // Without a local avatar, nothing is updated and every object keeps its last state.
            if (avatar == null)
                return;

            // While preparing, the lines are hidden and the current-zone particles stop, and
            // nothing else is moved.
            if (zoneInfo.state == Zone.ZoneState.Preparing)
            {
                lineRendererGreen.enabled = false;
                lineRendererRed.enabled = false;
                foreach (var particleSystem in dangerousZonePS)
                    particleSystem.Stop();
                return;
            }

            var mapOffset = gameManager.MapOffset;

            // Zone centers are 2D points whose y is world Z. The map offset's x and z shift them
            // into world space, and the height is pinned at 0.
            var nextCenter = new Vector3(zoneInfo.nextZone.center.x + mapOffset.x, 0f, zoneInfo.nextZone.center.y + mapOffset.z);
            var oldCenter = new Vector3(zoneInfo.curZone.center.x + mapOffset.x, 0f, zoneInfo.curZone.center.y + mapOffset.z);

            var distance = Vector3.Distance(avatar.character.transform.localPosition, nextCenter);

            dangerousZonePSTransform.localPosition = oldCenter + new Vector3(0, 1.2f, 0);
            safetyZonePSTransform.localPosition = nextCenter + new Vector3(0, 1.2f, 0);

            // This is the horizontal direction from the next center toward the player. If the
            // player stands exactly on the center it normalizes to zero, and the light lands on
            // the center.
            var playerPosDir = avatar.character.transform.localPosition - nextCenter;
            playerPosDir.y = 0;
            playerPosDir.Normalize();
            var distWithOffset = distance - 12f;
            // The light sits 12 units short of the player and no farther out than the next radius.
            // With radius 50, a player 40 away gives min(28, 50) = 28, while a player 100 away
            // gives 50, on the boundary.
            var volumeLightPos = nextCenter + playerPosDir * Mathf.Min(distWithOffset, zoneInfo.nextZone.radius);
            // The light's height follows the camera at a fixed 5.2 below it.
            volumeLightPos.y = gameManager.CameraController.camera.transform.position.y + -5.2f;
            volumeLightTransform.localPosition = volumeLightPos;

            foreach (var particleSystem in dangerousZonePS)
            {
                // X and Z scale are set to the diameter. Texture tiling grows at 0.2 per radius
                // unit, so radius 50 gives 10 tiles.
                particleSystem.transform.localScale = new Vector3(zoneInfo.curZone.radius*2f, 1, zoneInfo.curZone.radius*2f);
                var particleSystemRenderer = particleSystem.GetComponent<ParticleSystemRenderer>();
                particleSystemRenderer.material.mainTextureScale = new Vector2(0.2f * zoneInfo.curZone.radius, 1);
                // Calling Play only when stopped lets Update run every frame without restarting
                // the effect.
                if (!particleSystem.isPlaying)
                    particleSystem.Play();
            }

            foreach (var particleSystem in safetyZonePS)
            {
                particleSystem.transform.localScale = new Vector3(zoneInfo.nextZone.radius*2f, 1.7f, zoneInfo.nextZone.radius*2f);
                var particleSystemRenderer = particleSystem.GetComponent<ParticleSystemRenderer>();
                particleSystemRenderer.material.mainTextureScale = new Vector2(0.2f * zoneInfo.nextZone.radius, 1);
                if (!particleSystem.isPlaying)
                    particleSystem.Play();
            }

            // The light shows only when the next zone is wider than 10 and the player is outside
            // it. A radius of 8 stops it wherever the player is.
            if (zoneInfo.nextZone.radius > 10 && distance > zoneInfo.nextZone.radius)
            {
                if (!volumeLightPS.isPlaying)
                    volumeLightPS.Play();
            }
            else
            {
                if (volumeLightPS.isPlaying)
                    volumeLightPS.Stop();
            }

            lineRendererGreen.enabled = true;
            lineRendererRed.enabled = true;

            float angleStep = 2f * Mathf.PI / vertexCount;
            float angle = 0f;
            // Points sit at height 0.2, just above the ground. loop = true closes each circle, so
            // the first point is not repeated.
            for (int i = 0; i < vertexCount; i++)
            {
                var nextPos = new Vector3(zoneInfo.nextZone.radius * Mathf.Cos(angle), 0.2f, zoneInfo.nextZone.radius * Mathf.Sin(angle)) + nextCenter;
                var oldPos = new Vector3(zoneInfo.curZone.radius * Mathf.Cos(angle), 0.2f, zoneInfo.curZone.radius * Mathf.Sin(angle)) + oldCenter;
                linePositionsGreen[i] = nextPos;
                linePositionsRed[i] = oldPos;
                angle += angleStep;
            }

            // Passing the full buffers fills all 125 positions set in the constructor.
            lineRendererGreen.SetPositions(linePositionsGreen);
            lineRendererRed.SetPositions(linePositionsRed);
        }
    }
}
