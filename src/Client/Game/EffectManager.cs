/*
 * Manages the client's visual and audio effects, from one-shot particle bursts to pooled effect
 * prefabs, explosions, pooled buff effects and floating heal or damage-over-time labels. Update
 * must run each frame: it works out a horizontal cull radius from the main camera, and every Emit,
 * EmitFromPool and explosion method compares against it. Update also destroys expired explosions
 * and returns expired pooled effects to their per-name pools. Effects created through Create are
 * taken from or added to effectPools and queued with an end time for Update to collect. Buff
 * effects are instead handed to the caller by PopEffect and must come back through PushEffect.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Client.MonoBehaviours;
using Client.Game.Buffs;

namespace Client.Game
{
    class EffectManager
    {
        /// <summary>
        /// One pool per prefab name. Idle instances wait in pool, and playing ones wait in
        /// activeEffects in creation order. duration is the longest main duration among the
        /// particle systems of the first instance created for that name.
        /// </summary>
        private class EffectPool
        {
            public float duration;
            public Stack<Effect> pool = new Stack<Effect>();
            public Queue<ActiveEffect> activeEffects = new Queue<ActiveEffect>();
        }

        /// <summary>
        /// A playing pooled effect. endTime is the Time.time value after which Update stops it and
        /// returns it to its pool.
        /// </summary>
        private struct ActiveEffect
        {
            public Effect effect;
            public float endTime;
        }

        /// <summary>
        /// Each value before Count names a prefab under Prefabs/Effects loaded by the constructor.
        /// Count only sizes the particleSystems array.
        /// </summary>
        internal enum EffectType
        {
            Tracer,
            Dust,
            Concrete,
            TracerGlow,
            ShieldHit,
            ShieldHitGlow,
            Count,
        }

        /// <summary>
        /// Handle to one instantiated effect prefab: its root transform, every ParticleSystem found
        /// under it, and the AudioSource on the root, which may be null.
        /// </summary>
        public struct Effect
        {
            public Transform transform;
            public ParticleSystem[] particleSystems;
            public AudioSource audioSource;
        }

        private struct ActiveExplosion
        {
            public ExplosionSettings explosion;
            public float endtime;
        }

        /// <summary>
        /// Main camera cached at construction. Every visibility check measures from its position.
        /// </summary>
        Camera camera;
        /// <summary>
        /// tan(fov/2) * aspect * 2, fixed at construction. Update scales it by camera height to get
        /// the cull radius.
        /// </summary>
        float visibilityFactor;
        /// <summary>
        /// Squared horizontal cull radius set by Update. Emits and explosions farther than this in
        /// the XZ plane are skipped.
        /// </summary>
        float visibleRangeSq;
        private const int NamedEffectPoolCount = 32;

        /// <summary>
        /// One shared instance per EffectType, indexed by the enum value.
        /// </summary>
        private ParticleSystem[] particleSystems = new ParticleSystem[(int)EffectType.Count];
        /// <summary>
        /// Index 0 is the template label made in the constructor. GetEffectLabel clones it when
        /// every label is busy.
        /// </summary>
        private List<EffectLabel> effectLabels = new List<EffectLabel>(NamedEffectPoolCount);

        /// <summary>
        /// Round-robin queues of NamedEffectPoolCount separate instances per name, used by
        /// EmitFromPool.
        /// </summary>
        private Dictionary<string, Queue<ParticleSystem>> namedEffectPool = new Dictionary<string, Queue<ParticleSystem>>();
        /// <summary>
        /// A single shared instance per name, stored as its list of particle systems, used by the
        /// string-keyed Emit overloads.
        /// </summary>
        private Dictionary<string, ParticleSystem[]> namedParticleSystems = new Dictionary<string, ParticleSystem[]>(NamedEffectPoolCount);

        /// <summary>
        /// Explosions ordered by spawn time. They all share the same 100 s lifetime, so the head
        /// always expires first.
        /// </summary>
        private Queue<ActiveExplosion> activeExplosions = new Queue<ActiveExplosion>(1);

        private Dictionary<string, EffectPool> effectPools = new Dictionary<string, EffectPool>();

        /// <summary>
        /// Indexed by the byte value of BuffType. An entry stays null when no prefab under
        /// BuffEffects matches that buff name.
        /// </summary>
        private Stack<Effect>[] buffEffectPools = new Stack<Effect>[16];

        public EffectManager()
        {
            // Create pooled effect "objects"
            {
                var effectLabelPrefab = Resources.Load<EffectLabel>(@"Prefabs/Effects/EffectLabel");
                effectLabels.Add(UnityEngine.Object.Instantiate(effectLabelPrefab));
                effectLabels[0].transform.position = new Vector3(0, -1000, 0);
            }
            // Loads each EffectType prefab by its enum name; for example, index 0 loads
            // Prefabs/Effects/Tracer. A missing prefab makes Instantiate fail here at startup.
            for (int i = 0; i < particleSystems.Length; i++)
            {
                var type = ((EffectType)i).ToString();
                var prefab = Resources.Load<ParticleSystem>(@"Prefabs/Effects/" + type);
                var particle = UnityEngine.Object.Instantiate(prefab);
                particle.gameObject.name = type;
                particleSystems[i] = particle;
            }
            
            camera = Camera.main;
            // Example: a 60° field of view gives tan 30° ≈ 0.577. At a 16:9 aspect the result is
            // 0.577 * 1.778 * 2 ≈ 2.05.
            visibilityFactor = Mathf.Tan(camera.fieldOfView * Mathf.Deg2Rad * .5f) * Screen.width / Screen.height * 2f;

            // Prewarms one instance for each buff type that has a prefab. It is left active but
            // stopped, so PopEffect only needs to call Play.
            for (int i = 0; i < buffEffectPools.Length; i++)
            {
                Effect effect = new Effect();
                if (InstantiateEffect(@"BuffEffects/" + ((BuffType)(byte)(i)).ToString(), ref effect))
                {
                    var pool = new Stack<Effect>();
                    pool.Push(effect);
                    buffEffectPools[i] = pool;

                    effect.transform.gameObject.SetActive(true);
                    for (int j = 0; j < effect.particleSystems.Length; j++)
                    {
                        effect.particleSystems[j].Stop();
                    }
                    if (effect.audioSource != null)
                    {
                        effect.audioSource.Stop();
                    }
                }
            }
        }

        /// <summary>
        /// Call every frame before processing effect queue.
        /// </summary>
        internal void Update()
        {
            // camera height / forward.y is the distance along the view ray to the y = 0 plane,
            // negative for a downward-looking camera. Multiplying gives roughly the view width
            // there. Example: with a factor of 2.05, height 50 and forward.y -0.5, the value is
            // -205. Squaring drops the sign, giving 42025, so only points within about 205 units
            // horizontally are treated as visible.
            visibleRangeSq = visibilityFactor * camera.transform.position.y / camera.transform.forward.y;
            visibleRangeSq *= visibleRangeSq;

            // Stops at the first explosion that has not expired. This relies on the queue being
            // ordered by end time.
            while (activeExplosions.Count > 0) {
                var explosion = activeExplosions.Peek();
                if (explosion.endtime > Time.time) {
                    break;
                }
                GameObject.Destroy(explosion.explosion.gameObject);
                explosion.explosion.gameObject.SetActive(false);
                activeExplosions.Dequeue();
            }

            // Each pool is scanned only from its head. An entry with a long override time blocks
            // later, shorter entries in the same pool until it expires itself.
            foreach (var kvp in effectPools)
            {
                var queue = kvp.Value.activeEffects;
                while (queue.Count > 0)
                {
                    var activeEffect = queue.Peek();
                    if (activeEffect.endTime > Time.time)
                    {
                        break;
                    }
                    else
                    {
                        // The instance was destroyed elsewhere, for example together with a parent
                        // it was attached to. It is dropped instead of being pooled again.
                        if (activeEffect.effect.transform == null)
                        {
                            queue.Dequeue();
                            continue;
                        }
                        for (int i = 0; i < activeEffect.effect.particleSystems.Length; i++)
                        {
                            activeEffect.effect.particleSystems[i].Stop();
                        }
                        if (activeEffect.effect.audioSource != null)
                        {
                            activeEffect.effect.audioSource.Stop();
                        }
                        // The instance stays active and keeps its current parent. Only its
                        // particles and audio are stopped, and Create plays it again on reuse.
                        kvp.Value.pool.Push(activeEffect.effect);
                        queue.Dequeue();
                    }
                }
            }
        }

        /// <summary>
        /// Moves the shared instance for this type and emits count particles there. Out-of-range
        /// points emit nothing.
        /// </summary>
        internal void Emit(EffectType effectType, Vector3 position, Quaternion rotation, int count)
        {
            var cameraPosition = camera.transform.position;
            var dx = position.x - cameraPosition.x;
            var dz = position.z - cameraPosition.z;
            if (dx * dx + dz * dz > visibleRangeSq) { return; }
            var particleSystem = particleSystems[(int)effectType];
            particleSystem.transform.SetPositionAndRotation(position, rotation);
            particleSystem.Emit(count);
        }

        /// <summary>
        /// Uses one shared instance per name, created on first use. A prefab missing from Resources
        /// makes Instantiate fail on that first call.
        /// </summary>
        internal void Emit(string name, Vector3 position, Quaternion rotation, int count = 1)
        {
            if (string.IsNullOrEmpty(name)) { return; }
            var cameraPosition = camera.transform.position;
            var dx = position.x - cameraPosition.x;
            var dz = position.z - cameraPosition.z;
            if (dx * dx + dz * dz > visibleRangeSq) { return; }
            ParticleSystem[] particleSystems;
            if (!namedParticleSystems.ContainsKey(name))
            {
                var prefab = Resources.Load<ParticleSystem>(@"Prefabs/Effects/" + name);
                var particle = UnityEngine.Object.Instantiate(prefab);
                particle.gameObject.name = name;
                // GetComponentsInChildren lists the component on the root object first. Index 0 is
                // therefore the root, and moving it carries the child systems along.
                particleSystems = particle.GetComponentsInChildren<ParticleSystem>();
                namedParticleSystems[name] = particleSystems;
            }
            else
            {
                particleSystems = namedParticleSystems[name];
            }
            particleSystems[0].transform.SetPositionAndRotation(position, rotation);
            foreach (var item in particleSystems)
            {
                item.Emit(count);
            }
        }

        /// <summary>
        /// Plays a whole separate instance instead of emitting into a shared one, so several copies
        /// can run at once in different places.
        /// </summary>
        internal void EmitFromPool(string name, Vector3 position, Quaternion rotation)
        {
            if (string.IsNullOrEmpty(name)) { return; }
            var cameraPosition = camera.transform.position;
            var dx = position.x - cameraPosition.x;
            var dz = position.z - cameraPosition.z;
            if (dx * dx + dz * dz > visibleRangeSq) { return; }
            ParticleSystem particleSystem;
            if (!namedEffectPool.ContainsKey(name))
            {
                var prefab = Resources.Load<ParticleSystem>(@"Prefabs/Effects/" + name);
                var queue = new Queue<ParticleSystem>(NamedEffectPoolCount);
                // Prebuilds all 32 instances the first time a name is requested. They are placed
                // at y = -100 and stopped.
                for (int j = 0; j < NamedEffectPoolCount; j++)
                {
                    var instance = UnityEngine.Object.Instantiate(prefab, new Vector3(0, -100, 0), Quaternion.identity);
                    instance.Stop();
                    instance.gameObject.name = name;
                    queue.Enqueue(instance);
                }
                namedEffectPool[name] = queue;
            }
            var q = namedEffectPool[name];
            // Takes the oldest instance and puts it straight back at the tail. The 33rd call for a
            // name restarts the first instance even if it is still playing.
            particleSystem = q.Dequeue();
            particleSystem.transform.SetPositionAndRotation(position, rotation);
            particleSystem.Play();
            q.Enqueue(particleSystem);
        }

        /// <summary>
        /// Emits particles flying from position toward target. It is culled by the camera's
        /// horizontal distance to the line through both points, not by the distance to position.
        /// </summary>
        internal void Emit(EffectType effectType, Vector3 position, Vector3 target, int count, float distance = 0)
        {
            Vector3 cameraPosition = camera.transform.position;
            Vector2 dir = new Vector2(target.x - position.x, target.z - position.z);
            Vector2 dirCam = new Vector2(cameraPosition.x - position.x, cameraPosition.z - position.z);
            // Removes the part of dirCam that runs along dir, leaving the perpendicular offset
            // from the line to the camera. If position and target share the same x and z, the
            // division produces NaN, the comparison below is false, and the emit goes ahead.
            Vector2 cam = dirCam - Vector2.Dot(dir, dirCam) * dir / Vector2.Dot(dir, dir);
            if (cam.sqrMagnitude > visibleRangeSq) { return; }
            var particleSystem = particleSystems[(int)effectType];
            var emitParams = new ParticleSystem.EmitParams();
            emitParams.position = position;
            // Only the constant start speed is read. The particle keeps the prefab's speed and
            // only its direction changes.
            float velocity = particleSystem.main.startSpeed.constant;
            emitParams.velocity = (target - position).normalized * velocity;
            if (distance > 0)
            {
                // Sets the lifetime so particles die on reaching the target. Example: distance 30
                // at speed 60 gives 0.5 s.
                emitParams.startLifetime = distance / velocity;
            }
            particleSystem.Emit(emitParams, count);
        }

        /// <summary>
        /// Writes 1 or 0 into _FogFactor on every renderer material under gameObject that has that
        /// property. Materials without it are left alone.
        /// </summary>
        internal static void SetFogFactor(GameObject gameObject, bool enable)
        {
            foreach (var ps in gameObject.GetComponentsInChildren<ParticleSystem>())
            {
                var psRenderer = ps.GetComponent<ParticleSystemRenderer>();
                if (psRenderer != null)
                {
                    foreach (var material in psRenderer.materials)
                    {
                        if (material.HasProperty("_FogFactor"))
                        {
                            material.SetFloat("_FogFactor", enable ? 1 : 0);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same culling and per-name shared instance as the position-only string Emit. Only the
        /// first particle system emits here, with velocity aimed at the target.
        /// </summary>
        internal void Emit(string name, Vector3 position, Vector3 target, int count, float distance = 0)
        {
            if (string.IsNullOrEmpty(name)) { return; }
            Vector3 cameraPosition = camera.transform.position;
            Vector2 dir = new Vector2(target.x - position.x, target.z - position.z);
            Vector2 dirCam = new Vector2(cameraPosition.x - position.x, cameraPosition.z - position.z);
            Vector2 cam = dirCam - Vector2.Dot(dir, dirCam) * dir / Vector2.Dot(dir, dir);
            if (cam.sqrMagnitude > visibleRangeSq) { return; }
            ParticleSystem[] particleSystems;
            if (!namedParticleSystems.ContainsKey(name))
            {
                var prefab = Resources.Load<ParticleSystem>(@"Prefabs/Effects/" + name);
                var particle = UnityEngine.Object.Instantiate(prefab);
                particle.gameObject.name = name;
                particleSystems = particle.GetComponentsInChildren<ParticleSystem>();
                namedParticleSystems[name] = particleSystems;
            }
            else
            {
                particleSystems = namedParticleSystems[name];
            }
            var emitParams = new ParticleSystem.EmitParams();
            emitParams.position = position;
            float velocity = particleSystems[0].main.startSpeed.constant;
            emitParams.velocity = (target - position).normalized * velocity;
            if (distance > 0)
            {
                emitParams.startLifetime = distance / velocity;
            }
            particleSystems[0].Emit(emitParams, count);
        }

        /// <summary>
        /// Spawns a new explosion prefab each time and queues it for destruction by Update after
        /// 100 s. Nothing is spawned beyond the cull radius.
        /// </summary>
        public void CreateExplosion(Vector3 position, float radius, bool enableFogFactor)
        {
            Vector3 cameraPosition = camera.transform.position;
            var dx = position.x - cameraPosition.x;
            var dz = position.z - cameraPosition.z;
            if (dx * dx + dz * dz > visibleRangeSq) { return; }
            var prefab = Resources.Load<ExplosionSettings>(@"Prefabs/Effects/Explosion");
            var instance = UnityEngine.Object.Instantiate(prefab);
            instance.Initialize();
            SetFogFactor(instance.gameObject, enableFogFactor);
            // The explosion is raised 1.55 units above the given point. The decal is then placed
            // at an absolute height of 3.25.
            instance.transform.position = position + new Vector3(0, 1.55f, 0);
            activeExplosions.Enqueue(new ActiveExplosion
            {
                explosion = instance,
                endtime = Time.time + 100f,
            });
            var decal = instance.transform.Find("Decal");
            var decalPos = decal.position;
            decalPos.y = 3.25f;
            decal.position = decalPos;

            Vector2 camPos = new Vector2(cameraPosition.x, cameraPosition.z);
            Vector2 pos = new Vector2(position.x, position.z);
            var distToCamera = Vector2.Distance(camPos, pos);
            var maxShake = Settings.Instance.cameraSettings.explosionMaxShakeDst;
            // Mathf.Lerp clamps its factor to 0..1, so shake fades linearly to zero at maxShake
            // and stays zero beyond it. Example: with distance 10, maxShake 40 and max power 2,
            // the power is Lerp(2, 0, 0.25) = 1.5.
            var shakePow = Mathf.Lerp(Settings.Instance.cameraSettings.explosionMaxShakePow, 0, distToCamera / maxShake);
            CameraShake.Shake(0.5f, shakePow);
        }

        /// <summary>
        /// Out of view, a cheap variant is chosen at random and no shake is applied. In view, the
        /// full prefab plays and shakes the camera. The spawned object is not tracked here.
        /// </summary>
        public void CreateVehicleExplosion(Vector3 position, Quaternion rotation)
        {
            Vector3 cameraPosition = camera.transform.position;
            var dx = position.x - cameraPosition.x;
            var dz = position.z - cameraPosition.z;
            if (dx * dx + dz * dz > visibleRangeSq) {
                // The integer Random.Range excludes its upper bound, so the result is 0 or 1, an
                // even choice between the two prefabs.
                var prefab1 = Resources.Load<GameObject>(UnityEngine.Random.Range(0, 2) == 0 ?
                    @"Prefabs/Effects/VehicleExplosions/Simple1" :
                    @"Prefabs/Effects/VehicleExplosions/Simple2");
                UnityEngine.Object.Instantiate(prefab1, position, rotation);
                return;
            }
            var prefab2 = Resources.Load<GameObject>(@"Prefabs/Effects/VehicleExplosions/Full");
            UnityEngine.Object.Instantiate(prefab2, position, rotation);

            Vector2 camPos = new Vector2(cameraPosition.x, cameraPosition.z);
            Vector2 pos = new Vector2(position.x, position.z);
            var distToCamera = Vector2.Distance(camPos, pos);
            var maxShake = Settings.Instance.cameraSettings.explosionMaxShakeDst;
            var shakePow = Mathf.Lerp(Settings.Instance.cameraSettings.explosionMaxShakePow, 0, distToCamera / maxShake);
            CameraShake.Shake(0.5f, shakePow);
        }

        /// <summary>
        /// Returns false only when the prefab cannot be loaded. On success, effectInstance holds a
        /// playing, active instance already queued for Update to reclaim.
        /// </summary>
        bool Create(string name, ref Effect effectInstance, float overrideTime)
        {
            EffectPool pool;
            if (effectPools.TryGetValue(name, out pool))
            {
                if (pool.pool.Count > 0)
                {
                    effectInstance = pool.pool.Pop();
                }
                // Instantiates when the pool was empty, leaving the caller's default Effect with a
                // null transform, or when the popped instance has since been destroyed.
                if (effectInstance.transform == null && !InstantiateEffect(name, ref effectInstance))
                {
                    return false;
                }
            }
            else
            {
                if (!InstantiateEffect(name, ref effectInstance))
                {
                    return false;
                }
                pool = new EffectPool();
                effectPools.Add(name, pool);
                // The pool's duration is fixed from the first instance ever created for this name.
                for (int i = 0; i < effectInstance.particleSystems.Length; i++)
                {
                    var main = effectInstance.particleSystems[i].main;
                    if (main.duration > pool.duration)
                    {
                        pool.duration = effectInstance.particleSystems[i].main.duration;
                    }
                }
            }
            effectInstance.transform.gameObject.SetActive(true);
            for (int i = 0; i < effectInstance.particleSystems.Length; i++)
            {
                effectInstance.particleSystems[i].Play();
            }
            if (effectInstance.audioSource != null)
            {
                effectInstance.audioSource.Play();
            }
            pool.activeEffects.Enqueue(new ActiveEffect
            {
                effect = effectInstance,
                endTime = Time.time + (overrideTime < 0 ? pool.duration : overrideTime)
            });
            return true;
        }

        /// <summary>
        /// Attaches the effect at the parent's origin. localPosition is zeroed and SetParent keeps
        /// local values, so the instance sits exactly on the parent.
        /// </summary>
        public bool TryCreateEffect(string name, Transform parent, float overrideTime = -1)
        {
            Effect effectInstance = new Effect();
            if (Create(name, ref effectInstance, overrideTime))
            {
                effectInstance.transform.localPosition = Vector3.zero;
                effectInstance.transform.SetParent(parent, false);
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Throwing wrapper for callers that treat a missing effect prefab as an error.
        /// </summary>
        public void CreateEffect(string name, Transform parent, float overrideTime = -1)
        {
            if (!TryCreateEffect(name, parent, overrideTime))
            {
                throw new NullReferenceException("Can not create effect with name: " + name);
            }
        }

        /// <summary>
        /// A reused instance may still be parented from earlier use. Setting the local position and
        /// then detaching with worldPositionStays false makes the value the world position.
        /// </summary>
        public bool TryCreateEffect(string name, Vector3 position, float overrideTime = -1)
        {
            Effect effectInstance = new Effect();
            if (Create(name, ref effectInstance, overrideTime))
            {
                effectInstance.transform.localPosition = position;
                effectInstance.transform.SetParent(null, false);
                return true;
            }
            else
            {
                return false;
            }
        }

        public void CreateEffect(string name, Vector3 position, float overrideTime = -1)
        {
            if (!TryCreateEffect(name, position, overrideTime))
            {
                throw new NullReferenceException("Can not create effect with name: " + name);
            }
        }

        /// <summary>
        /// Same as the position overload, also applying a world rotation. It always uses the pool
        /// duration.
        /// </summary>
        public bool TryCreateEffect(string name, Vector3 position, Quaternion rotation)
        {
            Effect effectInstance = new Effect();
            if (Create(name, ref effectInstance, -1))
            {
                effectInstance.transform.localPosition = position;
                effectInstance.transform.localRotation = rotation;
                effectInstance.transform.SetParent(null, false);
                return true;
            }
            else
            {
                return false;
            }
        }

        public void CreateEffect(string name, Vector3 position, Quaternion rotation)
        {
            if (!TryCreateEffect(name, position, rotation))
            {
                throw new NullReferenceException("Can not create effect with name: " + name);
            }
        }

        /// <summary>
        /// Hands a buff effect to the caller, who owns it until PushEffect returns it. All outputs
        /// stay null when this buff type had no prefab at construction or the prefab cannot be
        /// loaded.
        /// </summary>
        public void PopEffect(BuffType buffType, out Transform transform, out ParticleSystem[] ps, out AudioSource audioSource)
        {
            transform = null;
            ps = null;
            audioSource = null;
            var pool = buffEffectPools[(byte)buffType];
            if (pool == null)
            {
                return;
            }
            Effect effect = new Effect();
            if (pool.Count > 0 && effect.transform == null)
            {
                effect = pool.Pop();
            }
            if (effect.transform != null)
            {
                for (int i = 0; i < effect.particleSystems.Length; i++)
                {
                    effect.particleSystems[i].Play();
                }
                if (effect.audioSource != null)
                {
                    effect.audioSource.Play();
                }
            }
            else if (InstantiateEffect(@"BuffEffects/" + buffType.ToString(), ref effect))
            {
                effect.transform.gameObject.SetActive(true);
            }
            else
            {
                return;
            }
            transform = effect.transform;
            ps = effect.particleSystems;
            audioSource = effect.audioSource;
            transform.localPosition = Vector3.zero;
            // Detaches the effect so the caller can position or parent it.
            transform.SetParent(null);
        }

        /// <summary>
        /// Stops particles and audio but leaves the object active for the next PopEffect. Only buff
        /// types with a non-null pool from the constructor can be pushed.
        /// </summary>
        public void PushEffect(BuffType buffType, Transform transform, ParticleSystem[] ps, AudioSource audioSource)
        {
            for (int i = 0; i < ps.Length; i++)
            {
                ps[i].Stop();
            }
            if (audioSource != null)
            {
                audioSource.Stop();
            }
            buffEffectPools[(byte)buffType].Push(new Effect
            {
                transform = transform,
                particleSystems = ps,
                audioSource = audioSource
            });
        }

        /// <summary>
        /// Loads a GameObject prefab under Prefabs/Effects. It returns false only when the load
        /// yields nothing, and returns the instance inactive so it stays hidden until Create or a
        /// caller activates it.
        /// </summary>
        bool InstantiateEffect(string name, ref Effect effectInstance)
        {
            var effectPrefab = Resources.Load<GameObject>(@"Prefabs/Effects/" + name);
            if (!effectPrefab)
            {
                return false;
            }
            var instance = UnityEngine.Object.Instantiate(effectPrefab);
            effectInstance = new Effect
            {
                transform = instance.transform,
                particleSystems = instance.GetComponentsInChildren<ParticleSystem>(),
                audioSource = instance.GetComponent<AudioSource>(),
            };
            effectInstance.transform.gameObject.SetActive(false);
            return true;
        }

        public void CreateDamageLabel(Vector3 damageSourcePos, Vector3 victimPos, int damage, bool isCritical)
        {
        }

        public void CreateHealingLabel(Vector3 position, int healingAmount)
        {
            GetEffectLabel().Enable(
                position,
                position,
                healingAmount.ToString(),
                false,
                EffectLabel.Type.Heal);
        }

        public void CreateDotLabel(Vector3 position, int damage)
        {
            GetEffectLabel().Enable(
                position,
                position,
                damage.ToString(),
                false,
                EffectLabel.Type.DOT);
        }

        /// <summary>
        /// Reuses the first inactive label in list order. When all are active it clones the
        /// template at index 0, so the list only grows.
        /// </summary>
        private EffectLabel GetEffectLabel()
        {
            foreach (var effectLabel in this.effectLabels)
            {
                if (!effectLabel.IsActive)
                {
                    return effectLabel;
                }
            }
            this.effectLabels.Add(UnityEngine.Object.Instantiate(effectLabels[0]));
            return effectLabels[effectLabels.Count - 1];
        }
    }
}
