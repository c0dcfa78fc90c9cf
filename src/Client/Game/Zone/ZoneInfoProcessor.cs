/*
 * Works out the shrinking zone's state from game time and the zone step schedule in settings, then
 * sends it each tick to shaders, HUD, audio and bot damage. GetZoneInfo adds up the freeze time
 * and each step's static and dynamic durations until the current time falls inside one of them,
 * and returns the previous, current and next circles. Update stores that result in cachedZoneInfo,
 * which IsPointInRedZone and IsPointInUnsafeZone read, so they reflect the last Update. SetupZone
 * must supply one center per zone step before GetZoneInfo runs.
 */
using System;
using System.Collections.Generic;
using Client.MonoBehaviours;
using UnityEngine;


namespace Client.Game.Zone {
    internal class ZoneInfoProcessor {
        /// <summary>
        /// Centers in map coordinates, indexed in step with zoneSteps; step i and step i+1 both
        /// read from here.
        /// </summary>
        private List<Vector2> centers = new List<Vector2>();
        private readonly GameManager gameManager;
        /// <summary>
        /// Added to centers before comparing with world positions; a center's y is matched against
        /// world z.
        /// </summary>
        private readonly Vector3 mapOffset;
        /// <summary>
        /// When set, the freeze end becomes float.MaxValue, so the time check keeps returning the
        /// Blue state.
        /// </summary>
        internal bool disableZones;

        /// <summary>
        /// Truncated remainingTime from the last timer update; timer display and damage run only
        /// when this whole-second value changes.
        /// </summary>
        private int lastSecondsLeft;
        private ZoneInfo cachedZoneInfo;
        /// <summary>
        /// Starts as ZoneLimited, so the first Update whose state differs goes through
        /// ShowZoneStateChanged.
        /// </summary>
        private ZoneState lastState = ZoneState.ZoneLimited;
        private ZoneCircle zoneCircle;
        /// <summary>
        /// Separates the first BlueRedStatic entry (zone detected) from later ones (zone move
        /// complete).
        /// </summary>
        private bool firstMessageShowed;

        public ZoneInfoProcessor(GameManager gameManager, Vector3 mapOffset) {
            this.gameManager = gameManager;
            this.mapOffset = mapOffset;
            zoneCircle = new ZoneCircle(gameManager);
        }

        public void SetupZone(List<Vector2> centers) {
            this.centers = centers;
        }

        /// <summary>
        /// timeOffset shifts the evaluated moment away from the current game time.
        /// </summary>
        public ZoneInfo GetZoneInfo(float timeOffset = 0) {
            var time = gameManager.GameTime + timeOffset;
            var startTime = 0f;
            var zoneCount = Settings.Instance.zoneSettings.zoneSteps.Length;
            var mapWidth = gameManager.World.right - gameManager.World.left;
            var mapHeight = gameManager.World.top - gameManager.World.bottom;
            // Half the map diagonal; for example, a 300 by 400 map gives a 250 radius.
            var startRadius = Mathf.Sqrt(mapWidth * mapWidth + mapHeight * mapHeight) * 0.5f;
            var result = new ZoneInfo();

            if (disableZones)
                startTime = Single.MaxValue;
            else
                startTime += Settings.Instance.zoneSettings.zoneFreezeTime;

            // During the freeze all three circles are the same full-size circle at centers[0], and
            // remainingTime counts down to the freeze end.
            if (time < startTime) {
                var blueZone = new ZoneEntry {center = centers[0], radius = startRadius};
                var prev = blueZone;
                result.nextZone = blueZone;
                result.prevZone = prev = prev;
                result.curZone = prev;
                result.state = ZoneState.Blue;
                result.damage = 0;
                result.remainingTime = startTime - time;
                return result;
            }

            var i = 0;
            // Each step pairs with the next one, so the last step is never entered here. Each pass
            // adds a static period, then a dynamic period. For example, freeze 30 with static 60
            // and dynamic 40 is static until 90 and shrinking from 90 to 130.
            for (i = 0; i < zoneCount - 1; i++) {
                var cur = Settings.Instance.zoneSettings.zoneSteps[i];
                var next = Settings.Instance.zoneSettings.zoneSteps[i + 1];
                startTime += cur.staticTime;

                if (time < startTime) {
                    // Step 0 uses the full start radius instead of its configured radius, so the
                    // first circle covers the map.
                    if (i == 0) {
                        var blueZone = new ZoneEntry {center = centers[i], radius = startRadius};
                        var prev = blueZone;
                        result.prevZone = blueZone;
                        result.curZone = prev;
                    }
                    else {
                        var blueZone = new ZoneEntry {center = centers[i], radius = cur.radius};
                        var prev = blueZone;
                        result.prevZone = blueZone;
                        result.curZone = prev;
                    }

                    result.state = ZoneState.BlueRedStatic;
                    result.nextZone = new ZoneEntry {center = centers[i + 1], radius = next.radius};
                    result.damage = cur.damage;
                    result.remainingTime = startTime - time;
                    // index is the 1-based number of the step the zone is moving toward.
                    result.index = (i + 1);
                    return result;
                }

                if (time < startTime + cur.dynamicTime) {
                    // Fraction of the shrink already elapsed, from 0 to 1. In the example, time
                    // 110 gives 0.5, so radius and center are halfway to the next circle.
                    var progress = (time - startTime) / cur.dynamicTime;
                    if (i == 0) {
                        var radius = Mathf.Lerp(startRadius, next.radius, progress);
                        var center = Vector2.Lerp(centers[i], centers[i + 1], progress);
                        result.prevZone = new ZoneEntry {center = centers[i], radius = startRadius};
                        result.curZone = new ZoneEntry {center = center, radius = radius};
                    }
                    else {
                        var center = Vector2.Lerp(centers[i], centers[i + 1], progress);
                        var radius = Mathf.Lerp(cur.radius, next.radius, progress);
                        result.prevZone = new ZoneEntry {center = centers[i], radius = cur.radius};
                        result.curZone = new ZoneEntry {center = center, radius = radius};
                    }

                    result.nextZone = new ZoneEntry {center = centers[i + 1], radius = next.radius};
                    result.state = ZoneState.BlueRedDynamic;
                    result.damage = cur.damage;
                    result.remainingTime = startTime + cur.dynamicTime - time;
                    result.index = (i + 1);
                    return result;
                }

                startTime += cur.dynamicTime;
            }

            // After the loop, i points at the last step, whose circle stays fixed from here on.
            var lastStep = Settings.Instance.zoneSettings.zoneSteps[i];
            var redZone = new ZoneEntry {center = centers[i], radius = lastStep.radius};
            var cur0 = redZone;
            result.curZone = cur0;
            result.prevZone = cur0 = cur0;
            result.nextZone = cur0;
            result.state = ZoneState.ZoneLimited;
            result.damage = lastStep.damage;
            // Here remainingTime counts up from the moment the final zone settled, not down.
            result.remainingTime = time - startTime;
            result.index = (i + 1);
            return result;
        }

        public void Update() {
            // Caching comes first so every consumer below, and later IsPointInRedZone calls, see
            // the same snapshot.
            cachedZoneInfo = GetZoneInfo();
            zoneCircle.Update(cachedZoneInfo);
            
            // The current circle is packed as center with offset applied, radius and squared
            // radius. _SafeZone packs the next circle with w set to 0.
            Shader.SetGlobalVector("_Zone", new Vector4(
                cachedZoneInfo.curZone.center.x + mapOffset.x,
                cachedZoneInfo.curZone.center.y + mapOffset.z, cachedZoneInfo.curZone.radius,
                cachedZoneInfo.curZone.radius *
                cachedZoneInfo.curZone.radius));
            Shader.SetGlobalVector("_SafeZone", new Vector4(
                cachedZoneInfo.nextZone.center.x + mapOffset.x,
                cachedZoneInfo.nextZone.center.y + mapOffset.z, cachedZoneInfo.nextZone.radius, 0));

            gameManager.GameAudioManager.zoneInfo = cachedZoneInfo;
            gameManager.HUD.zoneSchemeView.SetStateInfo(cachedZoneInfo);
            gameManager.HUD.zoneSchemeView.UpdatePlayerImage();
            gameManager.HUD.SetSafeZoneInfo(cachedZoneInfo);
            gameManager.HUD.minimap.SetSafeZoneInfo(cachedZoneInfo);
            // The cast truncates, so 59.7 becomes 59 and is shown as 0 min 59 sec. Damage below is
            // therefore applied about once per second.
            if ((int) cachedZoneInfo.remainingTime != lastSecondsLeft) {
                lastSecondsLeft = (int) cachedZoneInfo.remainingTime;
                var min = (int) cachedZoneInfo.remainingTime / 60;
                var sec = (int) cachedZoneInfo.remainingTime % 60;
                gameManager.HUD.zoneSchemeView.UpdateStateTime(cachedZoneInfo.state, min, sec);

                //Bots damage 
                var count = gameManager.BotManager.bots.Count;
                for (var i = 0; i < count; i++) {
                    var botController = gameManager.BotManager.bots[i];
                    // Bots outside the current circle take the step's damage rounded up. Kneeling
                    // bots take 1000 instead, and ambush bots are skipped.
                    if (botController.surpriseAmbush == false &&
                        IsPointInZone(botController.avatarController.character.transform.position, cachedZoneInfo)) {
                        var damage = botController.avatarController.CurrentState !=
                                     AvatarController.State.Knee
                            ? Mathf.CeilToInt(cachedZoneInfo.damage)
                            : 1000;
                        gameManager.BotManager.HitBot(-1, botController.avatarController, -1, damage, false, true);
                    }
                }

                //Main player damage
                if (gameManager.AvatarManager.LocalAvatar != null &&
                    gameManager.AvatarManager.LocalAvatar.CurrentState != AvatarController.State.Initial &&
                    IsPointInZone(gameManager.AvatarManager.LocalAvatar.character.transform.position,
                        cachedZoneInfo)) {
                    // The local player only gets a damage label here. The label is skipped while
                    // the avatar is still in its Initial state.
                    gameManager.EffectManager.CreateDotLabel(
                        gameManager.AvatarManager.LocalAvatar.character.head.position + Vector3.up,
                        cachedZoneInfo.damage);
                }
            }

            gameManager.HUD.zoneSchemeView.UpdateRedZoneProgress();

            // Notifications fire only on transitions, not on every tick spent in a state.
            if (lastState != cachedZoneInfo.state) {
                ShowZoneStateChanged(cachedZoneInfo);
                lastState = cachedZoneInfo.state;
            }
        }

        private void ShowZoneStateChanged(ZoneInfo zoneInfo) {
            // Blue and ZoneLimited transitions produce no message or sound.
            switch (zoneInfo.state) {
                case ZoneState.BlueRedStatic:
                    if (!firstMessageShowed) {
                        firstMessageShowed = true;
                        gameManager.NotificationManager.ZoneDetected();
                    }
                    else
                        gameManager.NotificationManager.ZoneMoveComplete();

                    gameManager.GameAudioManager.newZoneAudioSource.Play();
                    break;
                case ZoneState.BlueRedDynamic:
                    gameManager.NotificationManager.ZoneMoved();
                    gameManager.GameAudioManager.zoneMoveStartAudioSource.Play();
                    break;
                default:
                    break;
            }
        }

        internal bool IsPointInRedZone(Vector3 position) {
            return IsPointInZone(position, cachedZoneInfo);
        }

        /// <summary>
        /// Unsafe means outside the next circle, using the cached snapshot. During Blue nothing is
        /// unsafe.
        /// </summary>
        internal bool IsPointInUnsafeZone(Vector3 position) {
            if (cachedZoneInfo.state == ZoneState.Blue)
                return false;

            if (new Vector2(cachedZoneInfo.nextZone.center.x + mapOffset.x,
                cachedZoneInfo.nextZone.center.y + mapOffset.z).SqrDistance(new Vector2(position.x, position.z)) >
                cachedZoneInfo.nextZone.radius * cachedZoneInfo.nextZone.radius)
                return true;

            return false;
        }

        internal bool IsPointInGreenZone(Vector3 position) {
            // Recomputes instead of reading the cache, so it is current even before the first
            // Update. The boundary counts as green.
            var info = GetZoneInfo();
            if (info.state == ZoneState.Blue)
                return true;

            if (new Vector2(info.nextZone.center.x + mapOffset.x, info.nextZone.center.y + mapOffset.z).SqrDistance(
                new Vector2(position.x, position.z)) <= info.nextZone.radius * info.nextZone.radius)
                return true;

            return false;
        }

        /// <summary>
        /// True means outside the current circle, which is the damaging area. A point exactly on
        /// the edge counts as inside, and only x and z of position are used.
        /// </summary>
        internal bool IsPointInZone(Vector3 position, ZoneInfo zoneInfo) {
            if (zoneInfo.state == ZoneState.Blue)
                return false;

            if (new Vector2(zoneInfo.curZone.center.x + mapOffset.x, zoneInfo.curZone.center.y + mapOffset.z)
                .SqrDistance(new Vector2(position.x, position.z)) >
                zoneInfo.curZone.radius * zoneInfo.curZone.radius)
                return true;

            return false;
        }
    }
}
