/*
 * Drives the whole game through the shared fixture and checks the shell around the menu and the
 * match. It covers the loading canvas while scenes change, and the error window with its log and
 * analytics entries for a logged exception. It also covers the lobby disconnect window through an
 * offline spell and a reconnect, and the settings window's audio switches against the mixer and
 * PlayerPrefs. Frames advance only through the fixture's polling calls, so an assert placed
 * straight after a call checks state that call sets at once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Client.UI;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace Client.Tests
{
    /// <summary>The game's shell around the menu and the match: the loading screen, the error window, the lobby's disconnect window, the audio switches.</summary>
    [Collection("Game")]
    public sealed class ShellTests
    {
        private readonly GameFixture game;

        /// <summary>
        /// Collection("Game") gives every class in the collection the same fixture and runs them
        /// one at a time, so the game is wherever the last test left it. Waiting for the main menu
        /// here gives each test the same starting point.
        /// </summary>
        public ShellTests(GameFixture game)
        {
            this.game = game;
            game.RunUntilMainMenu();
        }

        // A live object of that name under that parent, or null (a look-up by Find would make up a blank one).
        private static GameObject Live(string name, Transform parent = null)
        {
            // FindObjectsOfType returns only active objects, and with the default null parent the
            // check matches root objects only.
            return Object.FindObjectsOfType<Transform>().Where(t => t.name == name && t.parent == parent).Select(t => t.gameObject).FirstOrDefault();
        }

        private static Transform MainCanvas(string path)
        {
            // GameObject.Find needs MainCanvas to be active, while Transform.Find takes a
            // slash-separated path below it and also reaches inactive children. A missing path
            // gives null, so the callers' GetComponent would throw.
            return GameObject.Find("MainCanvas").transform.Find(path);
        }

        private void RunFrame()
        {
            // Waits until the frame counter passes the current one, so at least one frame runs;
            // used where a click's effect shows only on the next frame.
            var end = Time.frameCount + 1;
            game.RunFramesUntil(() => Time.frameCount >= end);
        }

        [Fact]
        public void TheLoadingScreenShowsWhileAMatchAndTheMenuLoadAndHidesAfter()
        {
            var main = Object.FindObjectOfType<Main>();
            Assert.Null(Live("LoadingCanvas(Clone)", main.transform));
            var screen = Object.FindObjectOfType<MainMenu.UI.MatchSearchingScreen>().transform;
            // The first button opens the search screen and the second starts the search that leads
            // into the match.
            screen.Find("openScreenButton").GetComponent<Button>().onClick.Invoke();
            screen.Find("startSearchingButton").GetComponent<Button>().onClick.Invoke();
            game.RunFramesUntil(() => Main.CurrentState == Main.State.LoadingGame);
            Assert.NotNull(Live("LoadingCanvas(Clone)", main.transform));
            game.RunFramesUntil(() => Main.CurrentState == Main.State.Game);
            // Reaching the Game state is not enough: the canvas stays up until the game manager is
            // ready.
            Assert.NotNull(Live("LoadingCanvas(Clone)", main.transform));
            // The manager is private in Main, so reflection reads it in order to wait on its
            // IsReady flag.
            var manager = (Game.MultiplayerGameManager)typeof(Main).GetField("gameManager", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(main);
            game.RunFramesUntil(() => manager.IsReady && Live("LoadingCanvas(Clone)", main.transform) == null);

            Main.LoadMainMenu();
            // LoadMainMenu shows the loading canvas at once, before any frame runs.
            Assert.NotNull(Live("LoadingCanvas(Clone)", main.transform));
            game.RunUntilMainMenu();
            Assert.Null(Live("LoadingCanvas(Clone)", main.transform));
        }

        [Fact]
        public void AnExceptionLoggedInTheMenuGoesToTheSessionLogAndAnalyticsAndShowsTheErrorWindowUntilClosed()
        {
            Exception exception;
            try
            {
                // Throwing and catching gives the exception a stack trace, which the window shows.
                // The random suffix keeps the message unique, so the searches below match only
                // this exception.
                throw new InvalidOperationException("Shell test " + Guid.NewGuid().ToString("N"));
            }
            catch (Exception e)
            {
                exception = e;
            }
            Debug.LogException(exception);
            // This exception is expected, so it is taken out of the fixture's recorded exceptions.
            game.Exceptions.RemoveAll(e => e.Contains(exception.Message));

            var caption = "InvalidOperationException: " + exception.Message;
            // The session log entry is "Exception " followed by the type name, a colon and the
            // message, which is the same caption the window shows.
            Assert.Contains("Exception " + caption, File.ReadAllText(Path.Combine(Application.persistentDataPath, "SessionLog.txt")));
            Assert.True(ErrorWindow.Enabled);
            var window = Object.FindObjectOfType<ErrorWindow>();
            Assert.Equal(caption, window.windowCaptionText.text);
            Assert.Equal(exception.StackTrace, window.windowBodyText.text);
            Assert.Equal("Close", window.buttonText.text);
            // The analytics event reaches the lobby server only after some frames, so this polls
            // for an Error event from the local profile whose msg equals the caption.
            game.RunFramesUntil(() => game.LobbyServer.AnalyticsEvents.Exists(e => e.name == "Error"
                && e.profileId == game.Lobby.LocalProfile.id && e.parameters.TryGetValue("msg", out var msg) && Equals(msg, caption)));

            // The button's field is mainMenuButton but its label reads Close. Pressing it hides
            // the window and leaves the game in the main menu.
            window.mainMenuButton.onClick.Invoke();
            RunFrame();
            Assert.False(ErrorWindow.Enabled);
            Assert.Equal(Main.State.MainMenu, Main.CurrentState);
        }

        [Fact]
        public void TheLobbyConnectionLostShowsTheDisconnectWindowAndAfterReconnectTheGameIsBackSignedIn()
        {
            var profileId = game.Lobby.LocalProfile.id;
            // The finally block brings the server back even when an assert fails, so later tests
            // sharing the fixture do not start against an offline lobby.
            game.LobbyServer.GoOffline();
            try
            {
                game.RunFramesUntil(() => Live("LobbyConnectionCanvas(Clone)") != null);
                var window = Live("LobbyConnectionCanvas(Clone)").transform.Find("Window/Border");
                var button = window.Find("ReconnectButton").gameObject;
                // While connecting, the text shows the connecting message with a count starting at
                // 0, and the Reconnect button is hidden.
                Assert.Equal(LocalizationManager.GetFormat("connectingToServer", 0), window.Find("Text").GetComponent<Text>().text);
                Assert.False(button.activeSelf);

                // Half a minute without the server (the window counts at most 0.1 s a frame): the reason and the Reconnect button show; Reconnect starts the count again.
                game.RunFramesUntil(() => button.activeSelf, 0.1f);
                Assert.Equal(LocalizationManager.GetLocalizedValue("serverNotReachable"), window.Find("Text2").GetComponent<Text>().text);
                button.GetComponent<Button>().onClick.Invoke();
                RunFrame();
                Assert.False(button.activeSelf);
                Assert.Equal(LocalizationManager.GetFormat("connectingToServer", 0), window.Find("Text").GetComponent<Text>().text);
            }
            finally
            {
                game.LobbyServer.GoOnline();
            }
            // Back online, the window closes by itself. The unchanged profile id shows the game
            // signed in again to the same profile rather than as a new guest.
            game.RunFramesUntil(() => Live("LobbyConnectionCanvas(Clone)") == null);
            Assert.True(game.Lobby.IsAuthorized);
            Assert.Equal(profileId, game.Lobby.LocalProfile.id);
            game.RunUntilMainMenu();
        }

        [Fact]
        public void TheSettingsWindowsMusicAndSoundSwitchesSetTheMixerAndAreKeptInPlayerPrefs()
        {
            // The mixer's parameter values are read from its private parameters dictionary; both
            // volumes start at 0.
            var mixer = (Dictionary<string, float>)typeof(AudioMixer).GetField("parameters", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Main.MasterAudioMixer);
            Assert.Equal(0f, mixer["MusicVolume"]);
            Assert.Equal(0f, mixer["SoundEffectsVolume"]);
            // Each call clicks the header's settings icon, checks that the settings window is
            // shown, and returns the named switch from it.
            Func<string, SwitchButton> open = name =>
            {
                MainCanvas("Head/Content/IconSettings").GetComponent<Button>().onClick.Invoke();
                Assert.True(MainCanvas("Settings(Clone)").gameObject.activeSelf);
                return MainCanvas("Settings(Clone)/Window/" + name).GetComponent<SwitchButton>();
            };
            // The click goes straight to the switch's IPointerClickHandler as a left click, with
            // no event system or raycast in between.
            Action<SwitchButton> press = button => ((IPointerClickHandler)button).OnPointerClick(new PointerEventData(null) { button = PointerEventData.InputButton.Left });

            press(open("MusicSwitch"));
            // Switching music off sets its volume to -100 and leaves sound effects alone.
            Assert.Equal(-100f, mixer["MusicVolume"]);
            Assert.Equal(0f, mixer["SoundEffectsVolume"]);
            press(open("SoundEffectsSwitch"));
            Assert.Equal(-100f, mixer["SoundEffectsVolume"]);
            // The default of 1 makes a missing key fail the check; 0 is what a switch turned off
            // stores.
            Assert.Equal(0, PlayerPrefs.GetInt("MusicVolume", 1));
            Assert.Equal(0, PlayerPrefs.GetInt("SoundEffectsVolume", 1));

            // The menu loaded again: its new settings window shows both switches off, as kept; switched on, the mixer is back at full volume.
            Main.LoadMainMenu();
            game.RunUntilMainMenu();
            var music = open("MusicSwitch");
            var sound = open("SoundEffectsSwitch");
            Assert.False(music.IsEnabled);
            Assert.False(sound.IsEnabled);
            press(music);
            press(sound);
            Assert.Equal(0f, mixer["MusicVolume"]);
            Assert.Equal(0f, mixer["SoundEffectsVolume"]);
            // Here the default is 0, so the check passes only if 1 was stored for music switched
            // back on.
            Assert.Equal(1, PlayerPrefs.GetInt("MusicVolume", 0));
            MainCanvas("Settings(Clone)/Window/CloseButton").GetComponent<Button>().onClick.Invoke();
            Assert.False(MainCanvas("Settings(Clone)").gameObject.activeSelf);
        }
    }
}
