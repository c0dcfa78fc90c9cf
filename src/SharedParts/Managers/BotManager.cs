/*
 * Runs the computer-controlled opponents of a match. Update is the per-frame entry point. It
 * spawns local bots near the local player on a time-paced schedule, takes over remote bots whose
 * updates stop, and then handles each live local bot: it ticks the bot's buffs, runs ProcessAI
 * (perception, looting, DoThink strategy choice and one Do* tactic) and then ProcessBotView, which
 * turns the resulting intent into NavMeshAgent movement, avatar buttons and consumable launches.
 * InitBot picks each new bot's health, weapons and items by elapsed game time. A later phase
 * starts once game time passes 140 s and switches spawning to the zone circle. Damage reaches bots
 * through HitBot and ExplodeBots, which call KillBot when health crosses zero. Shared state
 * includes the bot lists, a shrinking list of stealth bush points, the waypoint and loot-point
 * transforms, and the botPartyStarted flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Client.Game.Attributes;
using Client.Game.Buffs;
using Client.Game.Chest;
using Client.Game.Items;
using Client.Game.Zone;
using Client.Lobby.CharCustomization;
using Client.MonoBehaviours;
using UnityEngine;
using UnityEngine.AI;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace Client.Game
{
    public class BotManager
    {
        internal readonly GameManager gameManager;
        /// <summary>
        /// Avatar ids at or above this value are treated as bots by KillBot. InitBot builds ids as
        /// this offset plus 50 times the local avatar id plus a running instance number, so with
        /// local id 3 the first bots are 350, 351 and 352. DoThink compares bot ids against the
        /// same formula to single out the first three bots.
        /// </summary>
        internal const int BotAvatarIdOffset = 200;

        /// <summary>
        /// Running count of bots made by InitBot. It is post-incremented inside the id expression,
        /// so it already reads 1 after the first bot, and the easy-mode test "below 4" in InitBot
        /// matches the first three bots.
        /// </summary>
        private int botInstanceId;

        /// <summary>
        /// Number of bots Update keeps spawning towards; the spawn loop runs only while
        /// botSpawnedCount is below it.
        /// </summary>
        internal int BotCount;
        private int botSpawnedCount;
        /// <summary>
        /// Incremented once for each entry KillBot appends to botDeathLog, so it changes whenever
        /// that log grows.
        /// </summary>
        internal int BotPacketId;

        /// <summary>
        /// ProcessAI dispatches Retreat, SeekLoot, Chase, AttackMove and Ambush to their Do*
        /// methods. StandBy and Move have no case there, so a bot holding one of them runs no
        /// tactic until DoThink assigns another strategy.
        /// </summary>
        public enum BotStrategy
        {
            SeekLoot,
            Chase,
            AttackMove,
            Retreat,
            Ambush,
            StandBy,
            Move
        }

        public enum BotTemperament
        {
            Agressive,
            Stealth
        }

        /// <summary>
        /// Mutable per-bot state, used for both local and remote bots. ProcessAI and the Do*
        /// methods write intent fields (target, look, fire, offsetVector, consumable, wantSprint,
        /// isSeat), and ProcessBotView reads them in the same frame to drive the agent and the
        /// avatar.
        /// </summary>
        public class BotController
        {
            public BotStrategy strategy;

            public AvatarController avatarController;
            public NavMeshAgent navAgent;
            public string name;

            /// <summary>
            /// Avatar id the bot is engaging, or -1. Set by DoChase and read by ProcessBotView for
            /// melee, firing and projectile aim; DoRetreat clears it.
            /// </summary>
            public int targetId;

            /// <summary>
            /// Current manual-steering velocity; ProcessBotView eases it towards offsetVector times
            /// speed while navEnabled is false.
            /// </summary>
            public Vector3 velocity;
            public float speed;
            public bool fire;
            /// <summary>
            /// Desired facing direction; ProcessBotView rotates the avatar's WishDirection towards
            /// it each frame.
            /// </summary>
            public Vector3 look;
            /// <summary>
            /// Manual movement direction used while navEnabled is false. DoChase sets it to
            /// approach, back off and strafe; DoAmbush zeroes it when crouching.
            /// </summary>
            public Vector3 offsetVector;
            /// <summary>
            /// World position the agent paths to, or the item, chest or loot point the bot is
            /// heading for.
            /// </summary>
            public Vector3 target;

            /// <summary>
            /// Selects the movement mode in ProcessBotView: true follows the NavMeshAgent path,
            /// false moves the agent directly along offsetVector.
            /// </summary>
            public bool navEnabled;

            /// <summary>
            /// Time left during which DoChase only aims and fires without replanning movement;
            /// refilled from GetReactionTime, which gives 0.3 to 0.8 s.
            /// </summary>
            public float reactionTimer;
            /// <summary>
            /// Countdown before a queued consumable may be used; knee state holds it at 2, and
            /// DoThink sets it to 1.5 when it picks Retreat because no fight is chosen.
            /// </summary>
            public float consumableTimer = 3;
            /// <summary>
            /// Item id queued for ProcessBotView to use, -1 for none; cleared after each use, and
            /// later tactic assignments in the same frame overwrite earlier ones.
            /// </summary>
            public int consumable = -1;
            /// <summary>
            /// Seconds spent within 2 m of loot; ProcessAI picks the item up once this reaches 1.5
            /// s.
            /// </summary>
            public float lootTimer;
            /// <summary>
            /// Chest-opening progress. ProcessAI advances it by five times the frame time because
            /// it only runs on one frame in five.
            /// </summary>
            public float chestTimer;
            public float visitTimer;
            /// <summary>
            /// Time until the strafe side flips; ProcessAI refills it with 11 times a reaction
            /// time, which is about 3.3 to 8.8 s.
            /// </summary>
            public float strafeTimer = 4f;
            public bool strafeLeft;
            /// <summary>
            /// Time since the last DoThink. Changes in the situation add to it, negative values
            /// delay the next rethink, and 99 forces one on the next ProcessAI.
            /// </summary>
            public float strategyTimer = 3f;
            /// <summary>
            /// Time since the current tactic last replanned. Each Do* method replans once this
            /// passes its own threshold, and many places set 99 to force a replan on the next
            /// frame.
            /// </summary>
            public float tacticTimer = 3f;
            /// <summary>
            /// Weapon-switch cooldown; a switch is allowed once it drops below zero and then resets
            /// it to 2.
            /// </summary>
            public float switchTimer = 3f;
            /// <summary>
            /// Delay before a new sprint may start; set to 2 when a sprint ends, so sprints are at
            /// least 2 s apart.
            /// </summary>
            public float sprintTimer = 3f;
            /// <summary>
            /// Set once Update has sent a remote bot towards its fallback destination.
            /// </summary>
            public bool goAway;
            /// <summary>
            /// Set once death handling has run, so the chest drop and OnDeath happen only once for
            /// each bot.
            /// </summary>
            public bool deathProcessed;
            public float bravery;
            public bool retreat;

            /// <summary>
            /// Crouch request that ProcessBotView maps to the Seat button. ProcessAI clears it
            /// every frame after DoThink runs, so it stays set only through DoAmbush or an ambush
            /// placement. DoThink picks Ambush when the previous frame left it set.
            /// </summary>
            public bool isSeat;
            public bool wantSprint;
            public bool wantItem;
            /// <summary>
            /// Rolled with a 35% chance in each DoThink; DoChase only closes in to finish a
            /// kneeling target when it is set.
            /// </summary>
            public bool wantFinish;

            /// <summary>
            /// Marks a bot held at a far parked position until Update places it near the local
            /// player; ProcessAI and ProcessBotView return early for it.
            /// </summary>
            public bool surpriseAmbush;

            public Queue<string> botMinds = new Queue<string>(64);

            /// <summary>
            /// Time accumulated per buff slot since the last applied tick, indexed by BuffType
            /// value 0 to 15.
            /// </summary>
            public float[] buffTime = new float[16];

            /// <summary>
            /// Values from the previous ProcessAI. A change in any of these three adds to
            /// strategyTimer, so the bot rethinks sooner.
            /// </summary>
            public float oldHp;
            public int oldDetectedAvatars;
            public int oldAttackingAvatars;

            /// <summary>
            /// Clamped to 0–10 by ProcessAI; it grows while no non-bot avatar is within 35 m and
            /// shrinks otherwise. Before the late phase, Update kills a bot that reaches 10.
            /// </summary>
            public float aloneTimer;

            /// <summary>
            /// Non-bot avatars within 35 m in this frame; the local avatar is removed after the
            /// aloneTimer update.
            /// </summary>
            public List<int> nearAvatars = new List<int>();

            /// <summary>
            /// Key of the loot instance the bot is heading for, or -1. The pickup scan in ProcessAI
            /// runs only while this is set.
            /// </summary>
            public int targetItemIntance = -1;

            /// <summary>
            /// Rebuilt by each ProcessAI. Detected means another living avatar within 25 m; visible
            /// additionally needs a distance under 20 m and a clear Default-layer line at head
            /// height.
            /// </summary>
            public List<int> detectedAvatars  = new List<int>();
            public List<int> visibleAvatars = new List<int>();
            public List<int> detectedItems = new List<int>();
            public List<int> detectedChests = new List<int>();

            /// <summary>
            /// Indices of loot points already reached; ProcessAI keeps only the three most recent,
            /// so older points become eligible again.
            /// </summary>
            public List<int> visitedLootPoints = new List<int>();

            /// <summary>
            /// Time.time of the most recent hit per shooter id, written by HitBot.
            /// </summary>
            internal Dictionary<int, float> lastDamageFrom = new Dictionary<int, float>();

            /// <summary>
            /// Per item id, the time from which that item's cooldown is counted. Entries are set
            /// with a random offset, so bots differ in timing.
            /// </summary>
            public Dictionary<int, float> itemUseTime = new Dictionary<int, float>(16);
        }

        /// <summary>
        /// Bots simulated by this client. The second list holds bots owned by other peers, which
        /// are driven locally only when their updates stop.
        /// </summary>
        internal readonly List<BotController> bots = new List<BotController>(32);
        internal readonly List<BotController> remoteBots = new List<BotController>(32);

        /// <summary>
        /// Kills appended by KillBot while the local avatar is alive.
        /// </summary>
        internal List<BotDeathLog> botDeathLog = new List<BotDeathLog>(16);

        /// <summary>
        /// A single destination shared by every remote bot that Update redirects; each new pick
        /// overwrites it for all of them.
        /// </summary>
        internal Vector3 botFakeTarget = Vector3.zero;

        internal class BotDeathLog
        {
            public int killerId;
            public int victimId;
        }

        /// <summary>
        /// Spawn pacing. Starting at 8, the first spawn attempt comes about 2 s into Update. After
        /// each attempt it drops to 0 for a 10 s gap, or to 7.27 in the late phase for a gap of
        /// about 2.7 s.
        /// </summary>
        private float initTimer = 8f;
        /// <summary>
        /// Gate for pruning bush points near the local player; it is reset to 3 after each pruning.
        /// </summary>
        private float bushPointsCheckTimer = 1f;

        /// <summary>
        /// Reused by GetSpawnPoint so each call fills the same candidate list instead of allocating
        /// a new one.
        /// </summary>
        private List<Vector3> spawnPointsBuffer = new List<Vector3>(128);

        private Transform botWayPoints;
        private Transform botLootPoints;
        /// <summary>
        /// Stealth zones with invisibility enabled, used for ambush placement and hide points.
        /// Entries are removed as the local player comes near or an ambush is placed, and nothing
        /// here adds them back.
        /// </summary>
        private List<StealthAvatarZone> botBushPoints;

        /// <summary>
        /// Default and Vehicle layers; DoChase's strafe sphere casts test against these.
        /// </summary>
        private int collisionMask;

        internal BotManager(GameManager gameManager)
        {
            // Every layer except vehicles, Ignore Raycast, bounding volumes, shields, items and
            // player colliders, so trajectory casts only hit the remaining layers. The field is
            // static but is set here, so CalculatePorabolicTrajectory relies on a BotManager
            // having been constructed.
            trajectoryLayerMask = ~LayerMask.GetMask("Vehicle", "VehicleBody", "Ignore Raycast",
              "Bounding", "Shield", "Item", "Player", "PlayerHitCollider");

            collisionMask = LayerMask.GetMask("Default", "Vehicle");

            // The transform is read straight from the Find result, so the scene must contain both
            // named objects; their children serve as waypoints and loot points.
            botWayPoints = GameObject.Find("BotWayPoints").transform;
            botLootPoints = GameObject.Find("ChestSpawnPoints").transform;
            this.gameManager = gameManager;
            // A snapshot taken at construction, so zones created later are not included.
            botBushPoints = Object.FindObjectsOfType<StealthAvatarZone>().Where(p => p.enableInvisible).ToList();
        }

        /// <summary>
        /// Handles a bot killed by damage; ids below BotAvatarIdOffset are ignored. The death
        /// itself always runs through BotDeath, but the log entry and the BotPacketId increment are
        /// skipped when there is no living local avatar.
        /// </summary>
        internal void KillBot(int killerId, int victimId, int damage = 0)
        {
            if (victimId >= BotAvatarIdOffset)
            {
                BotDeath(killerId, victimId, false, damage);
                if (gameManager.AvatarManager.LocalAvatar == null || gameManager.AvatarManager.LocalAvatar.CurrentState == AvatarController.State.Dead)
                {
                    return;
                }
                botDeathLog.Add(new BotDeathLog() { killerId = killerId, victimId = victimId });
                BotPacketId++;
            }
        }

        /// <summary>
        /// Plays the victim's death with an impulse computed from the killer, the victim and the
        /// damage. With isLocal false it always fires; with isLocal true it skips a victim whose
        /// peerId equals the local avatar id.
        /// </summary>
        internal void BotDeath(int killerId, int victimId, bool isLocal, int damage = 0)
        {
            var victim = gameManager.AvatarManager.GetAvatar(victimId);
            if (victim != null)
            {
                if (!isLocal || victim.peerId != gameManager.AvatarManager.LocalAvatarId)
                {
                    Vector3 impulse = gameManager.GetDeathShotImpulse(gameManager.AvatarManager.GetAvatar(killerId), victim, damage, Vector3.zero);
                    victim.OnDeath(impulse);
                }
            }
        }

        /// <summary>
        /// Builds the name from the match random seed plus the id, so the same seed and id give the
        /// same name. Only the id equal to BotAvatarIdOffset gets an extra local random bump of 0
        /// to 99, so its name does not follow that rule.
        /// </summary>
        internal string PopBotName(int id)
        {
            var rnd = gameManager.random.GetSeed() + (ulong)id;
            if (id == BotAvatarIdOffset)
            {
                rnd += (ulong)Random.Range(0, 100);
            }
            return RandomUserGenerator.GenerateRandomUserName(rnd);
        }

        /// <summary>
        /// Returns the stored name of a local bot, searching from the end of the list. Ids not in
        /// bots, including remote bots, fall back to PopBotName.
        /// </summary>
        internal string GetBotName(int id)
        {
            for (int i = bots.Count - 1; i >= 0; i--)
            {
                if (bots[i].avatarController.id == id)
                {
                    return bots[i].name;
                }
            }
            return PopBotName(id);
        }

        /// <summary>
        /// Compares squared distances to avoid square roots. Iterating from the end keeps the
        /// remaining indices valid while RemoveAt shifts later entries.
        /// </summary>
        private void RemoveBushPointsNear(Vector3 pos, float distance)
        {
            float dist = distance * distance;
            for (int i = botBushPoints.Count - 1; i >= 0; i--)
            {
                if ((botBushPoints[i].transform.position - pos).sqrMagnitude < dist)
                {
                    botBushPoints.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Runs once per frame in a fixed order: spawning and ambush release, culling of lone bots,
        /// remote-bot fallback, then death, buff ticks and AI for each local bot. Spawning needs a
        /// living local avatar; the rest runs regardless.
        /// </summary>
        internal void Update()
        {
            // Keeps counting while the local player is dead, so a spawn attempt can come as soon
            // as the player is alive again.
            initTimer += Time.deltaTime;
            if (gameManager.AvatarManager.LocalAvatar != null && gameManager.AvatarManager.LocalAvatar.CurrentState != AvatarController.State.Dead)
            {
                // Drops bush points within 10 m of the local player so ambushes and hide points
                // are not chosen right next to them.
                if (bushPointsCheckTimer <= 0)
                {
                    Vector3 localPos = gameManager.AvatarManager.LocalAvatar.character.transform.position;
                    RemoveBushPointsNear(localPos, 10f);
                    bushPointsCheckTimer = 3;
                }

                // Runs at most one pass per frame: every pass first resets initTimer below 10, so
                // the loop ends after it unless the pass breaks out earlier.
                while (initTimer > 10 && botSpawnedCount < BotCount)
                {
                    initTimer = 0;

                    // Late phase after 140 s of game time. Spawning ignores the detection schedule
                    // and releases a parked ambush bot before creating new bots around the zone
                    // circle.
                    if (gameManager.GameTime > 140)
                    {
                        if (!botPartyStarted)
                        {
                            botPartyStarted = true;
                        }
                        // The next late-phase attempt comes after 10 − 7.27 = 2.73 s.
                        initTimer = 7.27f;

                        // Releases only the first parked ambush bot found. It appears at a circle
                        // spawn point, crouched and chasing. With strategyTimer at −5 the next
                        // DoThink for Chase comes after 17 s, and with tacticTimer at −5 the first
                        // retarget comes after 8.5 s.
                        bool hasAmbush = false;
                        foreach (var bot in bots)
                        {
                            if (bot.surpriseAmbush)
                            {
                                bot.avatarController.character.transform.position = GetSpawnPoint(true);
                                bot.navAgent.enabled = true;
                                bot.surpriseAmbush = false;
                                bot.strategy = BotStrategy.Chase;
                                bot.strategyTimer = -5f;
                                bot.tacticTimer = -5f;
                                bot.isSeat = true;
                                hasAmbush = true;
                                break;
                            }
                        }
                        if (!hasAmbush)
                        {
                            if (InitBot(true) == null)
                            {
                                Debug.LogError("Cannot spawn a bot!");
                                break;
                            }
                        }
                        continue;
                    }
                    // Early phase: the chance of spawning depends on how far the avatars the local
                    // player has seen fall behind GetDetectedAvatarsCount for the current game
                    // time.
                    var rnd = Random.value;

                    // Expected count minus avatars seen. Example: at 50 s the schedule gives 2;
                    // with one avatar seen the result is 1, which falls into the branch that skips
                    // 75% of the time.
                    int missedCount = GetDetectedAvatarsCount() - gameManager.AvatarManager.LocalAvatar.seenAvatars.Count;
                    // No early spawn once three local bots exist, or when the player has seen two
                    // or more avatars beyond the schedule.
                    if (bots.Count > 2 || missedCount < -1)
                    {
                        break;
                    }
                    // Skip chances by result: −1 skips 10%, 0 skips 25%, 1 skips 75%, and 2 or
                    // more always spawns. Because initTimer was already reset, a skipped attempt
                    // waits another 10 s.
                    if (missedCount < 0)
                    {
                        if (rnd < 0.1f)
                        {
                            break;
                        }
                    }
                    else if (missedCount < 1)
                    {
                        if (rnd < 0.25f)
                        {
                            break;
                        }
                    }
                    else if (missedCount < 2)
                    {
                        if (rnd < 0.75f)
                        {
                            break;
                        }
                    }
                    if (InitBot() == null)
                    {
                        Debug.LogError("Cannot spawn a bot!");
                        break;
                    }
                }
            }
            // Before the late phase, a bot that has had no non-bot avatar within 35 m for 10 s is
            // given lethal damage: half the time a 1000-damage explosion of radius 3 at its
            // position, otherwise a direct 1000-point HitBot. At most one bot is handled per
            // frame.
            if (!botPartyStarted)
            {
                foreach (var bot in bots)
                {
                    if (bot.aloneTimer >= 10)
                    {
                        if (Random.value < 0.5f)
                        {
                            gameManager.mineManager.Explosion(bot.avatarController.id, 1000, bot.avatarController.character.transform.localPosition, 3f);
                        }
                        else
                        {
                            HitBot(bot.avatarController.id, bot.avatarController, 0, 1000, false, false);
                        }
                        break;

                    }
                }
            }

            float T = gameManager.GameTime;

            // Iterates from the end; entries are only skipped or updated here, never removed.
            for (int i = remoteBots.Count - 1; i >= 0; i--)
            {
                var bot = remoteBots[i];

                if (bot.deathProcessed)
                {
                    continue;
                }

                // Updated within the last 3 s and the avatar is alive: the owner drives it, so the
                // local agent stays disabled and nothing else runs for it.
                if (bot.avatarController.lastReceivedTime > T - 3f)
                {
                    var avatar = gameManager.AvatarManager.GetAvatar(bot.avatarController.peerId);
                    if (avatar != null && avatar.Health > 0 && avatar.CurrentState != AvatarController.State.Dead)
                    {
                        if (bot.navAgent != null)
                        {
                            bot.navAgent.enabled = false;
                        }
                        continue;
                    }
                }

                // Silent for more than 15 s: handled once as dead. Its weapons are dropped in a
                // chest, and OnDeath runs if its state is not already Dead.
                if (bot.avatarController.lastReceivedTime < T - 15f)
                {
                    bot.deathProcessed = true;
                    bot.navAgent.enabled = false;

                    CreateBotDeathItems(bot);

                    if (bot.avatarController.CurrentState != AvatarController.State.Dead)
                    {
                        bot.avatarController.OnDeath(Vector3.zero);
                    }
                }
                else
                {
                    // Reached with 3 to 15 s of silence, or with a recent update but a dead
                    // avatar. Scanning from a random waypoint, the first one farther than 50 m
                    // from the bot becomes botFakeTarget; if none qualifies, the previous target
                    // stays.
                    if (!bot.goAway)
                    {
                        int wpCount = botWayPoints.childCount;

                        Vector3 localPos = bot.avatarController.character.transform.position;

                        int wpStart = Random.Range(0, wpCount);
                        for (int i1 = 0; i1 < wpCount; i1++)
                        {
                            int wp = (wpStart + i1) % wpCount;
                            var p = botWayPoints.GetChild(wp).position;
                            if (Vector3.SqrMagnitude(p - localPos) > 50 * 50)
                            {
                                botFakeTarget = p;
                                break;
                            }
                        }
                        bot.navAgent.enabled = true;
                        bot.goAway = true;
                    }
                    // SetDestination needs the agent on the NavMesh or on an off-mesh link;
                    // ProcessBotView then applies the movement to the avatar.
                    if (bot.navAgent.isOnNavMesh || bot.navAgent.isOnOffMeshLink)
                    {
                        bot.navAgent.SetDestination(botFakeTarget);
                        bot.navEnabled = true;
                        ProcessBotView(bot);
                    }
                }
            }

            foreach (var bot in bots)
            {
                if (bot.deathProcessed)
                {
                    continue;
                }

                // Death is detected by health rather than by state, so any path that lowers health
                // to 0 ends up here. navAgent is set to null afterwards, which ProcessBotView
                // checks for.
                if (bot.avatarController.Health <= 0 && !bot.deathProcessed)
                {
                    bot.deathProcessed = true;
                    bot.navAgent.enabled = false;
                    bot.navAgent = null;

                    CreateBotDeathItems(bot);

                    bot.avatarController.OnDeath(Vector3.zero);
                }
                else
                {
                    // Ticks all 16 buff slots on this client for each living local bot.
                    for (int i = 0; i < 16; i++)
                    {
                        var info = bot.avatarController.GetBuffInfo((BuffType)i);
                        if (info.isActive)
                        {
                            if (info.remainingTicks == 0)
                            {
                                info.isActive = false;
                            }

                            // Firing ends an active invisibility buff.
                            if (info.buffType == BuffType.Invisibility && bot.fire)
                            {
                                info.isActive = false;
                            }
                            if (info.isActive)
                            {
                                // Turns the time accumulated for this slot into whole ticks and
                                // keeps the remainder. Example: a period of 0.5 s with 1.2 s
                                // accumulated gives 2 ticks and carries 0.2 s over; the count is
                                // then capped at remainingTicks.
                                int count = 0;
                                bot.buffTime[i] += Time.deltaTime;
                                count = (int)(bot.buffTime[i] / info.period);
                                bot.buffTime[i] -= info.period * count;
                                count = Mathf.Min(count, info.remainingTicks);
                                while (count > 0)
                                {
                                    // Tick count passed to SetBuffDuration below, one less than
                                    // the current value.
                                    int remainingTicks = info.remainingTicks - 1;
                                    count--;

                                    if (info.remainingTicks == 0)
                                    {
                                        info.isActive = false;
                                    }

                                    if (info.buffType == BuffType.Bleed || info.buffType == BuffType.Burn)
                                    {
                                        // Damage over time is capped at health minus 1 before
                                        // modifiers and Weakening, and goes through HitBot with
                                        // the bot as shooter and weapon id −1.
                                        HitBot(bot.avatarController.id, bot.avatarController, -1, Mathf.Min(info.amount, bot.avatarController.Health - 1), false);
                                    }

                                    if (info.buffType == BuffType.KneeStateRegen)
                                    {
                                        // Each regen tick adds kneeStateRegenDoT. On the last
                                        // tick, or once health reaches kneeStateMaxHealth plus the
                                        // magnitude of deathHealth, health is set to
                                        // kneeStateMaxHealth and the bot rises from its knees.
                                        bot.avatarController.Health += (int)Settings.Instance.kneeStateSettings.kneeStateRegenDoT;

                                        int deathHealth = Mathf.Abs(Settings.Instance.kneeStateSettings.deathHealth);
                                        if (remainingTicks == 0 || bot.avatarController.Health >= Settings.Instance.kneeStateSettings.kneeStateMaxHealth + deathHealth)
                                        {
                                            bot.avatarController.Health = Settings.Instance.kneeStateSettings.kneeStateMaxHealth;
                                            bot.avatarController.RiseFromKnees();
                                        }
                                    }

                                    if (info.buffType == BuffType.FinishingAdrenaline)
                                    {
                                        // Heals by the Adrenaline buff's amount, capped at
                                        // MaxHealth.
                                        bot.avatarController.Health += (int)(bot.avatarController.buffs[(int)BuffType.Adrenaline].amount);
                                        bot.avatarController.Health = Mathf.Min(bot.avatarController.Health, bot.avatarController.MaxHealth);
                                    }

                                    if (info.isActive)
                                    {
                                        bot.avatarController.SetBuffDuration(info.buffType, remainingTicks, info.period, info.amount);
                                    }
                                    else
                                    {
                                        info.isActive = false;
                                    }
                                }

                            }
                        }
                        else
                        {
                            info.isActive = false;
                        }
                    }

                    // A stunned bot leaves path-following mode, and ProcessAI and ProcessBotView
                    // do not run for it this frame.
                    if (bot.avatarController.CurrentState == AvatarController.State.Stunned)
                    {
                        if (bot.navAgent != null)
                        {
                            if (bot.navEnabled)
                            {
                                bot.navEnabled = false;
                            }
                        }
                    }
                    else
                    {
                        // Parked ambush bots are placed near a living local avatar, and this is
                        // tried only on every 20th frame.
                        if (bot.surpriseAmbush)
                        {
                            if (gameManager.AvatarManager.LocalAvatar != null && gameManager.AvatarManager.LocalAvatar.CurrentState != AvatarController.State.Dead)
                            {
                                if (Time.frameCount % 20 == 0)
                                {
                                    var localPos = gameManager.AvatarManager.LocalAvatar.character.transform.position;

                                    bool validPosition = true;
                                    // The ambush is only placed when no other avatar is within 15
                                    // m of the local player; the parked bot itself sits far away
                                    // and does not block this.
                                    foreach (var avatar in gameManager.AvatarManager.avatars)
                                    {
                                        if (!avatar.isLocalAvatar)
                                        {
                                            if ((avatar.character.transform.position - localPos).sqrMagnitude < 15 * 15)
                                            {
                                                validPosition = false;
                                                break;
                                            }
                                        }
                                    }

                                    // Uses the first bush point 2 to 10 m from the local player.
                                    // The bot appears there facing the player, crouched and
                                    // chasing, with tacticTimer at 99 so a target is chosen at
                                    // once. Bush points within 30 m are then removed, so later
                                    // placements land elsewhere.
                                    if (validPosition)
                                    {
                                        int bushCount = botBushPoints.Count;
                                        for (int bushIdx = 0; bushIdx < bushCount; bushIdx++)
                                        {
                                            Vector3 point = botBushPoints[bushIdx].transform.position;
                                            Vector3 P = point - localPos;
                                            if (P.sqrMagnitude < 10 * 10 && P.sqrMagnitude > 2f * 2f)
                                            {
                                                P.Normalize();
                                                bot.avatarController.character.transform.position = point;
                                                bot.look = -P;
                                                bot.avatarController.ForceSetLookDirection(bot.look);
                                                bot.navAgent.enabled = true;
                                                bot.surpriseAmbush = false;
                                                bot.strategy = BotStrategy.Chase;
                                                bot.strategyTimer = -5f;
                                                bot.tacticTimer = 99f;
                                                bot.isSeat = true;

                                                RemoveBushPointsNear(point, 30);

                                                break;
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // On the other 19 of every 20 frames the bot is put back at
                                    // the parked position with manual steering off.
                                    bot.navEnabled = false;
                                    bot.avatarController.character.transform.position = new Vector3(800, 0, 800);
                                }
                            }
                        }

                        // During consumable use or a roll the agent is disabled, and tacticTimer
                        // 99 forces a new plan once the action ends.
                        if (bot.avatarController.CurrentState == AvatarController.State.UsingConsumable || bot.avatarController.CurrentState == AvatarController.State.Roll)
                        {
                            bot.navAgent.enabled = false;
                            bot.tacticTimer = 99f;
                        }
                        else
                        {
                            // AI runs before the view so the intent set this frame is applied in
                            // the same frame. The agent stays disabled while parked or
                            // parachuting.
                            bot.navAgent.enabled = !bot.surpriseAmbush && bot.avatarController.CurrentState != AvatarController.State.Parachute;
                            ProcessAI(bot);
                            ProcessBotView(bot);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Asks GameManager for a chest of Player rarity one unit in front of the bot, holding its
        /// primary and secondary weapon ids; an empty slot is passed as returned by PeekItem.
        /// </summary>
        private void CreateBotDeathItems(BotController bot)
        {
            gameManager.RequestChestDrop(Items.Rarity.Player, bot.avatarController.character.transform.position + bot.avatarController.character.transform.forward,
                bot.avatarController.Equipment.PeekItem(EquipmentSlotType.PrimaryWeapon), bot.avatarController.Equipment.PeekItem(EquipmentSlotType.SecondaryWeapon));
        }

        /// <summary>
        /// Applies a bot's intent to the game. It moves the NavMeshAgent along an off-mesh link, by
        /// manual steering or along a path, then sets speed, buttons, sprint, facing and consumable
        /// use. DoRetreat, DoSeekLoot, DoChase and the other Do* methods fill the fields it reads.
        /// The movement and button block only runs while the agent exists and is enabled.
        /// </summary>
        internal void ProcessBotView(BotController bot)
        {
            if (bot.surpriseAmbush)
            {
                return;
            }

            // Local transform simulation is enabled only while parachuting; parachuting or
            // finishing forces a replan afterwards and skips the rest.
            bot.avatarController.IsEnabledLocalTransformSimulation = bot.avatarController.CurrentState == AvatarController.State.Parachute;
            if (bot.avatarController.CurrentState == AvatarController.State.Finishing || bot.avatarController.CurrentState == AvatarController.State.Parachute)
            {
                bot.tacticTimer = 99;
                return;
            }

            if (bot.navAgent != null && bot.navAgent.isActiveAndEnabled)
            {
                // Off-mesh links are traversed by hand because InitBot disables automatic
                // traversal. The bot moves at 1.8 times agent speed and completes the link within
                // about 0.14 m of its end (squared distance 0.02).
                if (bot.navAgent.isOnOffMeshLink)
                {
                    bot.navAgent.isStopped = false;
                    var link = bot.navAgent.currentOffMeshLinkData;
                    Vector3 endPos = link.endPos + Vector3.up * bot.navAgent.baseOffset;
                    bot.navAgent.transform.position = Vector3.MoveTowards(bot.navAgent.transform.position, endPos, bot.navAgent.speed * 1.8f * Time.deltaTime);
                    if ((bot.navAgent.transform.position - endPos).sqrMagnitude < 0.02f)
                    {
                        bot.navAgent.CompleteOffMeshLink();
                    }
                    bot.avatarController.Velocity = (endPos - bot.navAgent.transform.position).normalized * bot.navAgent.speed;
                }
                else if (!bot.navEnabled)
                {
                    // Manual steering changes velocity by at most 4 m/s per second towards
                    // offsetVector times speed. Example: from rest to 6 m/s takes 1.5 s, about
                    // 0.067 m/s per frame at 60 fps. While using a consumable the bot stands
                    // still.
                    Vector3 wishVelocity = bot.offsetVector * bot.speed;
                    Vector3 newVelocity = Vector3.MoveTowards(bot.velocity, wishVelocity, 4f * Time.deltaTime);
                    if (bot.avatarController.CurrentState == AvatarController.State.UsingConsumable)
                    {
                        newVelocity = Vector3.zero;
                    }
                    bot.navAgent.Move(newVelocity * Time.deltaTime);
                    bot.avatarController.Velocity = newVelocity;
                    bot.velocity = newVelocity;
                }
                else
                {
                    if (bot.avatarController.CurrentState == AvatarController.State.UsingConsumable)
                    {
                        bot.navAgent.isStopped = true;
                        bot.avatarController.Velocity = Vector3.zero;
                    }
                    else
                    {
                        // Coming back from manual mode, a stopped agent has its current path
                        // cleared and resumes; the tactic sets a new path.
                        if (bot.navAgent.isOnNavMesh || bot.navAgent.isOnOffMeshLink)
                        {
                            if (bot.navAgent.isStopped)
                            {
                                bot.navAgent.ResetPath();
                                bot.navAgent.isStopped = false;
                            }
                        }
                        bot.avatarController.Velocity = bot.navAgent.velocity;
                    }
                }

                bot.navAgent.speed = bot.speed;
                // Buttons are rebuilt from None every frame, so crouch, melee and fire must be
                // requested again each frame.
                bot.avatarController.Buttons = Buttons.None;

                if (bot.isSeat)
                {
                    bot.avatarController.Buttons |= Buttons.Seat;
                }


                bot.sprintTimer -= Time.deltaTime;

                // Sprinting needs the wish, no pending stamina restore, and stamina above 0.75
                // unless already sprinting. A new sprint also waits for sprintTimer, which ending
                // a sprint sets to 2 s.
                bool sprint = bot.wantSprint && !bot.avatarController.requiredStaminaRestore && (bot.avatarController.stamina > 0.75f || bot.avatarController.IsSprint);


                if (sprint && !bot.avatarController.IsSprint)
                {
                    sprint &= bot.sprintTimer <= 0f;
                }
                else if (!sprint && bot.avatarController.IsSprint)
                {
                    bot.sprintTimer = 2f;
                }

                bot.avatarController.SetSprintForRemoteAvatar(sprint);
                // Cleared every frame and set only while a kneeling target is within 3 m.
                bot.avatarController.CanFinishEnemy = null;
                AvatarController targetAvatar = gameManager.AvatarManager.GetAvatar(bot.targetId);
                if (targetAvatar != null && targetAvatar.character != null)
                {
                    // Within 3 m the bot presses melee instead of fire; without a live target
                    // neither button is pressed, even when fire is set.
                    float dist = (targetAvatar.character.transform.localPosition - bot.avatarController.character.transform.localPosition).magnitude;
                    if (dist < 3f)
                    {
                        if(targetAvatar.CurrentState == AvatarController.State.Knee)
                        {
                            bot.avatarController.CanFinishEnemy = targetAvatar;
                        }
                        bot.avatarController.Buttons |= Buttons.Melee;
                    }
                    else if (bot.fire)
                    {
                        bot.avatarController.Buttons |= Buttons.Fire;
                    }
                }

                // The turn limit is in radians: 180 × deltaTime is 3 rad at 60 fps, so the facing
                // turns almost completely within one frame.
                bot.avatarController.WishDirection = Vector3.RotateTowards(bot.avatarController.WishDirection,
                    bot.look, 180 * Time.deltaTime, 5000).normalized;

                // Knee state holds the countdown at 2, so no consumable is used while kneeling and
                // for 2 s after.
                bot.consumableTimer -= Time.deltaTime;
                if (bot.avatarController.CurrentState == AvatarController.State.Knee)
                {
                    bot.consumableTimer = 2;
                }

                // Use needs the countdown at zero, a queued item, no consumable already in use,
                // health above 20 and the item in the inventory.
                if (bot.consumableTimer <= 0 && bot.consumable != -1 && bot.avatarController.CurrentState != AvatarController.State.UsingConsumable
                    && bot.avatarController.Health > 20 && bot.avatarController.HasItem(bot.consumable))
                {
                    bot.avatarController.chosenConsumable = bot.consumable;
                    var data = (ConsumableItemData)Settings.Instance.itemSettings.Items[bot.avatarController.chosenConsumable].data;

                    // itemUseTime already includes a random offset. Example: a grenade last set to
                    // 97 (use at 100 with offset −3) and a cooldown of 10 becomes usable after
                    // 107.
                    if ((!bot.itemUseTime.ContainsKey(bot.consumable) || bot.itemUseTime[bot.consumable] + data.Cooldown < Time.time))
                    {

                        // Projectiles aim at the target with up to 4 m of random horizontal error,
                        // or 100 m along the facing when there is no target.
                        if (data.Projectile)
                        {
                            Vector3 toVec = bot.avatarController.WishDirection * 100f;
                            if (targetAvatar != null)
                            {
                                Vector2 rndOffset = Random.insideUnitCircle * 4f;
                                toVec = targetAvatar.character.transform.localPosition - bot.avatarController.character.transform.localPosition +
                                        new Vector3(rndOffset.x, 0, rndOffset.y);

                                // In easy mode, against the local player with more than 10 players
                                // alive, a further offset of up to 15 m is added. An x in (−5, 0]
                                // is pushed to −5 and a y in (0, 5) to 5. Rolls and dashes are
                                // excluded.
                                if (gameManager.IsEasyMode && !data.Roll && !data.Dash && targetAvatar.isLocalAvatar && gameManager.alivePlayersCount > 10)
                                {
                                    rndOffset = Random.insideUnitCircle * 15f;
                                    if (rndOffset.x > -5 && rndOffset.x <= 0)
                                    {
                                        rndOffset.x = -5;
                                    }
                                    if (rndOffset.y < 5 && rndOffset.y > 0)
                                    {
                                        rndOffset.y = 5;
                                    }
                                    toVec += new Vector3(rndOffset.x, 0, rndOffset.y);
                                }
                            }
                            // Throw distance is clamped between 1 m and the item's reach;
                            // CalculatePorabolicTrajectory relies on a distance above zero.
                            var distance = toVec.magnitude;
                            distance = Mathf.Clamp(distance, 1f, data.ReachDistance);
                            toVec.Normalize();

                            var trajectory = new GrenadeManager.Trajectory()
                            {
                                direction = toVec,
                                distance = distance,
                                startPosition = bot.avatarController.character.center.position
                            };

                            // Rolls and dashes travel flat from the feet. A 0.5 m sphere cast from
                            // 0.9 m up shortens them to the first obstacle; layer mask 1 selects
                            // only the Default layer.
                            if (data.Roll || data.Dash)
                            {
                                trajectory.startPosition = bot.avatarController.character.transform.position;
                                trajectory.direction = toVec;
                                float distanceGround = data.ReachDistance;
                                const int dashGroundLayers = 1;
                                if (Physics.SphereCast(trajectory.startPosition + new Vector3(0, 0.9f, 0), 0.5f, toVec, out var hit, data.ReachDistance, dashGroundLayers))
                                {
                                    distanceGround = hit.distance;
                                }

                                trajectory.distance = distanceGround;
                                trajectory.a = 0;
                                trajectory.b = 0;
                            }
                            else if (data.target == ConsumableTarget.Point)                                
                            {
                                // Consumables aimed at a point follow an arc that is cut short
                                // where it first hits geometry.
                                trajectory = CalculatePorabolicTrajectory(bot.avatarController.character.transform.localPosition, toVec, distance);
                            }
                            else
                            {
                                // Other projectiles start one unit ahead of the body centre along
                                // the throw direction.
                                trajectory.startPosition += trajectory.direction;
                            }

                            gameManager.grenadeManager.Launch(trajectory, bot.avatarController.chosenConsumable, bot.avatarController.id);

                            bot.avatarController.CancelReloadWeapon();
                            bot.avatarController.CurWeaponType = AvatarController.WeaponType.Consumable;

                            // Rolls and dashes go through Consume, other projectiles through
                            // UseChosenConsumable.
                            if (data.Roll || data.Dash)
                            {                                    
                                gameManager.consumablesManger.Consume(bot.avatarController);
                            }
                            else
                            {
                                gameManager.consumablesManger.UseChosenConsumable(bot.avatarController);
                            }
                        }
                        else
                        {
                            // Non-projectile consumables: self-targeted ones are consumed
                            // directly, except StealthExplosion; point ones are set one unit ahead
                            // along the facing and then used.
                            switch (data.target)
                            {
                                case ConsumableTarget.Self:
                                    if (data.effect == ConsumableEffect.StealthExplosion)
                                    {
                                        gameManager.consumablesManger.UseChosenConsumable(bot.avatarController);
                                    }
                                    else
                                    {
                                        gameManager.consumablesManger.Consume(bot.avatarController);
                                    }
                                    break;
                                case ConsumableTarget.Point:
                                    gameManager.consumablesManger.SetConsumable(bot.avatarController, bot.avatarController.character.transform.localPosition + bot.avatarController.WishDirection);
                                    gameManager.consumablesManger.UseChosenConsumable(bot.avatarController);
                                    break;
                                case ConsumableTarget.Direction:
                                    gameManager.consumablesManger.UseChosenConsumable(bot.avatarController);
                                    break;
                            }
                        }

                        // Rolls get a short random delay of 1 to 4 s and are not taken from the
                        // inventory here. Other items get −3 to 15 s and lose one from the
                        // inventory.
                        if (data.Roll)
                        {
                            bot.itemUseTime[bot.consumable] = Time.time + UnityEngine.Random.Range(1, 4f);
                        }
                        else
                        {
                            bot.itemUseTime[bot.consumable] = Time.time + UnityEngine.Random.Range(-3f, 15f);
                            bot.avatarController.Inventory[bot.consumable]--;
                        }
                        // A 2 s pause follows any use, and the queue is cleared so a tactic must
                        // request the next item.
                        bot.consumableTimer = 2;
                        bot.consumable = -1;
                    }

                }
            }
        }
        private static int trajectoryLayerMask;

        /// <summary>
        /// Builds an arc from a start 1.7 m above startPosition towards a landing point on the
        /// ground. Height along the path is a·l² + b·l, with the apex H0 at least 0.3 × distance
        /// above the start. The arc is tested in nine segments and shortened to the first hit;
        /// distance must be above zero for the divisions below.
        /// </summary>
        internal static GrenadeManager.Trajectory CalculatePorabolicTrajectory(Vector3 startPosition, Vector3 direction, float distance)
        {
            var targetPosition = startPosition + direction * distance;

            // Finds the ground under the nominal landing point by casting down from maxHeight
            // above it over twice maxHeight; without a hit the bottom of that ray is used.
            var ray = new Ray(targetPosition + Vector3.up * Settings.Instance.grenadeSettings.maxHeight,
                              Vector3.down);

            var rayDistance = Settings.Instance.grenadeSettings.maxHeight * 2.0f;
            if (Physics.Raycast(ray, out var hit, rayDistance, trajectoryLayerMask))
            {
                targetPosition = hit.point;
            }
            else
            {
                targetPosition = ray.origin + ray.direction * rayDistance;
            }

            var trajectory = new GrenadeManager.Trajectory {startPosition = startPosition};
            trajectory.startPosition = startPosition + Vector3.up * 1.7f;

            // H is the landing height relative to the raised start; it is negative when landing
            // lower.
            var H = targetPosition.y - trajectory.startPosition.y;

            trajectory.distance = distance;
            // Apex height: H0 = max(0, H) + 0.3 × distance, so it is never below the landing
            // height, which keeps 1 − H/H0 from going negative.
            var H0 = Mathf.Max(0, H) + 0.3f * trajectory.distance;

            // Chosen so the curve reaches height H at the full distance and peaks at H0. Example:
            // distance 10 and H 0 give H0 3, b 1.2 and a −0.12; height at 10 m is −0.12·100 +
            // 1.2·10 = 0, and the peak at 5 m is 3.
            trajectory.b = 2 * H0 * (1 + Mathf.Sqrt(1 - H / H0)) / trajectory.distance;
            trajectory.a = -0.25f * trajectory.b * trajectory.b / H0;

            // 10 samples give 9 segments spaced distance/9 apart, each tested with a linecast
            // against trajectoryLayerMask.
            const int samples = 10;
            float dl = trajectory.distance / (samples - 1);
            Vector3 prevPosition = trajectory.startPosition;
            float l = 0;

            trajectory.direction = direction;

            for (int i = 1; i < samples; ++i)
            {
                l += dl;
                var newPosition = trajectory.startPosition + trajectory.direction * l;
                newPosition.y += (trajectory.a * l + trajectory.b) * l;
                // On a hit the distance becomes the horizontal distance to the hit point, so the
                // projectile lands there.
                if (Physics.Linecast(prevPosition, newPosition, out hit, trajectoryLayerMask))
                {
                    // Use "2D" distance to not obstruct y axis
                    var toHit = hit.point - trajectory.startPosition;
                    toHit.y = 0;
                    trajectory.distance = toHit.magnitude;
                    break;
                }
                prevPosition = newPosition;
            }

            return trajectory;
        }

        /// <summary>
        /// Applies explosion damage and an optional buff to living local bots within radius of
        /// center, except the shooter and bots that are finishing. Damage is subtracted raw,
        /// without modifiers or Weakening. The buff is added even to a bot the blast kills, and
        /// KillBot runs only for the hit that crosses zero.
        /// </summary>
        internal void ExplodeBots(int shooterId, Vector3 center, float radius, int damage, BuffType buffType, float buffAmount, float buffPeriod, int buffTicks, float buffMaxAmount)
        {
            foreach (var bot in bots)
            {
                if (bot.avatarController.Health > 0 && bot.avatarController.CurrentState != AvatarController.State.Dead
                    && bot.avatarController.CurrentState != AvatarController.State.Finishing && bot.avatarController.id != shooterId)
                {
                    float dist = Vector3.Distance(bot.avatarController.character.transform.position, center);
                    if (dist <= radius)
                    {
                        int prevHp = bot.avatarController.Health;
                        bot.avatarController.Health -= damage;
                        if (buffType != BuffType.None)
                        {
                            bot.avatarController.AddBuff(buffType, buffTicks, buffPeriod, buffAmount, buffMaxAmount);
                        }
                        AvatarController avartar = bot.avatarController;
                        if (prevHp > 0 && avartar.Health <= 0)
                        {
                            KillBot(shooterId, avartar.id, damage);
                        }

                    }
                }
            }
        }

        /// <summary>
        /// Removes the first local bot with this id, searching from the end; only when none matches
        /// are remote bots searched.
        /// </summary>
        internal void RemoveBot(int id)
        {
            for (int i = bots.Count - 1; i >= 0; i--)
            {
                if (bots[i].avatarController.id == id)
                {
                    bots.RemoveAt(i);
                    return;
                }
            }
            for (int i = remoteBots.Count - 1; i >= 0; i--)
            {
                if (remoteBots[i].avatarController.id == id)
                {
                    remoteBots.RemoveAt(i);
                    return;
                }
            }
        }
        /// <summary>
        /// 75% of the time returns the base skin for the character type. Otherwise it picks a
        /// random non-default skin from the customization items that lists this type, falling back
        /// to the base skin if there is none.
        /// </summary>
        private string GetRandomSkinName(CharacterType charType)
        {
            string resultSkin = "";
            switch (charType)
            {
                case CharacterType.BigGuy: resultSkin = "BaseBigGuySkin"; break;
                case CharacterType.Scout: resultSkin = "BaseScoutSkin"; break;
                case CharacterType.SpecialForce: resultSkin = "BaseSpecialForceSkin"; break;
                default: resultSkin = "BaseBanditSkin"; break;
            }
            if (Random.value < 0.75f)
            {
                return resultSkin;
            }
            var availableSkins = new List<string>(8);
            foreach (var item in Settings.Instance.charCustomizationItems.items)
            {
                if (item.type == ItemType.Skin && !item.isDefault && item.characterTypes.Contains(charType))
                {
                    availableSkins.Add(item.name);
                }
            }
            if (availableSkins.Count > 0)
            {
                return availableSkins[Random.Range(0, availableSkins.Count)];
            }
            return resultSkin;
        }

        /// <summary>
        /// Creates one local bot at a spawn point. It rolls health and equipment from the current
        /// game time, may place mines, and with 20% may park the bot as a surprise ambush before
        /// the late phase. With aroundCircle true the spawn point comes from the zone circle. Each
        /// call adds to bots and botSpawnedCount.
        /// </summary>
        private BotController InitBot(bool aroundCircle = false)
        {
            float bonusTime = gameManager.GameTime;

            var spawnPoint = GetSpawnPoint(aroundCircle);

            var charValues = Enum.GetValues(typeof(CharacterType));
            // Integer Random.Range excludes its upper bound, and Length − 1 is passed, so the last
            // declared CharacterType is never picked.
            CharacterType charType = (CharacterType)charValues.GetValue(UnityEngine.Random.Range(0, charValues.Length - 1));
            // The bot is owned by the local avatar's peer, which lets HitBot and BotDeath treat it
            // as local.
            var avatar = gameManager.AvatarManager.AddAvatar(BotAvatarIdOffset + 50 * gameManager.AvatarManager.LocalAvatar.id + botInstanceId++, gameManager.AvatarManager.LocalAvatar.id, charType);
            string skin = GetRandomSkinName(charType);
            avatar.SetSkin(skin);
            avatar.IsBot = true;
            avatar.character.transform.position = spawnPoint;
            avatar.OnSpawn();

            // Later spawns may start hurt. Example: at 120 s the factor is 1 minus up to 0.5, so
            // health is 50–100% of max; from 192 s on the clamp can hold it at the 20% floor.
            var randHp = Mathf.Clamp(1 - Random.Range(0, bonusTime / 240f), 0.2f, 1f);
            avatar.Health = (int)(avatar.MaxHealth * randHp);
            // In easy mode the first three bots start at half health.
            if (gameManager.IsEasyMode && botInstanceId < 4)
            {
                avatar.Health = (int)(avatar.MaxHealth * 0.5f);
            }

            var navAgent = avatar.character.GetComponent<NavMeshAgent>();
            navAgent.speed = avatar.GetModifiedVelocityAttribute();
            navAgent.enabled = true;
            // High acceleration and low angular speed; facing comes from WishDirection rather than
            // the agent.
            navAgent.acceleration = 105;
            navAgent.angularSpeed = 10;

            var bot = new BotController()
            {
                avatarController = avatar,
                navAgent = navAgent,
                name = PopBotName(avatar.id),
                look = avatar.character.transform.forward
            };
            bots.Add(bot);

            int KnifeItemId = gameManager.ItemManager.knifeItemId;
            avatar.Inventory[KnifeItemId] = 1;
            avatar.Equipment.EquipItem(KnifeItemId);
            botSpawnedCount++;

            bot.bravery = Random.value;

            bot.navAgent.enabled = true;
            bot.navAgent.isStopped = false;
            // ProcessBotView traverses off-mesh links by hand, so automatic traversal is off.
            bot.navAgent.autoTraverseOffMeshLink = false;

            // Weapon pools by game time, where -1 means an empty slot. Example: above 60 s the
            // rare pool has three weapons and two -1 entries, so 40% of bots get no rare weapon;
            // above 170 s the rare minigun is listed twice, doubling its chance.
            var rareWeapons = new List<int>(8);
            var commonWeapons = new List<int>(8);
            var useTurrets = false;

            if (bonusTime > 170)
            {
                rareWeapons.Add(gameManager.ItemManager.assaultRifleRareItemId);
                rareWeapons.Add(gameManager.ItemManager.crossbowRareItemId);
                rareWeapons.Add(gameManager.ItemManager.sniperEpicItemId);
                rareWeapons.Add(gameManager.ItemManager.sniperRareItemId);
                rareWeapons.Add(-1);
                commonWeapons.Add(gameManager.ItemManager.minigunEpicItemId);
                commonWeapons.Add(gameManager.ItemManager.minigunRareItemId);
                commonWeapons.Add(gameManager.ItemManager.minigunRareItemId);
                commonWeapons.Add(gameManager.ItemManager.shotgunRareItemId);
                commonWeapons.Add(gameManager.ItemManager.shotgunUncommonItemId);
                commonWeapons.Add(gameManager.ItemManager.uziRareItemId);
                commonWeapons.Add(gameManager.ItemManager.uziUncommonItemId);
            }
            else if (bonusTime > 120)
            {
                rareWeapons.Add(gameManager.ItemManager.assaultRifleUncommonItemId);
                rareWeapons.Add(gameManager.ItemManager.crossbowUncommonItemId);
                rareWeapons.Add(gameManager.ItemManager.crossbowItemId);
                rareWeapons.Add(-1);
                rareWeapons.Add(gameManager.ItemManager.assaultRifleItemId);
                rareWeapons.Add(-1);
                commonWeapons.Add(gameManager.ItemManager.shotgunItemId);
                commonWeapons.Add(gameManager.ItemManager.shotgunUncommonItemId);
                commonWeapons.Add(gameManager.ItemManager.uziRareItemId);
                commonWeapons.Add(gameManager.ItemManager.uziUncommonItemId);
                commonWeapons.Add(gameManager.ItemManager.pistolUncommonItemId);
                commonWeapons.Add(-1);
            }
            else if (bonusTime > 60)
            {
                rareWeapons.Add(gameManager.ItemManager.assaultRifleItemId);
                rareWeapons.Add(gameManager.ItemManager.assaultRifleUncommonItemId);
                rareWeapons.Add(gameManager.ItemManager.crossbowItemId);
                rareWeapons.Add(-1);
                rareWeapons.Add(-1);
                commonWeapons.Add(gameManager.ItemManager.shotgunItemId);
                commonWeapons.Add(gameManager.ItemManager.shotgunUncommonItemId);
                commonWeapons.Add(gameManager.ItemManager.uziItemId);
                commonWeapons.Add(gameManager.ItemManager.uziUncommonItemId);
                commonWeapons.Add(gameManager.ItemManager.pistolUncommonItemId);
                commonWeapons.Add(gameManager.ItemManager.pistolItemId);
                commonWeapons.Add(-1);
            }
            else if (bonusTime > 30)
            {
                rareWeapons.Add(gameManager.ItemManager.assaultRifleItemId);
                rareWeapons.Add(-1);
                rareWeapons.Add(-1);
                rareWeapons.Add(-1);
                commonWeapons.Add(gameManager.ItemManager.shotgunItemId);
                commonWeapons.Add(gameManager.ItemManager.uziItemId);
                commonWeapons.Add(gameManager.ItemManager.pistolItemId);
                commonWeapons.Add(-1);
            }
            else
            {
                rareWeapons.Add(-1);
                commonWeapons.Add(-1);
                // Up to 30 s there are no weapons, and half the bots instead parachute in from
                // above the spawn point at full health.
                if (Random.value < 0.5f)
                {
                    useTurrets = true;
                }
            }

            // Grenade and turret cooldowns start at a random point, so bots do not all throw at
            // the same time.
            bot.itemUseTime[gameManager.ItemManager.GrenadeItemId] = Time.time + UnityEngine.Random.Range(-5, 40f);
            bot.itemUseTime[gameManager.ItemManager.TurretItemId] = Time.time + UnityEngine.Random.Range(-5, 40f);

            // Integer range with exclusive max. At 100 s it is Range(−1, 2) + 1, so 0, 1 or 2
            // grenades; before 40 s the result is 0 and no grenade entry is written.
            int grenadesCount = UnityEngine.Random.Range(-1, (int)(bonusTime / 40)) + 1;
            if (grenadesCount > 0)
            {
                bot.avatarController.Inventory[gameManager.ItemManager.GrenadeItemId] = grenadesCount;
            }
            // Five rolls; ProcessBotView does not take rolls from the inventory.
            bot.avatarController.Inventory[gameManager.ItemManager.RollItemId] = 5;


            // Max(0, …) over small integer ranges: turrets are 0 with 60% chance, otherwise 1 or
            // 2. Medkits are 1 with 25% chance. Molotovs are 1 or 2 with one sixth each.
            bot.avatarController.Inventory[gameManager.ItemManager.TurretItemId] = Mathf.Max(0, Random.Range(-2, 3));
            bot.avatarController.Inventory[gameManager.ItemManager.MedkitItemId] = Mathf.Max(0, Random.Range(-2, 2));
            bot.avatarController.Inventory[gameManager.ItemManager.MolotovItemId] = Mathf.Max(0, Random.Range(-3, 3));

            // Past 40 s, at 100 s Range(−1, 5) gives mines with 4 of 6 chance. The mine count is a
            // second roll from the same range, and one mine is placed at the spawn point in the
            // late phase or with 65% otherwise.
            if (bonusTime > 40)
            {
                if (Random.Range(-1, (int)(bonusTime / 20)) > 0)
                {
                    bot.avatarController.Inventory[gameManager.ItemManager.MineItemId] = Random.Range(-1, (int)(bonusTime / 20));
                    if (botPartyStarted || Random.value < 0.65f)
                    {
                        gameManager.mineManager.SetMine(spawnPoint, gameManager.ItemManager.MineItemId, bot.avatarController.id);
                    }
                }
                // In the late phase 75% of bots also place a mine at a circle spawn point, and 35%
                // of those a second one.
                if (botPartyStarted && Random.value < 0.75f)
                {
                    gameManager.mineManager.SetMine(GetSpawnPoint(true), gameManager.ItemManager.MineItemId, bot.avatarController.id);
                    if (Random.value < 0.35f)
                    {
                        gameManager.mineManager.SetMine(GetSpawnPoint(true), gameManager.ItemManager.MineItemId, bot.avatarController.id);
                    }
                }
            }

            // One draw from each pool; a -1 leaves that slot empty.
            var rareWeapon = rareWeapons[UnityEngine.Random.Range(0, rareWeapons.Count)];
            var commonWeapon = commonWeapons[UnityEngine.Random.Range(0, commonWeapons.Count)];

            if (rareWeapon >= 0)
            {
                int prototypeIndex = Settings.Instance.itemSettings.Items[rareWeapon].baseItem;
                // Ammo is stored against the weapon's base item: 2 + floor(t/50) for the rare
                // weapon, so 4 at 100 s.
                avatar.Inventory[prototypeIndex] = 2 + (int)(bonusTime / 50);
                avatar.Equipment.EquipItem(rareWeapon);
            }

            if (commonWeapon >= 0)
            {
                int prototypeIndex = Settings.Instance.itemSettings.Items[commonWeapon].baseItem;
                // The common weapon gets 1 plus 0 to floor(t/50) − 1 ammo, and goes to the
                // secondary slot when a rare primary exists.
                avatar.Inventory[prototypeIndex] = 1 + UnityEngine.Random.Range(0, (int)(bonusTime / 50));
                if (rareWeapon >= 0)
                {
                    avatar.Equipment.EquipItem(commonWeapon, EquipmentSlotType.SecondaryWeapon);
                }
                else
                {
                    avatar.Equipment.EquipItem(commonWeapon);
                }
            }
            // Before the late phase, an armed bot has a 20% chance of becoming a parked ambush
            // bot. It stays parked with nav off and loses its medkits until Update places it.
            if(!botPartyStarted)
            {
                if (rareWeapon >= 0 || commonWeapon >= 0)
                {
                    if(Random.value < 0.2f)
                    {
                        bot.navEnabled = false;
                        bot.offsetVector = Vector3.zero;
                        bot.navAgent.isStopped = true;
                        bot.surpriseAmbush = true;
                        bot.navAgent.enabled = false;
                        bot.avatarController.character.transform.position = new Vector3(800, 0, 800);
                        bot.avatarController.Inventory.Remove(gameManager.ItemManager.MedkitItemId);
                    }
                }
            }
            // Attributes and the active weapon are recalculated after all equipment changes.
            avatar.CalculateAttributes();
            avatar.ResetWeapon(false);

            // The early-game flag from the under-30-s tier: the bot starts 10 m above its spawn
            // point at full health and parachutes, with nav off until it lands.
            if (useTurrets)
            {
                bot.avatarController.Health = bot.avatarController.MaxHealth;
                bot.navEnabled = false;
                bot.navAgent.enabled = false;
                bot.tacticTimer = 99;
                bot.avatarController.character.transform.position = spawnPoint + Vector3.up * 10f;
                bot.avatarController.Parachute();
            }
            return bot;
        }

        /// <summary>
        /// Picks a random waypoint suited for spawning, measured from the local player or, without
        /// one, from the current zone centre. Before the zone starts the centre is the origin and
        /// the radius unlimited. Returns the safe centre when no waypoint qualifies.
        /// </summary>
        private Vector3 GetSpawnPoint(bool aroundCircle)
        {
            var zoneInfo = gameManager.ZoneInfoProcessor.GetZoneInfo(0);

            var safeCenter = new Vector3();
            float safeRadius = float.MaxValue;
            if (zoneInfo.state != ZoneState.Default)
            {
                Vector2 center = zoneInfo.curZone.center;
                safeCenter = new Vector3(gameManager.MapOffset.x + center.x, gameManager.MapOffset.y, gameManager.MapOffset.z + center.y);
                safeRadius = zoneInfo.curZone.radius;
            }

            int wpCount = botWayPoints.childCount;
            Vector3 localPos = safeCenter;
            if (gameManager.AvatarManager.LocalAvatar != null)
            {
                localPos = gameManager.AvatarManager.LocalAvatar.character.transform.position;
            }

            spawnPointsBuffer.Clear();
            float gm = gameManager.GameTime;
            for (int wp = 0; wp < wpCount; wp++)
            {
                var p = botWayPoints.GetChild(wp).position;
                Vector3 T = p - localPos;
                var sqrMagnToPoint = T.sqrMagnitude;
                var distFromSafeZone = (p - safeCenter).magnitude;
                // Circle mode keeps waypoints more than 8 m from the player, inside 80% of the
                // current zone radius and outside 15% of the next zone radius.
                if (aroundCircle)
                {
                    if (sqrMagnToPoint > 8 * 8 && distFromSafeZone < safeRadius * 0.8f && distFromSafeZone > zoneInfo.nextZone.radius * 0.15f)
                    {
                        bool invalidPos = true;
                        // A point must be at least 30 m away or hidden from the player by a
                        // Default-layer obstacle at 1 m height. It is then kept only when no
                        // non-local avatar is within 35 m of it.
                        if (sqrMagnToPoint >= 30 * 30 ||
                            Physics.Linecast(localPos + new Vector3(0, 1, 0), p + new Vector3(0, 1, 0), 1))
                        {

                            foreach (var avatarController in gameManager.AvatarManager.avatars)
                            {
                                if (!avatarController.isLocalAvatar)
                                {
                                    if ((p - avatarController.character.transform.position).magnitude < 35)
                                    {
                                        invalidPos = false;
                                        break;
                                    }
                                }
                            }
                            if (invalidPos)
                            {
                                spawnPointsBuffer.Add(p);
                            }
                        }
                    }
                }
                else if (gm < 25)
                {
                    // In the first 25 s points lie 8–25 m from the player and need open sky:
                    // nothing on the Default layer between 10 m and 0.2 m above them.
                    if (sqrMagnToPoint > 8 * 8 && sqrMagnToPoint < 25 * 25)
                    {
                        if (!Physics.Linecast(p + new Vector3(0, 10, 0), p + new Vector3(0, 0.2f, 0), 1))
                        {
                            spawnPointsBuffer.Add(p);
                        }
                    }
                }
                else if (sqrMagnToPoint > 8 * 8 && sqrMagnToPoint < 60 * 60 && distFromSafeZone < safeRadius)
                {
                    // Otherwise points lie 8–60 m away inside the current zone and, closer than 30
                    // m, must be out of the player's line of sight.
                    if (sqrMagnToPoint >= 30 * 30 ||
                        Physics.Linecast(localPos + new Vector3(0, 1, 0), p + new Vector3(0, 1, 0), 1))
                    {
                        spawnPointsBuffer.Add(p);
                    }
                }
            }
            if (spawnPointsBuffer.Count > 0)
            {
                return spawnPointsBuffer[Random.Range(0, spawnPointsBuffer.Count)];
            }
            return safeCenter;
        }

        /// <summary>
        /// Registers a bot owned by another peer under the given ids. Its agent gets a 0.5 m
        /// stopping distance but stays disabled, because Update only enables it when the owner
        /// stops sending updates.
        /// </summary>
        internal AvatarController InitRemoteBot(int botId, int peerId, CharacterType characterType)
        {
            var avatar = gameManager.AvatarManager.AddAvatar(botId, peerId, characterType);

            string skin = GetRandomSkinName(characterType);
            avatar.SetSkin(skin);

            avatar.IsBot = true;

            avatar.OnSpawn();

            var navAgent = avatar.character.gameObject.GetComponent<NavMeshAgent>();
            navAgent.speed = avatar.GetModifiedVelocityAttribute();
            navAgent.enabled = true;
            navAgent.stoppingDistance = 0.5f;

            var bot = new BotController()
            {
                avatarController = avatar,
                navAgent = navAgent,
                name = PopBotName(botId),
                look = avatar.character.transform.forward
            };
            remoteBots.Add(bot);

            bot.navAgent.enabled = false;


            return avatar;
        }

        /// <summary>
        /// Applies a hit to a bot simulated on this client. It records the shooter, applies weapon
        /// modifiers and Weakening unless told to ignore modifiers, applies buffs only if the bot
        /// survives, and calls KillBot on the hit that takes health from above zero to zero or
        /// below.
        /// </summary>
        internal void HitBot(int shooterId, AvatarController botAvatar, int weaponId, float damage, bool buffApplied, bool ignoreModifiers = false)
        {
            // Only bots whose peerId is the local avatar id, as InitBot registers them, are
            // damaged here.
            if (botAvatar.peerId != gameManager.AvatarManager.LocalAvatarId)
            {
                return;
            }

            // Dead, rolling or dashing bots take no damage.
            if (botAvatar.CurrentState == AvatarController.State.Dead || botAvatar.CurrentState == AvatarController.State.Roll || botAvatar.CurrentState == AvatarController.State.Dash)
            {
                return;
            }

            foreach (var bot in bots)
            {
                if (bot.avatarController == botAvatar)
                {
                    bot.lastDamageFrom[shooterId] = Time.time;
                    break;
                }
            }

            AvatarController avartar = gameManager.AvatarManager.GetAvatar(shooterId);
            int hp = botAvatar.Health;
            if (ignoreModifiers)
            {
                botAvatar.Health -= (int)damage;
            }
            else
            {
                BuffInfo info = botAvatar.buffs[(int)BuffType.Weakening];
                ItemModifier modifier = null;
                if (avartar != null)
                {
                    if (avartar.isLocalAvatar)
                    {
                        // A local shooter gets DeathMark for this bot and weapon.
                        avartar.DeathMark(botAvatar.id, weaponId);
                    }

                    // Modifiers for the weapon scale the damage and then add a flat amount.
                    if (avartar.Modifiers.TryGetValue(weaponId, out modifier))
                    {
                        damage *= modifier.relativeDamage;
                        damage += modifier.damage;
                    }
                }

                // Weakening absorbs damage from its pool. Example: 30 damage with a pool of 12
                // leaves 18 damage and an empty pool, which ends the buff.
                if (info.isActive)
                {
                    float usedPotential = Mathf.Min(damage, info.amount);
                    info.amount -= usedPotential;
                    damage -= usedPotential;
                    if (info.amount == 0)
                    {
                        info.isActive = false;
                    }
                }

                // The fractional part of damage is dropped when subtracting.
                botAvatar.Health -= (int)damage;
                if (botAvatar.Health > 0)
                {
                    if (buffApplied)
                    {
                        Items.ItemData data = Settings.Instance.itemSettings.Items[weaponId].data;
                        botAvatar.AddBuff(data.buff, data.buffTicks, data.buffPeriod, data.buffAmount, data.buffMaxAmount);
                    }
                    if (modifier != null && modifier.buff != BuffType.None)
                    {
                        botAvatar.AddBuff(modifier.buff, modifier.buffTicks, modifier.buffPeriod, modifier.buffAmount, modifier.buffMaxAmount);
                    }
                }
            }

            // The kill is reported once, only for the hit that takes health from above zero to
            // zero or below.
            if (hp > 0 && botAvatar.Health <= 0)
            {
                KillBot(shooterId, botAvatar.id, (int)damage);
            }
        }
        /// <summary>
        /// Expected number of avatars the local player has met by a game time: 0 before 20 s,
        /// rising by one every 20 s to 4 before 100 s, 5 before 130 s, then 6. Update compares it
        /// with the avatars actually seen.
        /// </summary>
        private int GetDetectedAvatarsCount()
        {
            var gt = gameManager.GameTime;
            if (gt < 20)
            {
                return 0;
            }
            if (gt < 40)
            {
                return 1;
            }
            if (gt < 60)
            {
                return 2;
            }
            if (gt < 80)
            {
                return 3;
            }
            if (gt < 100)
            {
                return 4;
            }
            if (gt < 130)
            {
                return 5;
            }
            return 6;
        }

        /// <summary>
        /// Queues a medkit when not in easy mode, no avatar is detected, health is below 75% and at
        /// least one medkit is held.
        /// </summary>
        private void DoMedkitIfNeeded(BotController bot)
        {
            if (!gameManager.IsEasyMode && bot.detectedAvatars.Count == 0 && (float)bot.avatarController.Health / bot.avatarController.MaxHealth < 0.75f &&
                bot.avatarController.Inventory.ContainsKey(gameManager.ItemManager.MedkitItemId) && bot.avatarController.Inventory[gameManager.ItemManager.MedkitItemId] > 0)
            {
                bot.consumable = gameManager.ItemManager.MedkitItemId;
            }
        }

        /// <summary>
        /// Per-frame decision step for one local bot. It rebuilds perception lists, picks up nearby
        /// loot, opens chests, tracks loot points, updates timers, and runs DoThink when
        /// strategyTimer passes its threshold. It then clears the per-frame intent and calls the
        /// tactic for the current strategy. ProcessBotView applies the result afterwards.
        /// </summary>
        private void ProcessAI(BotController bot)
        {
            if (bot.surpriseAmbush)
            {
                return;
            }
            if (bot.avatarController.CurrentState == AvatarController.State.Finishing || bot.avatarController.CurrentState == AvatarController.State.Parachute)
            {
                bot.fire = false;
                return;
            }

            // Speed is refreshed from attributes each frame so buffs and equipment changes apply.
            bot.speed = bot.avatarController.GetModifiedVelocityAttribute();
            bot.navAgent.speed = bot.speed;
            bot.switchTimer -= Time.deltaTime;

            Vector3 pos = bot.avatarController.character.transform.position;

            // Vision
            if (bot.avatarController.CurrentState == AvatarController.State.Finishing)
            {
                return;
            }

            // Perception lists are rebuilt from scratch every frame.
            bot.detectedAvatars.Clear();
            bot.visibleAvatars.Clear();
            int attackingAvatarsCount = 0;
            bot.nearAvatars.Clear();

            foreach (var avatar in gameManager.AvatarManager.avatars)
            {
                if (avatar.CurrentState == AvatarController.State.Dead)
                {
                    continue;
                }

                if (avatar == bot.avatarController)
                {
                    continue;
                } 

                Vector3 vectorToAvatar = avatar.character.transform.position - pos;
                float distToAvatar = vectorToAvatar.magnitude;

                // Only non-bot avatars count as company for aloneTimer.
                if (distToAvatar < 35 && !avatar.IsBot)
                {
                    bot.nearAvatars.Add(avatar.id);
                }

                if (distToAvatar < 25)
                {
                    // An avatar within 25 m counts as attacking when the dot product of the
                    // direction from the bot to it with its look direction is below 0.8.
                    if (Vector3.Dot(vectorToAvatar.normalized, avatar.LookDirection) < 0.8f)
                    {
                        attackingAvatarsCount++;
                    }
                    // Visibility is a Default-layer linecast between the two positions at 1.6 m
                    // height, tested only under 20 m.
                    if (distToAvatar < 20 && !Physics.Linecast(avatar.character.transform.localPosition + new Vector3(0, 1.6f, 0),
                          pos + new Vector3(0, 1.6f, 0), 1))
                    {
                        bot.visibleAvatars.Add(avatar.id);
                    }

                    bot.detectedAvatars.Add(avatar.id);
                }

            }

            // aloneTimer grows while alone and shrinks in company, clamped to 0–10 below; the
            // local avatar counts as company before it is removed from nearAvatars.
            if (bot.nearAvatars.Count == 0)
            {
                bot.aloneTimer += Time.deltaTime;
            }
            else
            {
                bot.aloneTimer -= Time.deltaTime;
            }
            bot.nearAvatars.Remove(gameManager.AvatarManager.LocalAvatarId);
            bot.aloneTimer = Mathf.Clamp(bot.aloneTimer, 0, 10);

            bool gotItem = false;
            // wantItem is cleared just before the test, so the scan runs only while
            // targetItemIntance is 0 or more. It then checks every loot instance within 2 m, not
            // only the targeted one.
            bot.wantItem = false;
            if (bot.targetItemIntance >= 0 || bot.wantItem)
            {
                foreach (var itemInstance in gameManager.LootManager.items)
                {
                    var toItem = itemInstance.Value.gameObject.transform.position - pos;
                    var distToItem = toItem.magnitude;

                    if (distToItem <= 2)
                    {
                        gotItem = true;
                        bot.lootTimer += Time.deltaTime;
                        // Pickup needs 1.5 s within 2 m of an item.
                        if (bot.lootTimer >= 1.5f)
                        {
                            // Weapons go into an empty primary slot first, then an empty secondary
                            // slot. Both add ammo for the base item, or set it to 3 if none is
                            // held.
                            if (itemInstance.Value.itemData is WeaponItemData)
                            {
                                int primaryWeaponId = bot.avatarController.Equipment.PeekItem(EquipmentSlotType.PrimaryWeapon);
                                int secondaryWeaponId = bot.avatarController.Equipment.PeekItem(EquipmentSlotType.SecondaryWeapon);
                                int prototypeIndex = -1;
                                int prototypeSecondaryIndex = -1;

                                if (primaryWeaponId >= 0)
                                {
                                    prototypeIndex = Settings.Instance.itemSettings.Items[primaryWeaponId].baseItem;
                                }
                                if (secondaryWeaponId >= 0)
                                {
                                    prototypeSecondaryIndex = Settings.Instance.itemSettings.Items[secondaryWeaponId].baseItem;
                                }                                

                                var newItemPrototypeIndex = Settings.Instance.itemSettings.Items[itemInstance.Value.itemId].baseItem;
                                if (primaryWeaponId < 0)
                                {
                                    if (bot.avatarController.HasItem(newItemPrototypeIndex))
                                    {
                                        bot.avatarController.Inventory[newItemPrototypeIndex]++;
                                    }
                                    else
                                    {
                                        bot.avatarController.Inventory[newItemPrototypeIndex] = 3;
                                    }
                                    bot.avatarController.Equipment.EquipItem(itemInstance.Value.itemId);
                                    bot.avatarController.CalculateAttributes();
                                    bot.avatarController.ResetWeapon(false);
                                    gameManager.LootManager.RemoveLootInstance(itemInstance.Key);

                                    bot.targetItemIntance = -1;
                                    bot.tacticTimer = 99;
                                    bot.wantItem = false;
                                    break;
                                }
                                else if (secondaryWeaponId < 0)
                                {
                                    if (bot.avatarController.HasItem(newItemPrototypeIndex))
                                    {
                                        bot.avatarController.Inventory[newItemPrototypeIndex]++;
                                    }
                                    else
                                    {
                                        bot.avatarController.Inventory[newItemPrototypeIndex] = 3;
                                    }
                                    bot.avatarController.Equipment.EquipItem(itemInstance.Value.itemId, EquipmentSlotType.SecondaryWeapon);
                                    bot.avatarController.CalculateAttributes();
                                    bot.avatarController.ResetWeapon(false);
                                    gameManager.LootManager.RemoveLootInstance(itemInstance.Key);
                                    bot.targetItemIntance = -1;
                                    bot.tacticTimer = 99;
                                    bot.wantItem = false;
                                    break;
                                }
                                else if (newItemPrototypeIndex == prototypeIndex || newItemPrototypeIndex == prototypeSecondaryIndex)
                                {
                                    if (bot.avatarController.HasItem(newItemPrototypeIndex))
                                    {
                                        bot.avatarController.Inventory[newItemPrototypeIndex]++;
                                    }
                                    else
                                    {
                                        bot.avatarController.Inventory[newItemPrototypeIndex] = 3;
                                    }
                                    gameManager.LootManager.RemoveLootInstance(itemInstance.Key);
                                    break;
                                }
                                else
                                {
                                    bot.targetItemIntance = -1;
                                    bot.tacticTimer = 99;
                                    bot.wantItem = false;
                                }
                            }
                            else
                            {
                                // Non-weapon loot sets the count for that item id to 3.
                                bot.wantItem = false;
                                bot.avatarController.Inventory[itemInstance.Value.itemId] = 3;
                                gameManager.LootManager.RemoveLootInstance(itemInstance.Key);
                                bot.targetItemIntance = -1;
                                bot.tacticTimer = 99;
                                break;
                            }
                        }
                    }
                }
            }
            // Pickup progress resets whenever no item is within 2 m.
            if (!gotItem)
            {
                bot.lootTimer = 0;
            }

            // Chest and loot-point checks run on one frame in five, staggered by bot id so bots
            // take turns.
            int localAvatarModulo = bot.avatarController.id % 5;
            if (Time.frameCount % 5 == localAvatarModulo)
            {
                int chestId = -1;
                foreach (var chest in gameManager.ChestManager.chests)
                {
                    var toChest = chest.Value.chestBox.transform.position - pos;
                    var distToChest = toChest.magnitude;

                    if (distToChest < Settings.Instance.chestLootSettings.openDistance)
                    {
                        chestId = chest.Key;
                        break;
                    }
                }

                if (chestId >= 0)
                {
                    // Time is scaled by 5 to make up for running one frame in five. The chest
                    // opens at 80% of openTime, with a 30% chance to queue a mine there.
                    bot.chestTimer += Time.deltaTime * 5;
                    if (bot.chestTimer >= Settings.Instance.chestLootSettings.openTime * 0.8f)
                    {
                        if (Random.value < 0.3f)
                        {
                            bot.consumable = gameManager.ItemManager.MineItemId;
                        }
                        gameManager.ChestManager.UnpackChest(chestId);
                        bot.tacticTimer = 99;
                    }
                }
                else
                {
                    bot.chestTimer = 0;
                }
                // Before the late phase, reaching an unvisited loot point within 1.5 m with no
                // chest in range marks it visited and forces a replan.
                if (!botPartyStarted)
                {
                    int locationsCount = botLootPoints.childCount;
                    bool nearLootPoint = false;
                    for (int i = 0; i < locationsCount; i++)
                    {
                        if (bot.visitedLootPoints.Contains(i))
                        {
                            continue;
                        }
                        if ((botLootPoints.GetChild(i).position - pos).magnitude < 1.5f)
                        {
                            nearLootPoint = true;
                            if (chestId < 0)
                            {
                                bot.visitedLootPoints.Add(i);
                                bot.tacticTimer = 99;
                            }
                        }
                    }

                    // Keeps only the three most recent visits, so a bot eventually cycles back to
                    // older points.
                    while (bot.visitedLootPoints.Count > 3)
                    {
                        bot.visitedLootPoints.RemoveAt(0);
                    }

                    if (nearLootPoint)
                    {
                        bot.visitTimer += Time.deltaTime * 5;
                    }
                    else
                    {
                        bot.visitTimer = 0;
                    }
                }
            }

            // Flips strafe direction every 3.3–8.8 s.
            bot.strafeTimer -= Time.deltaTime;
            if (bot.strafeTimer < 0)
            {
                bot.strafeTimer = GetReactionTime() * 11;
                bot.strafeLeft = !bot.strafeLeft;
            }

            // Changes bring the next rethink closer: +0.75 s for a change in attacking avatars,
            // +1.5 s for detected avatars, +1.65 s for crossing a 20-point health band.
            if (bot.oldAttackingAvatars != attackingAvatarsCount)
            {
                bot.strategyTimer += 0.75f;
            }
            if (bot.oldDetectedAvatars != bot.detectedAvatars.Count)
            {
                bot.strategyTimer += 1.5f;
            }
            // Health bands are 20 wide; example: dropping from 65 to 58 changes band 3 to band 2
            // and adds 1.65 s.
            if (Mathf.FloorToInt(bot.oldHp / 20f) != Mathf.FloorToInt(bot.avatarController.Health / 20))
            {
                bot.strategyTimer += 1.65f;
            }
            bot.oldAttackingAvatars = attackingAvatarsCount;
            bot.oldDetectedAvatars = bot.detectedAvatars.Count;
            bot.oldHp = bot.avatarController.Health;

            // A kneeling bot always retreats and does not rethink.
            if (bot.avatarController.CurrentState == AvatarController.State.Knee)
            {
                bot.strategy = BotStrategy.Retreat;
            }
            else
            {
                bot.strategyTimer += Time.deltaTime;

                // Rethink after 12 s in any strategy, or sooner: 3.5 s in SeekLoot, 2.5 s in
                // AttackMove, 3 s in Retreat.
                if (bot.strategyTimer > 12 || (bot.strategy == BotStrategy.SeekLoot && bot.strategyTimer > 3.5f) ||
                    (bot.strategy == BotStrategy.AttackMove && bot.strategyTimer > 2.5f) || (bot.strategy == BotStrategy.Retreat && bot.strategyTimer > 3))
                {
                    bot.strategyTimer = 0;
                    // tacticTimer 99 makes the new strategy's tactic replan in this same frame.
                    bot.tacticTimer = 99;

                    DoThink(bot);
                }
            }

            bot.tacticTimer += Time.deltaTime;

            // Per-frame intent is cleared before the tactic runs, so fire, crouch, sprint and
            // target lock last only while a tactic keeps setting them.
            bot.fire = false;

            // By default the bot faces where the agent is moving; tactics may override look
            // afterwards.
            if (bot.navAgent.velocity.sqrMagnitude > 0.1f)
            {
                bot.look = bot.navAgent.velocity.normalized;
            }

            bot.isSeat = false;
            bot.avatarController.TargetLocked = false;
            bot.avatarController.TargetId = -1;
            bot.wantSprint = false;

            switch (bot.strategy)
            {
                case BotStrategy.Retreat:
                    DoRetreat(bot);
                    break;

                case BotStrategy.SeekLoot:
                    DoSeekLoot(bot);
                    break;

                case BotStrategy.Chase:
                    DoChase(bot);
                    break;

                case BotStrategy.AttackMove:
                    DoAttackMove(bot);
                    break;

                case BotStrategy.Ambush:
                    DoAmbush(bot);
                    break;
            }
        }

        /// <summary>
        /// Picks a strategy by comparing how fast the bot could kill the detected enemies with how
        /// fast they and the zone could kill it. Fighting is randomised, then a strategy is chosen
        /// from visibility and weapons, and a nearby item may be set as target. DoThink also rolls
        /// wantFinish and may switch to the secondary weapon.
        /// </summary>
        private void DoThink(BotController bot)
        {
            bool havePrimary = bot.avatarController.Equipment.PeekItem(EquipmentSlotType.PrimaryWeapon) >= 0;
            bool haveSecondary = bot.avatarController.Equipment.PeekItem(EquipmentSlotType.SecondaryWeapon) >= 0;

            // Easy mode judges as if the bot were at full health.
            float botHealth = bot.avatarController.Health;
            if (gameManager.IsEasyMode)
            {
                botHealth = bot.avatarController.MaxHealth;
            }

            // Own damage rate: 10 unarmed, or 70 scaled by 15% per integer step of the primary
            // weapon's rarity.
            float myDangerAmount = 0;
            if (!havePrimary)
            {
                myDangerAmount += 10;
            }
            else
            {
                myDangerAmount += 70f;
                int r = (int)(Settings.Instance.itemSettings.Items[bot.avatarController.Equipment.PeekItem(EquipmentSlotType.PrimaryWeapon)].data.rarity);
                myDangerAmount *= 1f + 0.15f * r;
            }

            // Threat starts at 10, and each living detected enemy that is not kneeling or
            // finishing adds to it.
            var dangerAmout = 10f;
            var restHp = 0f;
            foreach (int avatarId in bot.detectedAvatars)
            {
                var avatar = gameManager.AvatarManager.GetAvatar(avatarId);
                if (avatar != null && avatar.CurrentState != AvatarController.State.Dead && avatar.CurrentState != AvatarController.State.Knee)
                {
                    bool isVisible = !Physics.Linecast(avatar.character.transform.localPosition + new Vector3(0, 1, 0),
                        bot.avatarController.character.transform.localPosition + new Vector3(0, 1, 0), 1);
                    int enemyWeaponItemId = avatar.Equipment.PeekItem(EquipmentSlotType.PrimaryWeapon);
                    bool haveGun = enemyWeaponItemId >= 0;

                    var toAvatar = avatar.character.transform.position - bot.avatarController.character.transform.position;
                    var distanceToAvatar = toAvatar.magnitude;

                    if (avatar.CurrentState != AvatarController.State.Knee && avatar.CurrentState != AvatarController.State.Finishing)
                    {

                        // An enemy that is visible and facing roughly towards the bot (dot below
                        // 0.9) adds 20 unarmed within 2.5 m, 10 unarmed farther away, or 70 × (1 +
                        // 0.15 × rarity) armed. Other enemies add 20 armed or 2 unarmed.
                        bool lookToMe = Vector3.Dot(toAvatar.normalized, avatar.LookDirection) < 0.9f;
                        var dg = 0f;
                        if (lookToMe && isVisible)
                        {
                            if (!haveGun)
                            {
                                dg += distanceToAvatar < 2.5f ? 20 : 10f;
                            }
                            else
                            {
                                dg += 70f;
                                int r = (int)(Settings.Instance.itemSettings.Items[enemyWeaponItemId].data.rarity);
                                dg *= 1f + 0.15f * r;
                            }

                            // In easy mode, when the local player is the only visible avatar, the
                            // first three bots add 10000 and so avoid fighting. Other bots weigh
                            // the player 1.75 times unless it is already their target.
                            if (gameManager.IsEasyMode && avatar.isLocalAvatar && bot.visibleAvatars.Count == 1)
                            {
                                bool lastTarget = bot.targetId == gameManager.AvatarManager.LocalAvatarId;
                                if (bot.avatarController.id < BotAvatarIdOffset + 50 * gameManager.AvatarManager.LocalAvatar.id + 3)
                                {
                                    dangerAmout += 10000;
                                }
                                else if (!lastTarget)
                                {
                                    dangerAmout += dg * 1.75f;
                                }
                                else
                                {
                                    dangerAmout += dg;
                                }
                            }
                            else
                            {
                                dangerAmout += dg;
                            }
                        }
                        else
                        {
                            dangerAmout += haveGun ? 20f : 2f;
                        }
                        restHp += avatar.Health;
                    }
                }
            }

            // Zone damage expected on the way back into the next zone is counted as threat.
            var timeToSafeZone = GetTimeToSafeZone(bot);
            var damageFromRedZone = 0f;
            if (timeToSafeZone > 0)
            {
                damageFromRedZone = GetExtimatedDamageFromZone(bot, timeToSafeZone);
            }

            dangerAmout += damageFromRedZone;
            string reasons = "";
            reasons += " myDangerAmount: " + myDangerAmount;
            reasons += " dangerAmount: " + dangerAmout;

            var fightProbability = 1f;
            // When zone damage plus 80 exceeds the bot's health, it does not fight.
            if (damageFromRedZone + 80 > botHealth)
            {
                reasons += " Зона может меня убить";
                fightProbability = 0f; // зона может меня убить - не дерёмся
            }
            else if (restHp > 0)
            {
                // Times to kill. Example: 100 health against threat 80 gives 1.25; one 100-health
                // enemy against own rate 70 gives about 1.43.
                float timeToKillMe = botHealth / dangerAmout;
                float timeToKillEnemies = restHp / myDangerAmount;
                reasons += " timeToKillMe: " + timeToKillMe;
                reasons += " timeToKillEnemies: " + timeToKillEnemies;

                // Maps the share r = tke / (tkm + tke) to 4/3 − 5/3·r, clamped. r 0.2 or less
                // gives 1, 0.5 gives 0.5, and 0.8 or more gives 0; under 0.5 s to kill always
                // gives 1. The example above gives r ≈ 0.53 and about 0.44.
                fightProbability = Mathf.Clamp01((timeToKillEnemies) / (timeToKillMe + timeToKillEnemies) * -5f / 3f + 4f / 3f);
                if (timeToKillEnemies < 0.5f)
                {
                    fightProbability = 1;
                }
            }

            // The product of two uniform values leans towards 0, so the fight chance is p − p·ln
            // p. Example: 0.44 becomes about 0.80.
            var nrnd = Random.value * Random.value;

            // After 180 s fights are nearly certain: only a probability under 0.05 can still
            // refuse, with a 15% chance.
            if (gameManager.GameTime > 180)
            {
                fightProbability = fightProbability < 0.05f ? (Random.value <= 0.15f ? 0 : 1) : 1;
            }

            bool fight = nrnd <= fightProbability;
            float localDist = 999;
            if (gameManager.AvatarManager.LocalAvatar != null)
            {
                Vector3 localVec = gameManager.AvatarManager.LocalAvatar.character.transform.position - bot.avatarController.character.transform.position;
                localDist = localVec.magnitude;
            }

            // A bot still crouched from last frame stays in Ambush.
            if (bot.isSeat)
            {
                bot.strategy = BotStrategy.Ambush;
            }
            else if (!fight)
            {
                // Not fighting: retreat if an avatar is visible and the local player is within 17
                // m, otherwise go looting.
                if (bot.visibleAvatars.Count > 0 && localDist < 17)
                {
                    bot.consumableTimer = 1.5f;
                    bot.strategy = BotStrategy.Retreat;
                }
                else
                {
                    bot.strategy = BotStrategy.SeekLoot;
                }
            }
            else if (bot.visibleAvatars.Count > 0)
            {
                // An unarmed bot only chases when fighting is very likely, above 0.8. In easy mode
                // it leaves a kneeling local player alone.
                if (!havePrimary && !haveSecondary)
                {
                    if (fightProbability > 0.8f)
                    {
                        if (gameManager.IsEasyMode && bot.visibleAvatars.Count == 1)
                        {
                            var targetAvatar = gameManager.AvatarManager.GetAvatar(bot.visibleAvatars[0]);
                            if (targetAvatar.isLocalAvatar && targetAvatar.CurrentState == AvatarController.State.Knee)
                            {
                                bot.strategy = BotStrategy.SeekLoot;
                            }
                            else
                            {
                                bot.strategy = BotStrategy.Chase;
                            }
                        }
                        else
                        {
                            bot.strategy = BotStrategy.Chase;

                        }
                    }
                    else
                    {
                        bot.strategy = BotStrategy.SeekLoot;
                    }
                }
                else
                {
                    bot.strategy = BotStrategy.Chase;
                }
            }
            else if (havePrimary)
            {
                bot.strategy = BotStrategy.AttackMove;
            }
            else
            {
                bot.strategy = BotStrategy.SeekLoot;
            }

            // Chasing or retreating bots may detour for loot: 85% of the time when unarmed, 10%
            // when armed.
            if (bot.strategy == BotStrategy.Chase || bot.strategy == BotStrategy.Retreat)
            {
                bot.wantItem = false;
                bool havePrimaryOrSecondary = havePrimary || haveSecondary;
                int foundItemId = -1;
                Vector3 itemPosition = Vector3.zero;
                if ((!havePrimaryOrSecondary && Random.value < 0.85f) || (havePrimaryOrSecondary && Random.value < 0.1f))
                {
                    var bestItemSq = float.MaxValue;
                    foreach (var chest in gameManager.ChestManager.chests)
                    {
                        var toChest = chest.Value.chestBox.transform.position - bot.avatarController.character.transform.position;
                        // These hold plain distances, not squares. A chest within 10 m is
                        // preferred; otherwise the nearest loot item within 13 m, weapons when
                        // unarmed and non-weapons when armed.
                        var toChestSq = toChest.magnitude;
                        if (toChestSq < bestItemSq)
                        {
                            bestItemSq = toChestSq;
                            itemPosition = chest.Value.chestBox.transform.position;
                        }
                    }
                    if (bestItemSq < 10)
                    {
                        bot.wantItem = true;
                        bot.target = itemPosition;

                    }
                    else
                    {
                        foreach (var itemInstance in gameManager.LootManager.items)
                        {
                            var isWeapon = itemInstance.Value.itemData is WeaponItemData;
                            if (havePrimaryOrSecondary != isWeapon)
                            {
                                var toItem = itemInstance.Value.gameObject.transform.position - bot.avatarController.character.transform.position;
                                var toItemSq = toItem.magnitude;
                                if (toItemSq < bestItemSq)
                                {
                                    itemPosition = itemInstance.Value.gameObject.transform.position;
                                    foundItemId = itemInstance.Key;
                                    bestItemSq = toItemSq;
                                }
                            }
                        }
                        if (foundItemId >= 0 && bestItemSq < 13)
                        {
                            bot.targetItemIntance = foundItemId;
                            bot.target = itemPosition;
                            bot.wantItem = true;
                        }
                    }
                }


            }


            // Rolled in each rethink; with 35% the bot will close in on a kneeling target to
            // finish it.
            bot.wantFinish = Random.value < 0.35f;

            // Without a primary weapon, a held secondary is switched in when the switch cooldown
            // allows.
            if (bot.switchTimer < 0)
            {
                if (!havePrimary)
                {
                    if (bot.avatarController.Equipment.PeekItem(EquipmentSlotType.SecondaryWeapon) >= 0)
                    {
                        bot.avatarController.SwitchWeapon();
                        bot.switchTimer = 2;
                    }
                }
            }
        }

        /// <summary>
        /// Looting tactic, replanned every 3 s. It heads for the best unvisited loot point, or for
        /// a nearer useful item within 14 m. It also queues a mine when alone and a medkit when
        /// hurt.
        /// </summary>
        private void DoSeekLoot(BotController bot)
        {
            // Sprints only when no avatar is visible; set every frame, before the replan check.
            bot.wantSprint = bot.visibleAvatars.Count == 0;

            if (bot.tacticTimer < 3)
            {
                return;
            }

            Vector3 pos = bot.avatarController.character.transform.position;
            bot.tacticTimer = 0;

            var bestItem = float.MaxValue;
            int foundItemId = -1;
            int foundLootLocation;
            // The loot point is the default target; foundLootLocation is not used further here.
            bot.target = GetUnvisitedLootPoint(bot, out foundLootLocation);
            var toItem = bot.target - pos;
            var distToItem = toItem.magnitude;

            var equipPrimaryId = bot.avatarController.Equipment.PeekItem(EquipmentSlotType.PrimaryWeapon);
            var equipSecondaryId = bot.avatarController.Equipment.PeekItem(EquipmentSlotType.SecondaryWeapon);
            int currentWeaponPrototypeIndex = -1;
            int secondaryWeaponPrototypeIndex = -1;
            if (equipPrimaryId >= 0)
            {
                currentWeaponPrototypeIndex = Settings.Instance.itemSettings.Items[equipPrimaryId].baseItem;
            }
            if (equipSecondaryId >= 0)
            {
                secondaryWeaponPrototypeIndex = Settings.Instance.itemSettings.Items[equipSecondaryId].baseItem;
            }

            // Weapons with range above 21 count as long range.
            var haveLongRange = bot.avatarController.attributes.GetCalculatedValue(AttributeType.WeaponRange) > 21f;
            foreach (var itemInstance in gameManager.LootManager.items)
            {
                var toItem2 = itemInstance.Value.gameObject.transform.position - pos;
                var distToItem2 = toItem2.magnitude;

                // Considers the nearest loot under 14 m, skipping weapons the bot does not need.
                if (distToItem2 < bestItem && distToItem2 < 14)
                {
                    if (itemInstance.Value.itemData is WeaponItemData && equipPrimaryId >= 0)
                    {
                        // With both slots full, only weapons sharing a base item with a held
                        // weapon, which would add ammo, are kept.
                        if (equipSecondaryId >= 0)
                        {
                            int newItemPrototypeIndex = Settings.Instance.itemSettings.Items[itemInstance.Value.itemId].baseItem;
                            if (newItemPrototypeIndex != currentWeaponPrototypeIndex && newItemPrototypeIndex != secondaryWeaponPrototypeIndex)
                            {
                                continue;
                            }
                        }
                        else
                        {
                            // With only a primary, a weapon is kept only if its range class
                            // differs from the current one; a weapon without a range attribute
                            // counts as short range.
                            bool newIsLongRange = false;
                            var attributes = itemInstance.Value.itemData.baseAttributeValues;

                            int ac = attributes.Length;
                            for (int i = 0; i < ac; i++)
                            {
                                AttributeValue attr = attributes[i];
                                if (attr.attributeType == AttributeType.WeaponRange)
                                {
                                    newIsLongRange = attr.value > 21;
                                    break;
                                }
                            }

                            if (newIsLongRange == haveLongRange)
                            {
                                continue;
                            }
                        }
                    }

                    bestItem = distToItem2;
                    foundItemId = itemInstance.Key;
                }
            }

            // Only a positive key that is at least 2 m nearer than the loot point and within 14 m
            // replaces the target.
            if (foundItemId > 0 && bestItem < distToItem - 2f && bestItem < 14)
            {
                var itemInstance = gameManager.LootManager.items[foundItemId];
                bot.target = itemInstance.gameObject.transform.position;
                bot.targetItemIntance = foundItemId;
            }
            // When alone, a mine is queued for ProcessBotView to lay.
            if (bot.visibleAvatars.Count == 0)
            {
                bot.consumable = gameManager.ItemManager.MineItemId;
            }
            bot.navEnabled = true;
            bot.navAgent.isStopped = false;

            var path = new NavMeshPath();

            if (bot.navAgent.CalculatePath(bot.target, path))
            {
                bot.navAgent.SetPath(path);
            }

            DoMedkitIfNeeded(bot);
        }

        /// <summary>
        /// Flee tactic, replanned every 3 s or on arrival within 2 m. It heads away from visible
        /// threats and the local player and towards the next zone centre, unless a wanted item lies
        /// roughly in that direction. A roll is queued unless an item is wanted.
        /// </summary>
        private void DoRetreat(BotController bot)
        {
            bot.targetId = -1;

            if (bot.wantItem)
            {
                bot.consumable = -1;
            }
            else
            {
                bot.consumable = gameManager.ItemManager.RollItemId;
            }
            bot.wantSprint = true;
            // Arriving within 2 m (squared distance 4) forces a new flee point.
            if (Vector3.SqrMagnitude(bot.avatarController.character.transform.position - bot.target) < 4)
            {
                bot.tacticTimer = 99;
            }

            if (bot.tacticTimer < 3)
            {
                return;
            }

            bot.tacticTimer = 0;

            // Starts with a 0.2-length vector pointing from the next zone centre to the bot;
            // negated below, it becomes a pull towards the centre.
            Vector2 zonePos = gameManager.ZoneInfoProcessor.GetZoneInfo(0f).nextZone.center;
            var windVector = -(new Vector3(gameManager.MapOffset.x + zonePos.x, gameManager.MapOffset.y, gameManager.MapOffset.z + zonePos.y)
                - bot.avatarController.character.transform.position).normalized * 0.2f;

            bot.retreat = false;
            bool dangerLocalPlayer = false;
            foreach (var avatarIdx in bot.visibleAvatars)
            {
                var attacker = gameManager.AvatarManager.GetAvatar(avatarIdx);
                if (attacker != null && attacker.CurrentState != AvatarController.State.Dead && attacker.CurrentState != AvatarController.State.Knee)
                {
                    var toAttacker = attacker.character.transform.position - bot.avatarController.character.transform.position;
                    toAttacker.y = 0;
                    toAttacker.Normalize();
                    // Adds a flat unit vector towards each visible living threat that is not
                    // kneeling; the local player is added once even when not visible.
                    windVector += toAttacker;
                    if (attacker.isLocalAvatar)
                    {
                        dangerLocalPlayer = true;
                    }
                }
            }

            if (!dangerLocalPlayer && gameManager.AvatarManager.LocalAvatar != null)
            {
                Vector3 toLocal = gameManager.AvatarManager.LocalAvatar.character.transform.position - bot.avatarController.character.transform.position;
                toLocal.y = 0;
                toLocal.Normalize();
                windVector += toLocal;
            }

            // Negating gives the flee direction. Example: one attacker due east and the zone due
            // north gives 1 east + 0.2 south, which negates to mostly west and a little north.
            windVector = -windVector.normalized;

            if (bot.wantItem)
            {
                var toWish = bot.target - bot.avatarController.character.transform.position;
                // A wanted item is kept only if its direction is within about 73° of the flee
                // direction (dot at least 0.3).
                if (Vector3.Dot(toWish.normalized, windVector) < 0.3f)
                {
                    bot.wantItem = false;
                }
            }

            if (!bot.wantItem)
            {
                bot.target = GetFarSpawnPointOnLine(bot, windVector);
            }

            bot.navEnabled = true;

            bot.navAgent.isStopped = false;

            var path = new NavMeshPath();

            if (bot.navAgent.CalculatePath(bot.target, path))
            {
                bot.navAgent.SetPath(path);
            }

            DoMedkitIfNeeded(bot);
        }

        /// <summary>
        /// Every 5 s, paths to a waypoint that lies towards the local player, or towards the
        /// current zone centre when there is none.
        /// </summary>
        private void DoAttackMove(BotController bot)
        {
            if (bot.tacticTimer < 5)
            {
                return;
            }

            bot.tacticTimer = 0;

            var safeCenter = Vector3.zero;
            if (gameManager.AvatarManager.LocalAvatar != null)
            {
                safeCenter = gameManager.AvatarManager.LocalAvatar.character.transform.position;
            }
            else
            {
                Vector2 center = gameManager.ZoneInfoProcessor.GetZoneInfo(0f).curZone.center;
                safeCenter = new Vector3(gameManager.MapOffset.x + center.x, gameManager.MapOffset.y, gameManager.MapOffset.z + center.y);
            }

            var toTarget = safeCenter - bot.avatarController.character.transform.position;
            toTarget.Normalize();

            bot.target = GetFarSpawnPointOnLine(bot, toTarget);
            bot.navEnabled = true;
            bot.navAgent.isStopped = false;

            var path = new NavMeshPath();

            if (bot.navAgent.CalculatePath(bot.target, path))
            {
                bot.navAgent.SetPath(path);
            }
        }
        /// <summary>
        /// Crouches at a hide point until an enemy comes within 10 m, then stands and forces a
        /// rethink through strategyTimer 99. A new hide point is chosen every 2 s of tacticTimer.
        /// </summary>
        private void DoAmbush(BotController bot)
        {
            if (bot.visibleAvatars.Count > 0)
            {
                foreach (var avatarId in bot.visibleAvatars)
                {
                    var avatar = gameManager.AvatarManager.GetAvatar(avatarId);
                    if (avatar != null && avatar.CurrentState != AvatarController.State.Dead && avatar.CurrentState != AvatarController.State.Knee)
                    {
                        var toAvatar = avatar.character.transform.position - bot.avatarController.character.transform.position;
                        var toAvatarLen = Mathf.Clamp(toAvatar.magnitude, 0, 25);

                        if (toAvatarLen <= 10)
                        {
                            bot.isSeat = false;
                            bot.strategyTimer = 99;
                            return;
                        }
                    }
                }
            }
            // Between replans the bot crouches once within 0.5 m of its target; ProcessAI clears
            // isSeat every frame, so this keeps it set.
            if (bot.tacticTimer < 2)
            {
                if ((bot.target - bot.navAgent.nextPosition).magnitude < 0.5f)
                {
                    bot.navEnabled = false;
                    bot.navAgent.isStopped = true;
                    bot.offsetVector = Vector3.zero;
                    bot.isSeat = true;
                }
                return;
            }

            bot.tacticTimer = 0;
            // Crouches at once if already at the hide point; otherwise paths there.
            bot.target = GetHidePoint(bot);

            if ((bot.target - bot.navAgent.nextPosition).magnitude < 0.5f)
            {
                bot.navEnabled = false;
                bot.navAgent.isStopped = true;
                bot.offsetVector = Vector3.zero;
                bot.isSeat = true;
            }
            else
            {
                bot.navEnabled = true;
                bot.navAgent.isStopped = false;

                var path = new NavMeshPath();

                if (bot.navAgent.CalculatePath(bot.target, path))
                {
                    bot.navAgent.SetPath(path);
                }
            }
            DoMedkitIfNeeded(bot);
        }

        /// <summary>
        /// Engagement tactic. Every 3.5 s it rescores detected avatars and picks a target. Between
        /// reaction windows it only aims and fires. At each new window it picks a preferred
        /// distance, switches weapons around 11 m, and either strafes by hand while the target is
        /// seen or paths towards it. It also queues grenades, molotovs, turrets, mines or rolls by
        /// distance.
        /// </summary>
        private void DoChase(BotController bot)
        {
            if (bot.tacticTimer > 3.5f)
            {
                bot.targetId = -1; // re targeting

                bot.tacticTimer = 0;

                AvatarController best = null;
                float bestValue = 0;
                foreach (var avatarId in bot.detectedAvatars)
                {
                    var avatar = gameManager.AvatarManager.GetAvatar(avatarId);
                    if (avatar != null && avatar.CurrentState != AvatarController.State.Dead)
                    {
                        if (gameManager.IsEasyMode && avatar.isLocalAvatar && avatar.CurrentState == AvatarController.State.Knee)
                        {
                            continue;
                        }

                        // An avatar fully in stealth counts as hidden unless the bot is inside one
                        // of its invisibility zones.
                        bool avatarEffectiveInvisible = avatar.StealthModeInvisibleProgress >= 1;
                        bool avatarNotInInvisibleZone = !avatarEffectiveInvisible;
                        if (avatarEffectiveInvisible)
                        {
                            for (int i = 0; i < avatar.stealthAvatarZoneInvisibleIds.Count; i++)
                            {
                                var zoneId = avatar.stealthAvatarZoneInvisibleIds[i];
                                if (bot.avatarController.InInvisibleZone(zoneId))
                                {
                                    avatarNotInInvisibleZone = true;
                                    break;
                                }
                            }

                        }
                        // A hidden avatar is still noticed when moving faster than 0.5 m/s
                        // (squared 0.25) or when its buttons equal Fire or Melee. A rolling avatar
                        // is never noticed.
                        bool avatarInvLook = true;
                        if (!avatarNotInInvisibleZone)
                        {
                            avatarInvLook = avatar.Velocity.sqrMagnitude > 0.25f || avatar.Buttons == Buttons.Fire || avatar.Buttons == Buttons.Melee;
                        }
                        avatarInvLook &= !avatar.buffs[(int)BuffType.Rolling].isActive;
                        Vector3 toEnemy = avatar.character.transform.position - bot.avatarController.character.transform.position;
                        var distanceToEnemy = Mathf.Clamp(toEnemy.magnitude, 0, 18);
                        bool lookToMe = avatarInvLook;
                        if (lookToMe)
                        {
                            // The enemy counts as looking at the bot when its look direction is
                            // within about 37° of the direction back to the bot (dot below −0.8).
                            lookToMe &= Vector3.Dot(toEnemy.normalized, avatar.LookDirection) < -0.8f;
                        }
                        // Score: nearness up to 0.8 within 18 m, plus up to 0.5 for lost health,
                        // 0.3 if looking at the bot, 0.25 if kneeling, 0.85 if noticed. Example: 9
                        // m away, half health, looking and noticed gives 0.4 + 0.25 + 0.3 + 0.85 =
                        // 1.8.
                        float totalValue = (18 - distanceToEnemy) / 18 * 0.8f;
                        totalValue += (1f - (float)avatar.Health / (float)avatar.MaxHealth) * 0.5f;
                        totalValue += lookToMe ? 0.3f : 0;
                        totalValue += avatar.CurrentState == AvatarController.State.Knee ? 0.25f : 0;
                        totalValue += avatarInvLook ? 0.85f : 0;
                        if (totalValue > bestValue)
                        {
                            bestValue = totalValue;
                            best = avatar;
                        }
                    }
                }

                // Falls back to the first detected avatar; with none detected, strategyTimer 99
                // forces a rethink.
                if (best != null)
                {
                    bot.targetId = best.id;
                }
                else if (bot.detectedAvatars.Count > 0)
                {
                    bot.targetId = bot.detectedAvatars[0];
                }
                else
                {
                    bot.strategyTimer = 99;
                }
            }


            // Loses a missing or dead target and forces a retarget on the next frame.
            var targetAvatar = gameManager.AvatarManager.GetAvatar(bot.targetId);
            if (targetAvatar == null || targetAvatar.CurrentState == AvatarController.State.Dead)
            {
                bot.targetId = -1;
                bot.tacticTimer = 99;
                return;
            }
            Vector3 selfPosition = bot.avatarController.character.transform.position;

            var toTarget = targetAvatar.character.transform.position - selfPosition;
            var distanceToTarget = toTarget.magnitude;

            var invulnerable = false;
            // Finishing only applies to a kneeling target within 10 m; easy mode never finishes
            // the local player.
            var isKnee = distanceToTarget < 10 && targetAvatar.CurrentState == AvatarController.State.Knee;

            if (gameManager.IsEasyMode && targetAvatar.isLocalAvatar && isKnee)
            {
                bot.targetId = -1;
                bot.tacticTimer = 99;
                return;
            }

            if (isKnee)
            {
                int tg = 0;
                foreach (var avatarId in bot.visibleAvatars)
                {
                    var avatar = gameManager.AvatarManager.GetAvatar(avatarId);
                    if (avatar != null && avatar.CurrentState != AvatarController.State.Dead)
                    {
                        if (Vector3.Dot((avatar.character.transform.position - bot.avatarController.character.transform.position).normalized,
                             bot.avatarController.LookDirection) > 0.8f)
                        {
                            tg++;
                        }
                    }
                }
                // With more than two visible avatars in front of the bot (dot above 0.8 with its
                // look), it does not go for the finish.
                if (tg > 2)
                {
                    isKnee = false; // many guys targeting me
                }
            }

            bool invLook = false;
            bool effectiveInvisible = targetAvatar.StealthModeInvisibleProgress >= 1;
            var notInInvisibleZone = !effectiveInvisible;
            if (effectiveInvisible)
            {
                for (int i = 0; i < targetAvatar.stealthAvatarZoneInvisibleIds.Count; i++)
                {
                    var zoneId = targetAvatar.stealthAvatarZoneInvisibleIds[i];
                    if (bot.avatarController.InInvisibleZone(zoneId))
                    {
                        notInInvisibleZone = true;
                        break;
                    }
                }

            }

            if (!isKnee)
            {
                // This holds true when the target has a clear Default-layer line to the bot at 1.6
                // m height; combined with the stealth rules it decides invLook.
                invulnerable = !Physics.Linecast(targetAvatar.character.transform.localPosition + new Vector3(0, 1.6f, 0),
                  bot.avatarController.character.transform.localPosition + new Vector3(0, 1.6f, 0), 1);

                invLook = invulnerable;
                if (!notInInvisibleZone)
                {
                    invLook &= targetAvatar.Velocity.sqrMagnitude > 0.25f || targetAvatar.Buttons == Buttons.Fire || targetAvatar.Buttons == Buttons.Melee;
                }
                invLook &= !targetAvatar.buffs[(int)BuffType.Rolling].isActive;
            }

            // Inside the reaction window the bot only aims and fires. It fires within 3 m when
            // finishing, or within 17 m when the target is seen.
            if (bot.reactionTimer > 0)
            {
                bot.reactionTimer -= Time.deltaTime;

                if (isKnee && bot.wantFinish)
                {
                    bot.fire = distanceToTarget < 3;
                }
                else
                {
                    bot.fire = invLook && distanceToTarget < 17;
                }
                bot.look = toTarget.normalized;
                bot.avatarController.TargetId = bot.targetId;
                bot.avatarController.TargetLocked = invLook;

                bot.wantSprint = !bot.fire && distanceToTarget > 10 && (bot.avatarController.stamina > 0.9f || bot.avatarController.IsSprint);
                return;
            }

            // Preferred distance defaults to 1.4 m for melee. A bot without a primary gets no
            // reaction window, so it replans every frame.
            var optDist = 1.4f;
            bot.reactionTimer = GetReactionTime();
            int primaryIndex = bot.avatarController.Equipment.PeekItem(EquipmentSlotType.PrimaryWeapon);
            int secondaryIndex = bot.avatarController.Equipment.PeekItem(EquipmentSlotType.SecondaryWeapon);
            if (bot.avatarController.CurrentState != AvatarController.State.Knee)
            {
                if (primaryIndex >= 0)
                {
                    // Preferred distance is 80% of weapon range; example: range 20 gives 16.
                    // During a reload it is 11.
                    optDist = bot.avatarController.attributes.GetCalculatedValue(AttributeType.WeaponRange) * 0.8f;
                }
                else
                {
                    bot.reactionTimer = 0;
                }

                if (bot.avatarController.CurWeaponState == AvatarController.WeaponState.Reload)
                {
                    optDist = 11f;
                }

                // Switches when the preferred distance is above 11 m but the target is closer, or
                // the other way round, at most every 2 s.
                if (bot.switchTimer < 0)
                {
                    if (secondaryIndex >= 0)
                    {
                        if (optDist > 11 && distanceToTarget < 11)
                        {
                            bot.avatarController.SwitchWeapon();
                            bot.switchTimer = 2;
                        }
                        else if (optDist < 11 && distanceToTarget > 11)
                        {
                            bot.avatarController.SwitchWeapon();
                            bot.switchTimer = 2;
                        }
                    }
                }
            }

            // While the target is seen and not kneeling, and no item is wanted, movement is
            // manual. It approaches beyond 1.25× the preferred distance, backs off under 0.75× and
            // holds otherwise; with 16 that means approaching beyond 20 m and retreating under 12
            // m.
            if (!bot.wantItem && invLook && !isKnee)
            {
                if (distanceToTarget > optDist * 1.25f)
                {
                    bot.offsetVector.x = toTarget.x;
                    bot.offsetVector.z = toTarget.z;
                    bot.offsetVector.Normalize();
                }
                else if (distanceToTarget < optDist * 0.75f)
                {
                    bot.offsetVector.x = -toTarget.x;
                    bot.offsetVector.z = -toTarget.z;
                    bot.offsetVector.Normalize();
                }
                else
                {
                    bot.offsetVector.Set(0, 0, 0);
                }

                // Adds a sideways component of length 0.7 perpendicular to the target direction,
                // its side flipped by strafeTimer.
                Vector3 strafeVector = new Vector3();
                if (bot.strafeLeft)
                {
                    strafeVector.x = -toTarget.z;
                    strafeVector.z = toTarget.x;
                }
                else
                {
                    strafeVector.x = toTarget.z;
                    strafeVector.z = -toTarget.x;
                }

                bot.offsetVector += strafeVector.normalized * 0.7f;
                RaycastHit hit;
                // Slides the move along a wall hit within 3 m; the thinner second cast reverses
                // the move if something is still in the way.
                if (Physics.SphereCast(bot.avatarController.character.center.position, 0.3f, bot.offsetVector, out hit, 3f, collisionMask))
                {
                    ClipVelocity(ref bot.offsetVector, hit.normal, 1.3f);
                }
                // second ray for corners
                if (Physics.SphereCast(bot.avatarController.character.center.position, 0.2f, bot.offsetVector, out hit, 3f, collisionMask))
                {
                    bot.offsetVector = -bot.offsetVector;
                }

                // Manual mode: ProcessBotView moves the agent along offsetVector, and the bot
                // fires whenever it sees the target.
                bot.target = targetAvatar.character.transform.position;
                bot.navAgent.isStopped = true;
                bot.navEnabled = false;
                bot.fire = invLook;
            }
            else
            {
                // Otherwise pathing: towards a far waypoint in the target's direction for a
                // non-bot target, or straight at a bot target or a kneeling one. A wanted item
                // keeps its own target.
                if (!bot.wantItem || isKnee)
                {
                    if (!targetAvatar.IsBot && !isKnee)
                        bot.target = GetFarSpawnPointOnLine(bot, toTarget.normalized);
                    else
                    {
                        bot.target = targetAvatar.character.transform.position;
                    }
                }

                // One unit is subtracted along the facing direction, as the existing comment
                // notes.
                bot.target = bot.target - bot.avatarController.LookDirection; // step back for preventing eternal target shaking
                bot.navEnabled = true;
                bot.navAgent.isStopped = false;

                var path = new NavMeshPath();

                if (bot.navAgent.CalculatePath(bot.target, path))
                {
                    bot.navAgent.SetPath(path);
                }
            }

            // Unseen targets: at 7–15 m a grenade (35%) or molotov (25%); beyond 15 m a turret
            // (33%).
            if (!invLook)
            {
                if (distanceToTarget < 15 && distanceToTarget > 7)
                {
                    float rnd = Random.value;
                    if (rnd < 0.35f)
                    {
                        bot.consumable = gameManager.ItemManager.GrenadeItemId;
                    }
                    else if (rnd < 0.6f)
                    {
                        bot.consumable = gameManager.ItemManager.MolotovItemId;
                    }
                }
                else if (distanceToTarget > 15 && Random.value < 0.33f)
                {
                    bot.consumable = gameManager.ItemManager.TurretItemId;
                }
            }
            else
            {
                // Seen targets: at 5–15 m a molotov or grenade with 40%; beyond 15 m a turret 3%
                // or a mine 5% of the time.
                if (distanceToTarget < 15 && distanceToTarget > 5)
                {
                    if (Random.value < 0.4f)
                    {
                        if (bot.avatarController.HasItem(gameManager.ItemManager.MolotovItemId))
                        {
                            bot.consumable = gameManager.ItemManager.MolotovItemId;
                        }
                        else
                        {
                            bot.consumable = gameManager.ItemManager.GrenadeItemId;
                        }
                    }
                }
                else if (distanceToTarget > 15)
                {
                    float rnd = Random.value;
                    if (rnd < 0.03f)
                    {
                        bot.consumable = gameManager.ItemManager.TurretItemId;
                    }
                    else if (rnd < 0.08f)
                    {
                        bot.consumable = gameManager.ItemManager.MineItemId;
                    }
                }
            }
            // Far beyond the preferred distance (more than 7 m) a roll is queued 45% of the time,
            // replacing the earlier choice.
            if (distanceToTarget - optDist > 7 && Random.value < 0.45f)
            {
                bot.consumable = gameManager.ItemManager.RollItemId;
            }

            // Under 7 m nothing is queued.
            if (distanceToTarget < 7)
            {
                bot.consumable = -1;
            }

            bot.avatarController.TargetId = bot.targetId;
            bot.avatarController.TargetLocked = invLook;
            bot.look = toTarget.normalized;
            bot.wantSprint = !bot.fire && distanceToTarget > 10 && (bot.avatarController.stamina > 0.9f || bot.avatarController.IsSprint);
        }

        /// <summary>
        /// Removes the part of velocity going into the surface, scaled by overbounce, so values
        /// above 1 push it slightly away. Example: (1,0,0) against normal (−1,0,0) with 1.3 becomes
        /// (−0.3,0,0). Results shorter than 0.1 become zero.
        /// </summary>
        private void ClipVelocity(ref Vector3 velocity, Vector3 normal, float overbounce)
        {
            float backoff = Vector3.Dot(velocity, normal) * overbounce;
            Vector3 change = normal * backoff;
            velocity -= change;

            var adjust = Vector3.Dot(velocity, normal);
            if (adjust < 0.0f)
            {
                velocity += normal * adjust;
            }

            // Don't keep extremely low velocities
            if (velocity.sqrMagnitude < 0.1f * 0.1f)
            {
                velocity.Set(0, 0, 0);
            }
        }

        /// <summary>
        /// Uniform between 0.3 and 0.8 s.
        /// </summary>
        private float GetReactionTime()
        {
            return 0.55f + Random.Range(-0.25f, 0.25f);
        }

        /// <summary>
        /// Picks a random waypoint inside the current zone that lies within about 49° (dot above
        /// 0.65) of the given direction from the bot, and 5–55 m from the local player. Without a
        /// local player, a fixed far reference point is used. Falls back to the zone centre, which
        /// is the origin before the zone starts.
        /// </summary>
        private Vector3 GetFarSpawnPointOnLine(BotController bot, Vector3 direction)
        {
            var zoneInfo = gameManager.ZoneInfoProcessor.GetZoneInfo(0);

            var safeCenter = new Vector3();
            float safeRadius = float.MaxValue;
            if (zoneInfo.state != ZoneState.Default)
            {
                Vector2 center = zoneInfo.curZone.center;
                safeCenter = new Vector3(gameManager.MapOffset.x + center.x, gameManager.MapOffset.y, gameManager.MapOffset.z + center.y);
                safeRadius = zoneInfo.curZone.radius;
            }

            int locationsCount = botWayPoints.childCount;
            Vector3 selfPos = bot.avatarController.character.transform.position;
            Vector3 localPos = new Vector3(300, 300, 300);
            if (gameManager.AvatarManager.LocalAvatar != null)
            {
                localPos = gameManager.AvatarManager.LocalAvatar.character.transform.position;
            }

            List<Vector3> availablePoints = new List<Vector3>(32);
            for (int i = 0; i < locationsCount; i++)
            {
                var p = botWayPoints.GetChild(i).position;

                Vector3 toPoint = p - selfPos;
                toPoint.Normalize();

                var sqrMagnToPoint = (p - localPos).sqrMagnitude;
                if (sqrMagnToPoint > 25 && sqrMagnToPoint < 55 * 55)
                {
                    if ((p - safeCenter).magnitude < safeRadius && Vector3.Dot(toPoint, direction) > 0.65f)
                    {
                        availablePoints.Add(p);
                    }
                }
            }

            if (availablePoints.Count == 0)
            {
                return safeCenter;
            }

            return availablePoints[Random.Range(0, availablePoints.Count)];
        }

        /// <summary>
        /// Returns the first waypoint, in child order, that lies 25–100 m from the target avatar,
        /// inside the current zone and within about 46° (dot above 0.7) of the direction from the
        /// bot to the target. bot.targetId must name an existing avatar.
        /// </summary>
        private Vector3 GetFarSpawnPointOnThisLine(BotController bot)
        {
            var zoneInfo = gameManager.ZoneInfoProcessor.GetZoneInfo(0);

            var safeCenter = new Vector3();
            float safeRadius = float.MaxValue;
            if (zoneInfo.state != ZoneState.Default)
            {
                Vector2 center = zoneInfo.curZone.center;
                safeCenter = new Vector3(gameManager.MapOffset.x + center.x, gameManager.MapOffset.y, gameManager.MapOffset.z + center.y);
                safeRadius = zoneInfo.curZone.radius;
            }

            int locationsCount = botWayPoints.childCount;
            var localPosition = gameManager.AvatarManager.GetAvatar(bot.targetId).character.transform.position;
            var toTarget = (localPosition - bot.navAgent.nextPosition).normalized;
            for (int i = 0; i < locationsCount; i++)
            {
                var posToPoint = botWayPoints.GetChild(i).position - bot.navAgent.nextPosition;
                posToPoint.Normalize();

                var localPointDistSq = (botWayPoints.GetChild(i).position - localPosition).sqrMagnitude;

                if (localPointDistSq > 25 * 25 && localPointDistSq < 100 * 100)
                {
                    if ((botWayPoints.GetChild(i).position - safeCenter).magnitude < safeRadius && Vector3.Dot(posToPoint, toTarget) > 0.7f)
                    {
                        return botWayPoints.GetChild(i).position;
                    }
                }
            }

            return safeCenter;
        }

        /// <summary>
        /// Seconds the bot needs to reach the next zone at its velocity attribute. Example: 30 m
        /// outside the zone edge at speed 6 gives 5 s; inside the zone or before the zone starts it
        /// gives 0.
        /// </summary>
        private float GetTimeToSafeZone(BotController bot)
        {
            var zoneInfo = gameManager.ZoneInfoProcessor.GetZoneInfo(0);
            if (zoneInfo.state != ZoneState.Default)
            {
                Vector2 nextZoneCenter = zoneInfo.nextZone.center;
                Vector3 safeCenter = new Vector3(gameManager.MapOffset.x + nextZoneCenter.x, gameManager.MapOffset.y, gameManager.MapOffset.z + nextZoneCenter.y);
                float safeRadius = zoneInfo.nextZone.radius;

                var toSafeZone = safeCenter - bot.avatarController.character.transform.position;
                var l = toSafeZone.magnitude;
                if (l <= safeRadius)
                {
                    return 0;
                }

                var botSpeed = bot.avatarController.attributes.GetCalculatedValue(AttributeType.PlayerVelocity);

                return (l - safeRadius) / botSpeed;
            }

            return 0;
        }

        /// <summary>
        /// Sums zone damage at one-second steps from 0 up to time for the bot's current position.
        /// Example: time 2.5 samples t = 0, 1 and 2.
        /// </summary>
        private float GetExtimatedDamageFromZone(BotController bot, float time)
        {
            float t = 0;
            var damage = 0f;
            while (t < time)
            {
                var zoneInfo = gameManager.ZoneInfoProcessor.GetZoneInfo(t);
                if (zoneInfo.state != ZoneState.Default)
                {
                    Vector2 currentSafeCenter = zoneInfo.curZone.center;
                    Vector3 currentSafeCenterV = new Vector3(gameManager.MapOffset.x + currentSafeCenter.x, gameManager.MapOffset.y, gameManager.MapOffset.z + currentSafeCenter.y);
                    float currentSafeRadius = zoneInfo.curZone.radius;

                    var toSafeZone = currentSafeCenterV - bot.avatarController.character.transform.position;
                    var l = toSafeZone.magnitude;
                    if (l > currentSafeRadius)
                    {
                        damage += zoneInfo.damage;
                    }
                    t += 1;
                }
            }

            return damage;
        }

        /// <summary>
        /// True when pos is inside the zone predicted at that time, or the zone has not started.
        /// </summary>
        private bool IsInSafeZone(Vector3 pos, float time)
        {
            var zoneInfo = gameManager.ZoneInfoProcessor.GetZoneInfo(time);
            if (zoneInfo.state == ZoneState.Default)
            {
                return true;
            }

            Vector2 currentSafeCenter = zoneInfo.curZone.center;
            Vector3 currentSafeCenterV = new Vector3(gameManager.MapOffset.x + currentSafeCenter.x, gameManager.MapOffset.y, gameManager.MapOffset.z + currentSafeCenter.y);
            float currentSafeRadius = zoneInfo.curZone.radius;

            var toSafeZone = currentSafeCenterV - pos;
            var l = toSafeZone.magnitude;
            if (l > currentSafeRadius)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns 0–1 for how far the bot lies from the next zone edge towards the current edge.
        /// Example: current radius 100, next 40, bot 70 m out gives 0.5, or 0.75 for a dynamic
        /// zone. It returns 0 while a static zone has more than 15 s left.
        /// </summary>
        private float GetDistanceToRedZone(BotController bot)
        {
            var zoneInfo = gameManager.ZoneInfoProcessor.GetZoneInfo(0);
            if (zoneInfo.state != ZoneState.Default)
            {
                if (zoneInfo.state == ZoneState.BlueRedStatic && zoneInfo.remainingTime > 15)
                {
                    return 0;
                }

                Vector2 currentSafeCenter = zoneInfo.curZone.center;
                Vector3 currentSafeCenterV = new Vector3(gameManager.MapOffset.x + currentSafeCenter.x, gameManager.MapOffset.y, gameManager.MapOffset.z + currentSafeCenter.y);
                float currentSafeRadius = zoneInfo.curZone.radius;
                float nextSafeRadius = zoneInfo.nextZone.radius;

                var toSafeZone = currentSafeCenterV - bot.avatarController.character.transform.position;
                var toSafeZoneLen = toSafeZone.magnitude;


                var effectiveRedZone = Mathf.Clamp01((toSafeZoneLen - nextSafeRadius) / (currentSafeRadius - nextSafeRadius));
                if (zoneInfo.state == ZoneState.BlueRedDynamic)
                {
                    effectiveRedZone = Mathf.Clamp01(effectiveRedZone*1.5f);
                }
                return effectiveRedZone;
            }

            return 0;

        }

        /// <summary>
        /// Picks the best unvisited loot point at least 15 m from the local player. The point must
        /// still be inside the zone predicted for when the bot gets there, estimated at 1.5 times
        /// distance over agent speed. Points are compared by 0.85 times the bot's distance plus the
        /// distance from the player. Without a match it returns the next zone centre and idx −1.
        /// </summary>
        private Vector3 GetUnvisitedLootPoint(BotController bot, out int idx)
        {
            int locationsCount = botLootPoints.childCount;

            var bestDistance = float.MaxValue;
            var zoneInfo = gameManager.ZoneInfoProcessor.GetZoneInfo(0);
            Vector3 safeZone = new Vector3(gameManager.MapOffset.x + zoneInfo.nextZone.center.x, gameManager.MapOffset.y, gameManager.MapOffset.z + zoneInfo.nextZone.center.y);

            var result = safeZone;
            idx = -1;

            Vector3 localPosition = bot.navAgent.nextPosition;
            if (gameManager.AvatarManager.LocalAvatar != null)
            {
                localPosition = gameManager.AvatarManager.LocalAvatar.character.transform.position;
            }

            for (int i = 0; i < locationsCount; i++)
            {
                if (!bot.visitedLootPoints.Contains(i))
                {
                    var toLootPoint = botLootPoints.GetChild(i).position - bot.navAgent.nextPosition;
                    var toLootPointDist = toLootPoint.magnitude;
                    var distFromLocal = (botLootPoints.GetChild(i).position - localPosition).magnitude;
                    if (distFromLocal < 15)
                    {
                        continue; // not closer this localPlayer!
                    }

                    if (toLootPointDist * 0.85f + distFromLocal < bestDistance)
                    {
                        if (IsInSafeZone(botLootPoints.GetChild(i).position, toLootPointDist * 1.5f / bot.navAgent.speed))
                        {
                            bestDistance = toLootPointDist + distFromLocal;
                            result = botLootPoints.GetChild(i).position;
                            idx = i;
                        }
                    }
                }
            }

            return result;
        }
        /// <summary>
        /// Returns the first waypoint, in child order, that is more than 100 m from the bot and
        /// inside the next zone, or that zone's centre.
        /// </summary>
        private Vector3 GetUnstuckPoint(BotController bot)
        {
            var zoneInfo = gameManager.ZoneInfoProcessor.GetZoneInfo(0);
            var safeZone = new Vector3();
            float safeRadius = float.MaxValue;
            if (zoneInfo.state != ZoneState.Default)
            {
                Vector2 center = zoneInfo.nextZone.center;
                safeZone = new Vector3(gameManager.MapOffset.x + center.x, gameManager.MapOffset.y, gameManager.MapOffset.z + center.y);
                safeRadius = zoneInfo.nextZone.radius;
            }
            int locationsCount = botWayPoints.childCount;
            for (int i = 0; i < locationsCount; i++)
            {
                var toPoint = botWayPoints.GetChild(i).position - bot.navAgent.nextPosition;
                if (toPoint.sqrMagnitude > 100 * 100)
                {
                    if ((safeZone - botWayPoints.GetChild(i).position).magnitude < safeRadius)
                    {
                        return botWayPoints.GetChild(i).position;
                    }
                }
            }
            return safeZone;
        }

        /// <summary>
        /// Picks a random bush point inside the next zone, more than 25 m from the local player and
        /// in front of the player's wish direction (positive dot). Without a player the bot's own
        /// position and facing are used. Falls back to the zone centre.
        /// </summary>
        private Vector3 GetHidePoint(BotController bot)
        {
            var zoneInfo = gameManager.ZoneInfoProcessor.GetZoneInfo(0);

            var safeZone = new Vector3();
            float safeRadius = float.MaxValue;
            float sqrSafeRadius;
            if (zoneInfo.state != ZoneState.Default)
            {
                Vector2 center = zoneInfo.nextZone.center;
                safeZone = new Vector3(gameManager.MapOffset.x + center.x, gameManager.MapOffset.y, gameManager.MapOffset.z + center.y);
                safeRadius = zoneInfo.nextZone.radius;
            }
            sqrSafeRadius = safeRadius * safeRadius;
            int locationsCount = botBushPoints.Count;

            var foundPoints = new List<Vector3>(32);
            Vector3 localPosition = bot.avatarController.character.transform.position;
            Vector3 windVector = bot.avatarController.WishDirection;
            if (gameManager.AvatarManager.LocalAvatar != null)
            {
                localPosition = gameManager.AvatarManager.LocalAvatar.character.transform.position;
                windVector = gameManager.AvatarManager.LocalAvatar.WishDirection;
            }
            for (int i = 0; i < locationsCount; i++)
            {
                var lootPoint = botBushPoints[i].transform.position;
                if ((safeZone - lootPoint).sqrMagnitude < sqrSafeRadius)
                {
                    var toPoint = lootPoint - localPosition;
                    var invPointLength = toPoint.magnitude;
                    if (invPointLength > 25)
                    {
                        toPoint.Normalize();
                        if (Vector3.Dot(toPoint, windVector) > 0)
                            foundPoints.Add(lootPoint);
                    }
                }
            }
            if (foundPoints.Count == 0)
            {
                return safeZone;
            }
            return foundPoints[Random.Range(0, foundPoints.Count)];
        }

        /// <summary>
        /// Damage multiplier that rises as players die. With p = 1 − alive/total, it lerps from min
        /// to max by p². Example: half the players alive gives 0.25 of the way.
        /// </summary>
        internal float BotPowerMultiplier
        {
            get
            {
                float p = 1f - Mathf.Clamp01((float)gameManager.alivePlayersCount / Settings.Instance.totalPlayerCount);
                float pp = p * p;
                return Mathf.Lerp(Settings.Instance.botSettings.botDamageMultiplierMin, Settings.Instance.botSettings.botDamageMultiplierMax, pp);
            }
            set
            {

            }
        }

        /// <summary>
        /// Set when late-phase spawning starts after 140 s. It then stops the killing of lone bots,
        /// loot-point tracking and new ambush parking, and makes mine placement more frequent.
        /// </summary>
        private bool botPartyStarted;
    }
}
