using System.Collections.Generic;
using System.Reflection;
using Client.MainMenu.UI.MatchResultView;
using Client.UI;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Client.Tests
{
    public class UiLogicTests
    {
        public UiLogicTests()
        {
            Application.printLog = false;
            EngineLoop.Reset();
        }

        [Theory]
        [InlineData(null, 0u)]
        [InlineData("", 2166136261u)]     // FNV-1a offset basis
        [InlineData("foobar", 0xbf9cf968u)] // FNV-1a reference value
        public void ComputeStringHashIsFnv1a(string text, uint hash)
        {
            // A null string hashes to 0, not to the offset basis an empty string gets.
            Assert.Equal(hash, StringHelper.ComputeStringHash(text));
        }

        [Theory]
        [InlineData(StarsObject.ConfigOrder.Ascending, 15, "ten")]   // most points reached
        [InlineData(StarsObject.ConfigOrder.Ascending, -1, null)]    // below every step: sprite kept
        [InlineData(StarsObject.ConfigOrder.Descending, 2, "three")] // best place not worse than it
        [InlineData(StarsObject.ConfigOrder.Descending, 11, null)]
        public void StarsShowTheSpriteOfTheStepReached(StarsObject.ConfigOrder order, int points, string sprite)
        {
            var go = new GameObject("Stars");
            var image = go.AddComponent<Image>();
            go.AddComponent<AspectRatioFitter>();
            var stars = go.AddComponent<StarsObject>();
            // The steps are given out of order, so the sprite must be chosen by point value, not
            // by position. Ascending cases expect the highest step at or below the points: 15
            // gives ten, and -1 reaches none. Descending cases expect the lowest step at or above
            // them: 2 gives three, and 11 reaches none.
            var steps = order == StarsObject.ConfigOrder.Ascending
                ? new[] { Step(10, "ten"), Step(0, "zero"), Step(20, "twenty") }
                : new[] { Step(3, "three"), Step(1, "one"), Step(10, "ten") };
            Serialize(stars, "config", steps);
            // The icon is a SpriteIcon on the same object as the Image whose sprite the test
            // reads.
            Serialize(stars, "icon", go.AddComponent<SpriteIcon>());
            stars.Order = order;

            stars.Set(points);

            // Sprites are compared by name, and an Image with no sprite set compares as null.
            Assert.Equal(sprite, image.sprite == null ? null : image.sprite.name);
        }

        /// <summary>
        /// Resources.Load gives null when no sprite of that name exists.
        /// </summary>
        static StarsObject.Config Step(int points, string sprite) =>
            new StarsObject.Config { points = points, sprite = Resources.Load<Sprite>(sprite) };

        // as Unity's serializer fills the component's [SerializeField]s
        static void Serialize(object target, string field, object value) =>
            target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);

        // stands in for the HUD, which calls Update on the timers that registered with it once a frame
        private class Updater : IObservable<IUpdatable>
        {
            /// <summary>
            /// The list is public so the test can call Update on each registered timer itself.
            /// </summary>
            public readonly List<IUpdatable> observers = new List<IUpdatable>();
            public void AddObserver(IUpdatable observer) => observers.Add(observer);
            public void RemoveObserver(IUpdatable observer) => observers.Remove(observer);
        }

        [Theory]
        [InlineData(false, 1)]
        [InlineData(true, 2)]
        public void TimerFiresAfterItsIntervalAndRepeatsOnlyWhenLooping(bool loop, int fires)
        {
            var updater = new Updater();
            var timer = new UITimer(updater) { Loop = loop };
            int fired = 0;
            timer.OnTimeElapsed.AddListener(() => fired++);
            timer.SetInterval(1f);
            timer.Start();
            // Six frames of 0.4 s make 2.4 s, which is two whole 1 s intervals. After the second
            // frame only 0.8 s has passed, so nothing has fired yet.
            for (int frame = 0; frame < 6; frame++)
            {
                EngineLoop.Step(0.4f);
                // The copy lets a timer remove itself from the list during Update without breaking
                // the loop.
                foreach (var observer in updater.observers.ToArray())
                    observer.Update();
                if (frame == 1)
                    Assert.Equal(0, fired);
            }
            // A one-shot timer fires once, at 1.2 s, then stops and leaves the updater's list. A
            // looping timer fires twice and stays registered.
            Assert.Equal(fires, fired);
            Assert.Equal(loop, timer.IsEnabled);
            Assert.Equal(loop ? 1 : 0, updater.observers.Count);
        }
    }
}
