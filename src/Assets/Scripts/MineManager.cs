/*
 * Runs placed consumables (proximity mines, auto-firing turrets and damage puddles) from placement
 * to removal. SetMine places one locally and AddMine places one known only by its packed id; both
 * take a reusable instance from a per-base-item pool through InstantiateMine and LoadMine, then
 * append it to mines. Update is called every frame and moves each mine through MineState, calling
 * ExplodeMine for blasts and TurretUpdate for shots. DestroyMine returns a mine to its pool at
 * once, or after a fade through minesToFade. Blast damage and explosion times are queued in
 * pendingDamage and pendingMineExplosion, and hits on mines go out through
 * GameManager.RequestMineHit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Client.Game;
using Client.Game.Attributes;
using Client.Game.Items;
using Client.MonoBehaviours;
using UnityEngine;
using ConsumableEffect = Client.Game.Items.ConsumableEffect;

namespace Client.Game
{
    /// <summary>
    /// Holds every live and pooled mine instance, plus the queues other code reads. The constructor
    /// must run before anything else, because it sizes minePool from the item settings.
    /// </summary>
    internal class MineManager
    {
        /// <summary>
        /// Lifecycle stage that Update uses to pick each mine's per-frame behaviour. Every placed
        /// mine starts in Absent; InstantiateMine resets a pooled mine to it.
        /// </summary>
        internal enum MineState
        {
            /// <summary>
            /// Placed but not working yet. A mine is still arming, or a turret is still being built
            /// and shows a progress bar.
            /// </summary>
            Absent,
            Active,   // Ready to explode if someone comes close
            Warning,  // Ready to explode after short time regardless of proximity
            /// <summary>
            /// Turret built and waiting EffectDelay seconds before it fires; its top tilts back
            /// toward rest in the last half second.
            /// </summary>
            Sleeping,
            Turret,   // Turret is active
            /// <summary>
            /// Area that repeats ExplodeMine once per second until EffectDuration runs out.
            /// </summary>
            Puddle,
        }

        /// <summary>
        /// Runtime state of one placed instance, together with the scene objects that LoadMine
        /// found in its prefab. Instances are reused through minePool, so fields set by one
        /// placement can remain when the next one reuses the instance.
        /// </summary>
        internal class Mine
        {
            // id if a mine is made of itemId (10 bits), peerId (12 bits) and number of the mine (10 bits)
            public MineState state;
            /// <summary>
            /// Packed value built in SetMine and decoded in AddMine. Mines are matched across peers
            /// by this value alone.
            /// </summary>
            public int id;
            public int peer;
            /// <summary>
            /// Index into Settings.Instance.itemSettings.Items. It may be a variant item; the pool
            /// is keyed by that entry's baseItem.
            /// </summary>
            public int item;
            /// <summary>
            /// Game time at which the current stage ends. It first holds the arming or build
            /// deadline; a turret's Sleeping stage then moves it forward by EffectDelay.
            /// </summary>
            public float startTime;
            public Transform transform;
            public MeshRenderer[] meshRenderers;
            public GameObject invisibleEffect;
            public GameObject visibleEffect;
            public GameObject activationEffect;
            public GameObject detonationEffect;
            /// <summary>
            /// Time.time value (not game time) before which TurretUpdate will not fire again.
            /// </summary>
            public float nextShotTime;
            public AttributesContainer attributes;
            /// <summary>
            /// Only turrets are given health (50). Update removes a turret once this equals 0.
            /// </summary>
            public int health;
            public bool isVisible;
            public bool visibleInFog;
            public GameObject progressObject;
            public Material progressMaterial;
            public ParticleSystem wave;                 // Turret range circle
            /// <summary>
            /// Seconds left before a mine in minesToFade is hidden and pooled.
            /// </summary>
            public float fadeTimer;
            /// <summary>
            /// Far-future default, so the Warning and Puddle time checks cannot pass before a real
            /// time is assigned. InstantiateMine restores it on reuse.
            /// </summary>
            public float explosionTime = 1000000f;
        }

        /// <summary>
        /// Blast damage queued by ExplodeMine, one entry per non-bot avatar in range. This class
        /// only appends to it.
        /// </summary>
        internal readonly List<PendingDamage> pendingDamage;
        /// <summary>
        /// At most one entry per mine id, holding the earliest announced detonation time (see
        /// AddPendingExplosion).
        /// </summary>
        internal readonly List<PendingExplosion> pendingMineExplosion;
        /// <summary>
        /// Live mines. DestroyMine removes entries by swapping in the last one, so order is not
        /// kept and indices change during Update.
        /// </summary>
        internal readonly List<Mine> mines;
        /// <summary>
        /// Only SetMine adds to this list, so it records just the mines placed on this client.
        /// </summary>
        internal readonly List<Mine> pendingMines;
        readonly GameManager gameManager;
        /// <summary>
        /// Indexed by base item id. Only base items with a Mine, Turret or Puddle effect get a
        /// stack; other slots stay null.
        /// </summary>
        readonly Stack<Mine>[] minePool;

        /// <summary>
        /// Counter ORed into the low bits of ids made by SetMine. It starts at 0 and is
        /// pre-incremented, so the first id uses 1.
        /// </summary>
        int index;

        /// <summary>
        /// One blast hit, from the mine owner (culpritPeer) on one avatar (victimPeer), already
        /// adjusted by the victim's explosive-damage attribute.
        /// </summary>
        internal struct PendingDamage
        {
            public int culpritPeer;
            public int victimPeer;
            public int weaponId;    // id of consumable
            public int damage;
            /// <summary>
            /// True when the consumable carries any buff other than Buffs.BuffType.None.
            /// </summary>
            public bool buffApplied;
        }

        /// <summary>
        /// Detonation time announced when a mine enters Warning.
        /// </summary>
        internal struct PendingExplosion
        {
            public int mineId;
            public float explosionTime;
        }

        /// <summary>
        /// Builds one pool stack per base mine-like item and puts one inactive instance in each, so
        /// the first placement of each kind does not have to load a prefab.
        /// </summary>
        internal MineManager(GameManager gameManager)
        {
            this.gameManager = gameManager;

            // Counting down means the first match is the highest matching index, so the array can
            // be sized once as itemId + 1 and still cover every later, lower match.
            for (int itemId = Settings.Instance.itemSettings.Items.Length - 1; itemId >= 0; itemId--)
            {
                Settings.SpawnChanceSettings item = Settings.Instance.itemSettings.Items[itemId];
                // Only base items (baseItem equals their own index) get a stack; variants share
                // their base item's stack through baseItem.
                if (item.data.slot == SlotType.Consumables && item.baseItem == itemId)
                {
                    ConsumableItemData consumable = (ConsumableItemData)item.data;

                    if (consumable.effect == ConsumableEffect.Mine ||
                        consumable.effect == ConsumableEffect.Turret ||
                        consumable.effect == ConsumableEffect.Puddle)
                    {
                        if (minePool == null) minePool = new Stack<Mine>[itemId + 1];

                        Stack<Mine> mineSubPool = new Stack<Mine>();

                        minePool[itemId] = mineSubPool;

                        Mine mine = LoadMine(item.data);

                        // The preloaded copy stays hidden until InstantiateMine pops it and
                        // activates it.
                        mine.transform.gameObject.SetActive(false);

                        mineSubPool.Push(mine);
                    }
                }
            }

            mines = new List<Mine>();
            pendingDamage = new List<PendingDamage>();
            pendingMineExplosion = new List<PendingExplosion>();
            pendingMines = new List<Mine>();
        }

        /// <summary>
        /// Mines that DestroyMine left visible for their ProjectileFadeTime. They are still in the
        /// scene but no longer in mines.
        /// </summary>
        List<Mine> minesToFade = new List<Mine>(16);

        /// <summary>
        /// Per-frame driver: first ends finished fades, then steps every live mine through its
        /// state, and finally drops mines whose owner is gone.
        /// </summary>
        internal void Update()
        {
            // Iterates backwards so that RemoveAt only shifts entries already visited.
            for (var fadingIndex = minesToFade.Count - 1; fadingIndex >= 0; fadingIndex--)
            {
                var mine = minesToFade[fadingIndex];
                mine.fadeTimer -= Time.deltaTime;

                if (mine.fadeTimer <= 0)
                {
                    mine.activationEffect.gameObject.SetActive(false);
                    mine.detonationEffect.gameObject.SetActive(false);
                    mine.transform.gameObject.SetActive(false);

                    foreach (MeshRenderer mr in mine.meshRenderers)
                        mr.enabled = false;

                    Settings.SpawnChanceSettings item = Settings.Instance.itemSettings.Items[mine.item];
                    // The pool is keyed by base item, matching where InstantiateMine pops from.
                    minePool[item.baseItem].Push(mine);
                    minesToFade.RemoveAt(fadingIndex);
                }
            }

            // Runs backwards because DestroyMine moves the last mine into the current slot; that
            // mine was already handled this frame, so nothing is skipped. Every branch that
            // destroys must then continue, because mineIndex no longer refers to the same mine.
            for (int mineIndex = mines.Count - 1; mineIndex >= 0; mineIndex--)
            {
                var mine = mines[mineIndex];
                var item = Settings.Instance.itemSettings.Items[mine.item];
                var consumable = (ConsumableItemData)item.data;

                switch (mine.state)
                {
                    case MineState.Absent:
                        // A turret shows its build progress until startTime, then goes to Sleeping
                        // for EffectDelay more seconds.
                        if (consumable.effect == ConsumableEffect.Turret)
                        {
                            if (mine.startTime <= gameManager.GameTime)
                            {
                                mine.state = MineState.Sleeping;
                                mine.startTime = gameManager.GameTime + consumable.EffectDelay;
                            }
                            else
                            {
                                // Fraction of build time still remaining, so it falls from 1
                                // toward 0. For example, Time 4 with 1 second left gives 0.25.
                                var progress = (mine.startTime - gameManager.GameTime) / consumable.Time;

                                if (progress > 0 && progress < 1)
                                    mine.progressMaterial.SetFloat("_Progress", progress == 1.0f ? 0.0f : progress);

                                // Splits the remaining fraction into thirds. 0.8 gives 2 and hides
                                // both child objects; 0.5 gives 1 and shows only the first; 0.25
                                // gives 0 and shows both.
                                var lightChannel = (int)(progress * 3);

                                foreach (MeshRenderer mr in mine.meshRenderers)
                                    mr.enabled = true;

                                mine.transform.GetChild(0).localRotation = new Quaternion(0, 0, 0.25881904f, 0.9659258f);
                                mine.transform.GetChild(0).gameObject.SetActive(lightChannel < 2);
                                mine.transform.GetChild(0).GetChild(0).gameObject.SetActive(lightChannel < 1);
                            }
                        }
                        else if (consumable.effect == ConsumableEffect.Puddle)
                        {
                            // Puddles have no arming stage. Setting explosionTime to now makes the
                            // Puddle branch fire its first blast on a later frame.
                            mine.state = MineState.Puddle;
                            mine.startTime = mine.explosionTime = gameManager.GameTime;
                        }
                        else
                        {
                            // Mine arming: the owner always sees the mine. isLocal is true only
                            // for a visible mine that the local player owns, and it picks the
                            // visible model over the invisible one.
                            var isLocal = mine.isVisible && mine.peer == gameManager.AvatarManager.LocalAvatarId;
                            mine.invisibleEffect?.SetActive(!isLocal);
                            mine.visibleEffect?.SetActive(isLocal);


                            foreach (MeshRenderer mr in mine.meshRenderers)
                                mr.enabled = mine.isVisible || mine.peer == gameManager.AvatarManager.LocalAvatarId;

                            mine.activationEffect.SetActive(mine.isVisible || mine.peer == gameManager.AvatarManager.LocalAvatarId);

                            // startTime is placement time plus consumable.Time, so this is the end
                            // of the arming delay.
                            if (mine.startTime <= gameManager.GameTime)
                            {
                                mine.state = MineState.Active;
                            }
                        }
                        break;
                    case MineState.Active:
                        {
                            var isLocal = mine.isVisible && mine.peer == gameManager.AvatarManager.LocalAvatarId;
                            mine.invisibleEffect?.SetActive(!isLocal);
                            mine.visibleEffect?.SetActive(isLocal);

                            foreach (MeshRenderer mr in mine.meshRenderers)
                                mr.enabled = mine.isVisible || mine.peer == gameManager.AvatarManager.LocalAvatarId;

                            mine.activationEffect.SetActive(mine.isVisible || mine.peer == gameManager.AvatarManager.LocalAvatarId);

                            bool avatarDestroyed = false;

                            // Tests every avatar against the mine, except despawned or dead ones
                            // and the owner. The owner is tested only on a frame where Keypad5
                            // goes down.
                            for (int avatarIndex = 0; avatarIndex < gameManager.AvatarManager.avatars.Count; avatarIndex++)
                            {
                                var avatar = gameManager.AvatarManager.avatars[avatarIndex];

                                if (avatar.CurrentState == AvatarController.State.Despawned ||
                                    avatar.Health <= 0 ||
                                    (avatar.id == mine.peer && !Input.GetKeyDown(KeyCode.Keypad5)))
                                    continue;

                                var diff = mine.transform.position - avatar.character.transform.position;
                                var dist2Mine = diff.sqrMagnitude;

                                // The warning radius never exceeds the blast radius, so anyone who
                                // triggers the warning would be inside the blast.
                                var warningRange = Mathf.Min(consumable.EffectRadius, Settings.Instance.mineSettings.warningRange);
                                // Squared distances avoid a square root. Inside detonationRange
                                // the mine blows at once, with no warning delay.
                                if (dist2Mine < Settings.Instance.mineSettings.detonationRange * Settings.Instance.mineSettings.detonationRange)
                                {
                                    // DestroyMine runs first, but the local mine reference stays
                                    // valid for ExplodeMine because the object is only hidden or
                                    // fading.
                                    DestroyMine(mineIndex, true);

                                    avatarDestroyed = true;

                                    ExplodeMine(mine, consumable);

                                    break;
                                }
                                else if (mine.state != MineState.Warning &&
                                         dist2Mine < warningRange * warningRange)
                                {
                                    mine.state = MineState.Warning;
                                    mine.explosionTime = gameManager.GameTime + consumable.EffectDelay;

                                    foreach (MeshRenderer mr in mine.meshRenderers)
                                        mr.enabled = true;

                                    mine.detonationEffect.SetActive(true);
                                    mine.activationEffect.SetActive(false);

                                    // Announces the detonation time under the mine id. A later,
                                    // earlier time for the same id replaces it.
                                    AddPendingExplosion(mine.id, mine.explosionTime);
                                }
                            }

                            // Skips the owner check at the bottom, since mineIndex now refers to
                            // the mine swapped in.
                            if (avatarDestroyed) continue;
                        }
                        break;
                    case MineState.Warning:
                        mine.detonationEffect.SetActive(true);
                        mine.activationEffect.SetActive(false);

                        // Goes off on the timer set when the warning began, whether or not anyone
                        // is still near.
                        if (mine.explosionTime <= gameManager.GameTime)
                        {
                            DestroyMine(mineIndex, true);

                            ExplodeMine(mine, consumable);

                            continue;
                        }
                        break;
                    case MineState.Sleeping:
                        mine.progressObject.SetActive(false);
                        // startTime here is the build end plus EffectDelay, set when the turret
                        // left Absent.
                        if (mine.startTime <= gameManager.GameTime)
                        {
                            mine.state = MineState.Turret;
                        }
                        else
                        {
                            var remain = mine.startTime - gameManager.GameTime;
                            // In the last half second the top eases from the tilted pose back to
                            // rest: remain 0.5 gives lerp factor 1 (full tilt), and 0.25 gives the
                            // halfway pose.
                            if (remain <= 0.5f)
                                mine.transform.GetChild(0).localRotation = Quaternion.Lerp(Quaternion.identity, new Quaternion(0, 0, 0.25881904f, 0.9659258f), remain * 2);
                        }
                        break;
                    case MineState.Turret:
                        mine.wave.gameObject.SetActive(true);
                        // Expiry time. startTime already includes the build and sleep stages, so
                        // EffectDuration counts from when the turret comes online.
                        var t = mine.startTime + consumable.EffectDuration;
                        if (t < gameManager.GameTime || mine.health == 0)
                        {
                            DestroyMine(mineIndex, true);
                            continue;
                        }
                        else if (t - 3 < gameManager.GameTime)
                        {
                            mine.activationEffect.SetActive(false);
                            mine.detonationEffect.SetActive(true);
                        }
                        else
                        {
                            mine.activationEffect.SetActive(true);
                            mine.detonationEffect.SetActive(false);
                        }
                        TurretUpdate(mine);
                        break;
                    case MineState.Puddle:
                        // Expired puddles go with no explosion visual, unlike the other types.
                        if (mine.startTime + consumable.EffectDuration < gameManager.GameTime)
                        {
                            DestroyMine(mineIndex);

                            continue;
                        }
                        else
                        {
                            mine.activationEffect.SetActive(true);

                            // Blasts again each second: every time explosionTime passes, it is
                            // moved 1 second ahead.
                            if (mine.explosionTime < gameManager.GameTime)
                            {
                                ExplodeMine(mine, consumable);

                                mine.explosionTime = gameManager.GameTime + 1f;
                            }
                        }
                        
                        break;
                }

                // Only positive peer ids are checked. A mine is removed if its owner is missing or
                // despawned, or if the owner stopped UsingConsumable while the mine was still
                // Absent, which cancels an unfinished placement.
                if (mine.peer > 0)
                {
                    var avatar = gameManager.AvatarManager.GetAvatar(mine.peer);
                    if (avatar == null || avatar.CurrentState == AvatarController.State.Despawned ||
                        (avatar.CurrentState != AvatarController.State.UsingConsumable && mine.state == MineState.Absent))
                    {
                        DestroyMine(mineIndex);
                        continue;
                    }
                }
            }
        }

        /// <summary>
        /// Queues blast damage for every non-bot avatar within EffectRadius, the owner included,
        /// and hands bots to BotManager.ExplodeBots with the same radius and buff data.
        /// </summary>
        private void ExplodeMine(Mine mine, ConsumableItemData consumable)
        {
            // explosion damages avatars
            for (int avatarIndex = 0; avatarIndex < gameManager.AvatarManager.avatars.Count; avatarIndex++)
            {
                var avatar = gameManager.AvatarManager.avatars[avatarIndex];
                if (avatar.IsBot) continue;
                var diff = (mine.transform.position - avatar.character.transform.position);
                var dist2Mine = diff.sqrMagnitude;
                if (dist2Mine < consumable.EffectRadius * consumable.EffectRadius)
                {
                    // Adds the victim's percentage modifier to the base damage. EffectHealth 80
                    // with +25 gives 80 + 20 = 100; with -150 it gives 80 - 120 = -40, which the
                    // clamp below raises to 0.
                    var bonus = avatar.attributes.GetCalculatedValue(AttributeType.RelativeTakenExplosiveDamageBonus) * 0.01f * (int)consumable.EffectHealth;
                    var damage = consumable.EffectHealth + bonus;
                    damage = Mathf.Clamp(damage, 0, damage);
                    pendingDamage.Add(new PendingDamage
                    {
                        culpritPeer = mine.peer,
                        victimPeer = avatar.id,
                        weaponId = mine.item,
                        damage = (int)damage,
                        buffApplied = consumable.buff != Buffs.BuffType.None
                    });
                }
            }

            // explosion damages bots
            gameManager.BotManager.ExplodeBots(mine.peer, mine.transform.localPosition, consumable.EffectRadius, (int)consumable.EffectHealth, consumable.buff, consumable.buffAmount, consumable.buffPeriod, consumable.buffTicks, consumable.buffMaxAmount);
        }

        /// <summary>
        /// Takes the mine at mineIndex out of mines and either pools it at once or leaves it
        /// showing its detonation effect for ProjectileFadeTime seconds. Callers must not use
        /// mineIndex for the same mine afterwards.
        /// </summary>
        private void DestroyMine(int mineIndex, bool visualEffect = false)
        {
            Mine mine = mines[mineIndex];

            mine.activationEffect.gameObject.SetActive(false);
            mine.detonationEffect.gameObject.SetActive(false);

            Settings.SpawnChanceSettings item = Settings.Instance.itemSettings.Items[mine.item];
            ConsumableItemData consumable = (ConsumableItemData)item.data;

            // The explosion visual and noise appear only when asked for and when there is no fade.
            // A fading mine shows its own detonation effect instead. The last argument is true
            // when the mine is not the local player's.
            if (visualEffect && consumable.ProjectileFadeTime <= 0)
            {
                gameManager.EffectManager.CreateExplosion(mine.transform.localPosition, consumable.EffectRadius, !(mine.peer == gameManager.AvatarManager.LocalAvatarId));
                if (mine.visibleInFog) gameManager.AudibilityManager.AddNoise(AudibilityManager.NoiseType.Explosion, mine.transform.position);
            }

            if (consumable.ProjectileFadeTime > 0)
            {
                mine.detonationEffect.gameObject.SetActive(true);

                foreach (MeshRenderer mr in mine.meshRenderers)
                    mr.enabled = true;

                mine.fadeTimer = consumable.ProjectileFadeTime;
                minesToFade.Add(mine);
            }
            else
            {
                mine.transform.gameObject.SetActive(false);
                minePool[item.baseItem].Push(mine);
            }

            // Swap-remove in constant time: the last mine fills the slot. If mineIndex is the last
            // slot, it copies onto itself and is then removed.
            mines[mineIndex] = mines[mines.Count - 1];
            mines.RemoveAt(mines.Count - 1);
        }

        /// <summary>
        /// Keeps one entry per mine id holding the earliest time. Entry at 5.0, then 4.5 for the
        /// same id, gives 4.5; then 6.0 leaves 4.5.
        /// </summary>
        private void AddPendingExplosion(int mineId, float explosionTime)
        {
            for (int i = 0; i < pendingMineExplosion.Count; ++i)
            {
                if (pendingMineExplosion[i].mineId == mineId)
                {
                    if (pendingMineExplosion[i].explosionTime > explosionTime)
                        pendingMineExplosion[i] = new PendingExplosion { mineId = mineId, explosionTime = explosionTime };

                    return;
                }
            }

            pendingMineExplosion.Add(new PendingExplosion { mineId = mineId, explosionTime = explosionTime });
        }

        /// <summary>
        /// Sizes a turret's range circle. Other effect types return at once. The range is the
        /// WeaponRange attribute plus the owner's item-modifier range when the owner has one, the
        /// same sum TurretUpdate uses for its range limit.
        /// </summary>
        private void SetTurrentRange(Mine mine)
        {
            if (((ConsumableItemData)Settings.Instance.itemSettings.Items[mine.item].data).effect != ConsumableEffect.Turret)
                return;

            var range = mine.attributes.GetCalculatedValue(AttributeType.WeaponRange);
            ItemModifier moreRange = null;

            var avatar = gameManager.AvatarManager.GetAvatar(mine.peer);

            if (avatar != null && avatar.GetItemModifier(mine.item, out moreRange))
                range += moreRange.range;

            mine.wave.transform.localScale = new Vector3(range, range, range);
        }

        /// <summary>
        /// Places a mine for avatarId at position, builds its id and sets its deadline to now plus
        /// consumable.Time. Owners see a green range circle and the build bar; others see a red
        /// one.
        /// </summary>
        internal void SetMine(Vector3 position, int itemId, int avatarId)
        {
            Mine mine = InstantiateMine(itemId);
            ConsumableItemData consumable = (ConsumableItemData)Settings.Instance.itemSettings.Items[itemId].data;

            // Packs the counter in the low bits, avatarId + 10 from bit 10 and itemId from bit 22.
            // The +10 keeps ids down to -10 non-negative. Counter 3, avatar 5, item 7 gives 3 |
            // 15360 | 29360128 = 29375491.
            mine.id = ++index | ((avatarId + 10) << 10) | (itemId << 22);
            mine.startTime = gameManager.GameTime + consumable.Time;
            mine.item = itemId;
            mine.peer = avatarId;
            if (consumable.effect == ConsumableEffect.Turret)
            {
                mine.health = 50;
            }
            mine.transform.localPosition = position;

            // Skill consumables and puddles are visible to everyone; other mines are shown only to
            // their owner until they warn.
            mine.isVisible = consumable.Skill || consumable.effect == ConsumableEffect.Puddle;
            mines.Add(mine);

            pendingMines.Add(mine);

            SetTurrentRange(mine);
            // Only prefabs with a Wave child have one; LoadMine leaves the field null otherwise.
            if ((bool)mine.wave)
            {
                var mainModule = mine.wave.main;

                if (avatarId == gameManager.AvatarManager.LocalAvatarId)
                {
                    mainModule.startColor = new Color(0.0f, 1.0f, 0.0f, 0.2f);
                }
                else
                {
                    mainModule.startColor = new Color(1.0f, 0.0f, 0.0f, 0.2f);
                }

                mine.wave.gameObject.SetActive(false);
                mine.progressObject.SetActive(true);
            }


        }

        /// <summary>
        /// Places a mine announced by id, for example by another peer. A known id is ignored;
        /// otherwise item and peer are read back from the id. The circle is always red and the
        /// build bar hidden, even when the owner is the local player.
        /// </summary>
        internal void AddMine(int mineId, float startTime, Vector3 position)
        {
            for (int i = 0; i < mines.Count; ++i)
                if (mines[i].id == mineId)
                    return;

            var item = mineId >> 22;
            // Reverses the packing in SetMine: 29375491 >> 10 = 28687, & 0xFFF = 15, minus 10
            // gives peer 5; >> 22 gives item 7.
            var peer = ((mineId >> 10) & 0xFFF) - 10;

            Mine mine = InstantiateMine(item);

            mine.id = mineId;
            mine.startTime = startTime;
            mine.item = item;
            mine.peer = peer;
            mine.transform.localPosition = position;

            ConsumableItemData consumable = (ConsumableItemData)Settings.Instance.itemSettings.Items[item].data;
            if (consumable.effect == ConsumableEffect.Turret)
            {
                mine.health = 50;
            }
            mine.isVisible = consumable.Skill || consumable.effect == ConsumableEffect.Puddle;

            mines.Add(mine);

            SetTurrentRange(mine);

            if ((bool)mine.wave)
            {
                var mainModule = mine.wave.main;
                mainModule.startColor = new Color(1.0f, 0.0f, 0.0f, 0.2f);

                mine.wave.gameObject.SetActive(false);
                mine.progressObject.SetActive(false);
            }

            
        }

        /// <summary>
        /// Instantiates the prefab for an item and collects the children that the mine logic
        /// drives. Everything visual starts hidden. The prefab needs an Activation or
        /// Tower/Green_Light child and a Detonation or Tower/Red_Light child, because their
        /// gameObject is read without a null check.
        /// </summary>
        Mine LoadMine(ItemData itemData)
        {
            var resourcePath = "Prefabs/" + itemData.name;

            // Drops everything from the first underscore, so variants share a prefab: a name
            // "Foo_2" loads "Prefabs/Foo".
            int suffix = resourcePath.IndexOf('_');
            if (suffix > 0) resourcePath = resourcePath.Substring(0, suffix);

            ConsumableItemData consumableItemData = itemData as ConsumableItemData; 
            if(consumableItemData != null && consumableItemData.effect == ConsumableEffect.Puddle)
            {
                resourcePath = resourcePath + "_puddle";
            }

            Transform transform = UnityEngine.Object.Instantiate(Resources.Load<Transform>(resourcePath));
            transform.gameObject.name = itemData.name;

            AttributesContainer container = new AttributesContainer();

            // Gives the instance its own attribute set from the item's modifiers, used for turret
            // range, spread, damage and fire rate.
            container.AddModifiers(itemData, 1);

            Transform activationEffect = transform.Find("Activation");

            if (activationEffect == null)
                activationEffect = transform.Find("Tower/Green_Light");

            Transform detonationEffect = transform.Find("Detonation");

            if (detonationEffect == null)
                detonationEffect = transform.Find("Tower/Red_Light");

            GameObject invisibleEffect = null;
            var model = transform.Find("model");
            if (model != null)
            {
                invisibleEffect = model.gameObject;
                var ps = model.GetComponentInChildren<ParticleSystem>()?.GetComponent<ParticleSystemRenderer>()?.material;
                ps?.SetFloat("_Progress", 0.0f);
            }

            GameObject visibleEffect = null;
            var visibleModel = transform.Find("model_visible");
            if (visibleModel != null)
            {
                visibleEffect = visibleModel.gameObject;
            }

            // Reading .material gives this renderer its own material copy, so setting _Progress on
            // one mine does not change the others.
            var progressObject = transform.Find("Progress")?.gameObject;
            Material progressMaterial = null;

            if (progressObject)
            {
                progressMaterial = progressObject.GetComponent<Renderer>().material;
                progressObject.gameObject.SetActive(false);
            }

            var wave = transform.Find("Wave");
            if (wave)
            {
                wave.gameObject.SetActive(false);
            }

            var mine = new Mine
            {
                transform = transform,
                meshRenderers = transform.GetComponentsInChildren<MeshRenderer>(),
                activationEffect = activationEffect.gameObject,
                detonationEffect = detonationEffect.gameObject,
                invisibleEffect = invisibleEffect,
                visibleEffect = visibleEffect,
                progressObject = progressObject,
                progressMaterial = progressMaterial,
                wave = wave?.GetComponent<ParticleSystem>(),
                attributes = container
            };

            mine.activationEffect.SetActive(false);
            mine.detonationEffect.SetActive(false);
            invisibleEffect?.SetActive(false);
            visibleEffect?.SetActive(false);

            return mine;
        }

        /// <summary>
        /// Pops a pooled instance for the item's base id, or loads a new one from the base item's
        /// data if the stack is empty. Only state and explosionTime are reset; callers set id,
        /// timing, owner and position.
        /// </summary>
        Mine InstantiateMine(int itemId)
        {
            int baseItemId = Settings.Instance.itemSettings.Items[itemId].baseItem;
            Stack<Mine> mineSubPool = minePool[baseItemId];
            if (mineSubPool.Count > 0)
            {
                var mine1 = mineSubPool.Pop();

                mine1.transform.gameObject.SetActive(true);
                mine1.state = MineState.Absent;
                mine1.explosionTime = 1000000;
                return mine1;
            }

            ItemData itemData = Settings.Instance.itemSettings.Items[baseItemId].data;
            var mine = LoadMine(itemData);

            return mine;
        }

        /// <summary>
        /// Returns true when hitObject is the root object of a mine not owned by shooterId, so
        /// callers treat the hit as consumed. Only the client whose player is the shooter sends the
        /// hit request.
        /// </summary>
        internal bool ProcessHit(GameObject hitObject, int shooterId, float damage)
        {
            for (int mineIndex = 0; mineIndex < mines.Count; mineIndex++)
            {
                Mine mine = mines[mineIndex];
                if (mine.peer != shooterId &&
                    hitObject.GetInstanceID() == mine.transform.gameObject.GetInstanceID())
                {
                    if (shooterId == gameManager.AvatarManager.LocalAvatarId)
                        gameManager.RequestMineHit(mine.id, shooterId, (int)damage);

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Sends a hit request for every mine whose position lies within radius, the boundary
        /// included, with no check on owner or on which player is local.
        /// </summary>
        internal void Explosion(int shooterId, int damage, Vector3 position, float radius)
        {
            var rr = radius * radius;

            for (int mineIndex = 0; mineIndex < mines.Count; mineIndex++)
            {
                var mine = mines[mineIndex];
                if ((mine.transform.localPosition - position).sqrMagnitude <= rr)
                    gameManager.RequestMineHit(mine.id, shooterId, damage);
            }
        }

        /// <summary>
        /// Fires one turret shot when the cooldown has passed and a target is within range. Damage
        /// is worked out only on the owner's client; the others just play the effects.
        /// </summary>
        void TurretUpdate(Mine mine)
        {

            if (mine.nextShotTime <= Time.time)
            {
                // Looks for a target from one unit above the turret base. With no target the
                // method returns without touching nextShotTime, so the search runs again next
                // frame.
                if (!gameManager.inputManager.BestTargetWithoutCam(mine.transform.position + new Vector3(0, 1, 0), mine.peer, out var localNormal, out var hitPosition,null, true, true))
                    return;

                var range = mine.attributes.GetCalculatedValue(AttributeType.WeaponRange);
                ItemModifier moreRange = null;

                var avatar = gameManager.AvatarManager.GetAvatar(mine.peer);
                if (avatar != null && avatar.GetItemModifier(mine.item, out moreRange))
                    range += moreRange.range;

                if (Vector3.Distance(mine.transform.position, hitPosition) > range) return;

                var weaponTransform = mine.transform.GetChild(0);
                // Flattening the direction turns the gun only around the vertical axis.
                localNormal.y = 0;
                weaponTransform.localRotation = Quaternion.LookRotation(localNormal);

                // Relies on child order in the prefab: the second-to-last child is the muzzle and
                // the last child ejects shells.
                var muzzleFlash = weaponTransform.GetChild(weaponTransform.childCount - 2);
                var audioSource = muzzleFlash.GetComponent<AudioSource>();
                if (audioSource != null && audioSource.gameObject.activeInHierarchy)
                {
                    audioSource.Play();
                }
                var emptyBullets = weaponTransform.GetChild(weaponTransform.childCount - 1);

                gameManager.EffectManager.Emit("Weapons/Minigun/Muzzleflash", muzzleFlash.position, weaponTransform.localRotation);
                gameManager.EffectManager.Emit("Weapons/Minigun/Empty_Bullets", emptyBullets.position, emptyBullets.rotation);

                var fireTransformPos = muzzleFlash.position;

                
                var weaponSpread = mine.attributes.GetCalculatedValue(AttributeType.WeaponSpread);

                Vector3 direction = localNormal.normalized;

                direction = AvatarController.CalculateBulletDirection(direction, weaponSpread);

                Vector3 effectPosition;

                // Starts the ray 1.5 units behind the muzzle along the shot direction and limits
                // it to the turret range.
                if (gameManager.AvatarManager.RaycastAvatarSphere(
                    fireTransformPos - direction * 1.5f,
                    direction, out var rch, out var go, range))
                {
                    effectPosition = rch.point;

                    Vector3 hitPoint = rch.point;
                    Quaternion hitRotation = Quaternion.LookRotation(rch.normal);
                    PhysicMaterial mat = rch.collider.sharedMaterial;
                    gameManager.GameAudioManager.PlayHitSound(mat == null ? null : mat.name, rch.point, false);

                    AvatarController mineOwner = gameManager.AvatarManager.GetAvatar(mine.peer);

                    // Only the owner's client works out damage and hit effects; the others just
                    // see the trace.
                    if (gameManager.AvatarManager.LocalAvatar != null && mineOwner != null &&
                        mineOwner.peerId == gameManager.AvatarManager.LocalAvatar.peerId)
                    {
                        float finalDmg = mine.attributes.GetCalculatedValue(AttributeType.WeaponBulletDamage);
                        // Chance is a percent: 25 means a crit whenever Random.value is at most
                        // 0.25. The modifier is a percent too, so 150 multiplies damage by 1.5.
                        var isCrit = mine.attributes.GetCalculatedValue(AttributeType.CriticalDamageChance) * 0.01f >= UnityEngine.Random.value;
                        if (isCrit)
                            finalDmg *= mine.attributes.GetCalculatedValue(AttributeType.CriticalDamageModifier) * 0.01f;

                        if (gameManager.AvatarManager.CheckHitAvatar(go, mine.peer, mine.item, ref finalDmg, isCrit, out var hitAvatar, false, true))
                        {
                            gameManager.EffectManager.EmitFromPool("Meat", hitPoint, hitRotation);

                            // Only for the damage label. With 40 damage and 25% piercing, 10
                            // bypasses armor and 30 remains. Armor 20 adds the 10 above it, giving
                            // 20; with armor 35 the label shows just 10.
                            float armorPiercing = mine.attributes.GetCalculatedValue(AttributeType.ArmorPiercing) * 0.01f;
                            float penetratingDmg = finalDmg * armorPiercing;
                            float dmgAfterArmorPiercing = finalDmg - penetratingDmg;
                            int dmgByArmor = hitAvatar.Armor;
                            if (dmgAfterArmorPiercing > dmgByArmor) penetratingDmg += dmgAfterArmorPiercing - dmgByArmor;
                                                        
                            if(mine.peer == gameManager.AvatarManager.LocalAvatarId)
                                gameManager.EffectManager.CreateDamageLabel(gameManager.AvatarManager.LocalAvatar.character.transform.position, hitPoint, (int)penetratingDmg, isCrit);
                        }
                        else if (gameManager.VehicleManager.ProcessVehicleHit(rch.collider.gameObject, gameManager.AvatarManager.LocalAvatarId, (int)finalDmg))
                        {
                            gameManager.EffectManager.Emit(EffectManager.EffectType.Dust, hitPoint, hitRotation, 4);
                            gameManager.EffectManager.Emit(EffectManager.EffectType.Concrete, hitPoint, hitRotation, 5);
                        }
                        else if (gameManager.mineManager.ProcessHit(rch.collider.gameObject, gameManager.AvatarManager.LocalAvatarId, (int)finalDmg))
                        {
                            gameManager.EffectManager.Emit(EffectManager.EffectType.Dust, hitPoint, hitRotation, 4);
                            gameManager.EffectManager.Emit(EffectManager.EffectType.Concrete, hitPoint, hitRotation, 5);
                        }
                        else if (mat != null)
                        {
                            gameManager.EffectManager.EmitFromPool(mat.name, rch.point, hitRotation);
                        }
                        else
                        {
                            gameManager.EffectManager.Emit(EffectManager.EffectType.Dust, hitPoint, hitRotation, 4);
                            gameManager.EffectManager.Emit(EffectManager.EffectType.Concrete, hitPoint, hitRotation, 5);
                        }
                    }
                }
                else
                {
                    // A miss draws the trace 40 units out along the shot direction.
                    effectPosition = fireTransformPos + direction * 40;
                }

                var distance = rch.distance;

                gameManager.EffectManager.Emit("Weapons/Minigun/Trace", fireTransformPos, effectPosition, 1, distance);

                // Fire rate is shots per minute: 600 gives a 0.1-second gap. The cooldown is set
                // only after a shot is actually fired.
                mine.nextShotTime = Time.time + 60f / mine.attributes.GetCalculatedValue(AttributeType.WeaponFireRate);
            }
        }
    }
}
