/*
 * Turns noises near the local player into directional markers and shock-wave effects, and records
 * timed sound markers for remote avatars that cannot be seen. AddNoise computes a noise's bearing
 * and arc width from the local avatar and merges it with overlapping markers of the same group.
 * CreateShockWave reuses pooled effect objects. Update, called each frame, expires old noises and
 * sounds and adds sounds for qualifying avatars, using CanBePlaced to keep them apart in space and
 * time.
 */
using Client.MonoBehaviours;
using Client.UI;
using UnityEngine;
using System.Collections.Generic;

namespace Client.Game
{
    internal class AudibilityManager
    {
        /// <summary>
        /// The high nibble of the value groups the types: Explosion and Shot (0, 1) form group 0,
        /// and Crouch and Run (18, 19) form group 1. AddNoise only merges markers within one group.
        /// </summary>
        internal enum NoiseType : byte
        {
            Explosion = 0,
            Shot = 1,
            Crouch = 18,
            Run = 19
        }
        
        internal struct Noise
        {
            public NoiseType type;
            /// <summary>
            /// Bearing in degrees from 0 to 360; arcLength is the marker's width in degrees.
            /// </summary>
            public float angle;
            public float arcLength;
            public float endTime;
        }
        
        internal struct Sound
        {
            public Vector3 position;
            public float endTime;
        }

        public readonly List<Noise> noises = new List<Noise>();
        public readonly List<Sound> sounds;
        private readonly List<GameObject> shockWaves = new List<GameObject>();
        
        private readonly AvatarManager playerManager;
        private readonly GameObject shockWavePrefab;

        internal AudibilityManager(AvatarManager playerManager)
        {
            this.playerManager = playerManager;
            this.sounds = new List<Sound>();
            shockWavePrefab = Resources.Load<GameObject>("Prefabs/Effects/ShockWave");
        }

        /// <summary>
        /// Ignores noises farther than the type's configured distance from the local avatar,
        /// comparing squared distances. The bearing uses Atan2(x, z): a noise along +z is 0° and
        /// along +x is 90°, while along -x gives -90°, which wraps to 270°.
        /// </summary>
        internal void AddNoise(NoiseType noiseType, Vector3 position)
        {
            AvatarController localAvatar = playerManager.LocalAvatar;
            
            if (localAvatar == null) { return; }
            
            float noiseDistance = 0;
            float shockWaveSize = 1;

            switch (noiseType)
            {
                case NoiseType.Explosion:
                    noiseDistance = Settings.Instance.audibilitySettings.explosionNoiseDistance;
                    shockWaveSize = Settings.Instance.audibilitySettings.explosionShockWaveSize;
                    break;
                case NoiseType.Shot:
                    noiseDistance = Settings.Instance.audibilitySettings.shotNoiseDistance;
                    shockWaveSize = Settings.Instance.audibilitySettings.shotShockWaveSize;
                    break;
                case NoiseType.Crouch:
                    noiseDistance = Settings.Instance.audibilitySettings.crouchNoiseDistance;
                    shockWaveSize = Settings.Instance.audibilitySettings.crouchShockWaveSize;
                    break;
                case NoiseType.Run:
                    noiseDistance = Settings.Instance.audibilitySettings.runNoiseDistance;
                    shockWaveSize = Settings.Instance.audibilitySettings.runShockWaveSize;
                    break;
            }

            float distanceSqr = (localAvatar.character.transform.position - position).sqrMagnitude;
            
            if (distanceSqr > noiseDistance * noiseDistance) { return; }
            
            Vector3 toNoise = position - localAvatar.character.transform.position;
            toNoise.y = 0;
            toNoise.Normalize();
           
            float noiseAngle = Mathf.Atan2(toNoise.x, toNoise.z) * Mathf.Rad2Deg;
            
            if(noiseAngle < 0) { noiseAngle += 360; }

            // Closer noises get wider arcs: distance 10 of a 40 maximum gives t = 0.75, three
            // quarters of the way from minArcLength to maxArcLength.
            float maxAngle = GetArcLengthByNoiseDistance(Mathf.Sqrt(distanceSqr), noiseDistance);
            int noiseTypeFlag = (int)noiseType >> 4;

            for (int i = 0; i < noises.Count; i++)
            {
                Noise noise = noises[i];
                
                if ((int)noise.type >> 4 != noiseTypeFlag) { continue; }

                // Arcs overlap when the bearing gap is at most the sum of their half widths:
                // markers at 10° with width 30 and at 35° with width 20 give 25 - 10 - 15 = 0, an
                // overlap. If the existing marker is wider, the new noise and its shock wave are
                // skipped. Otherwise the old marker's endTime becomes 0, so Update drops it once
                // noiseMarkerHideTime has passed.
                if (Mathf.Abs(Mathf.DeltaAngle(noise.angle, noiseAngle)) - maxAngle/2 - noise.arcLength/2 <= 0)
                {
                    if (noise.arcLength > maxAngle) { return; }

                    noise.endTime = 0;
                    noises[i] = noise;
                }
            }

            noises.Add(new Noise()
            {
                angle = noiseAngle,
                arcLength = maxAngle,
                endTime = Time.time + Settings.Instance.audibilitySettings.noiseMarkerVisibleTime,
                type = noiseType
            });

            CreateShockWave(position + new Vector3(0, 0.15f, 0), shockWaveSize);
        }

        /// <summary>
        /// Moves and scales the first inactive pooled shock wave, and instantiates and pools a new
        /// one only when every pooled one is active.
        /// </summary>
        private void CreateShockWave(Vector3 position, float size)
        {
            foreach (GameObject shockWave in shockWaves)
            {
                if (shockWave.activeSelf) { continue; }
                
                shockWave.transform.position = position;
                shockWave.transform.localScale = new Vector3(size, size, size);
                shockWave.SetActive(true);
                    
                return;
            }
                
            GameObject newShockWave = Object.Instantiate(shockWavePrefab);
            newShockWave.transform.position = position;
            newShockWave.transform.localScale = new Vector3(size, size, size);
            newShockWave.SetActive(true);

            shockWaves.Add(newShockWave);
        }

        private static float GetArcLengthByNoiseDistance(float noiseDistance, float maxDistance)
        {
            return Mathf.Lerp(Settings.Instance.audibilitySettings.minArcLength,
                Settings.Instance.audibilitySettings.maxArcLength, 
                1 - noiseDistance / maxDistance);
        }
        
        internal void Update()
        {
            // Noise markers stay for noiseMarkerHideTime after their endTime, while sounds are
            // removed as soon as their endTime passes.
            noises.RemoveAll((Noise s) => s.endTime + Settings.Instance.audibilitySettings.noiseMarkerHideTime < Time.time);
            sounds.RemoveAll((Sound s) => s.endTime < Time.time);

            foreach (AvatarController avatar in playerManager.avatars)
            {
                if (avatar.isLocalAvatar) { continue; }
                if (avatar.CurrentState == AvatarController.State.Dead) { continue; }
                if (avatar.Health <= 0) { continue; }
                if (avatar.buffs[(int)Buffs.BuffType.Invisibility].isActive) { continue; }
                if (avatar.Visible) { continue; }
                // A remote, living avatar without active invisibility qualifies only if it is not
                // seen and not shown on the map, and is either audible or was seen within the last
                // second.
                if (!avatar.Audible && Time.time - avatar.LastVisibleTime >= 1) { continue; }
                if (avatar.VisibleOnMap) { continue; }

                Vector3 position = avatar.character.transform.position;
                float endTime = Time.time + Settings.Instance.audibilitySettings.soundTime;
                
                if (!CanBePlaced(position, endTime)) { continue; }
                
                sounds.Add(new Sound()
                {
                    position = position,
                    endTime = endTime,
                });
            }
        }
        
        /// <summary>
        /// Rejects a sound within minDistanceBetweenSounds of an existing one on the XZ plane when
        /// its end time is less than minTimeBetweenSounds after that sound's end time. Update
        /// computes both end times as the current time plus soundTime, so this equals the time
        /// since the existing sound was added.
        /// </summary>
        private bool CanBePlaced(Vector3 position, float time)
        {
            foreach (Sound soundData in sounds)
            {
                Sound sound = soundData;
                    
                Vector2 distance = new Vector2(position.x - sound.position.x, position.z - sound.position.z);

                if (Vector2.Dot(distance, distance) < 
                    Settings.Instance.audibilitySettings.minDistanceBetweenSounds * 
                    Settings.Instance.audibilitySettings.minDistanceBetweenSounds &&
                    time - sound.endTime < Settings.Instance.audibilitySettings.minTimeBetweenSounds)
                {
                    return false;
                }
            }

            return true;
        }
    }
}
