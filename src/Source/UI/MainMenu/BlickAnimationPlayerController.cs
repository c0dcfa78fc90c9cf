/*
 * Lazily created shared registry of BlickAnimationPlayer instances, so that one player's enable
 * can restart every player's timer. The instance is dropped when the last player is removed, and
 * the next Instance access creates a fresh one.
 */
namespace Client.MainMenu.UI {
    using System.Collections.Generic;

    internal class BlickAnimationPlayerController {
        private static object lockObj = new object();
        private static BlickAnimationPlayerController instance;

        private List<BlickAnimationPlayer> players = new List<BlickAnimationPlayer>();

        public static BlickAnimationPlayerController Instance {
            get {
                // Double-checked lock: the instance is created once even if several threads access
                // it first at the same time.
                if(instance == null) {
                    lock(lockObj) {
                        if(instance == null) {
                            instance = new BlickAnimationPlayerController();
                        }
                    }
                }
                return instance;
            }
        }

        private BlickAnimationPlayerController() {
        }

        public void AddPlayer(BlickAnimationPlayer player) {
            // Duplicate registrations are ignored, so each player is reset at most once per
            // ResetTimers call.
            if(!players.Contains(player)) {
                this.players.Add(player);
            }
        }

        public void RemovePlayer(BlickAnimationPlayer player) {
            this.players.Remove(player);
            // Dropping the instance means a later Awake starts with an empty list.
            if(players.Count == 0) {
                instance = null;
            }
        }

        public void ResetTimers() {
            foreach(var player in players) {
                // Unity's null comparison also skips players that are destroyed but still listed.
                if(player != null) {
                    player.Reset();
                }
            }
        }
    }

}
