/*
 * Shows short text messages on the HUD using a small pool of note objects that are reused in
 * rotation. The constructor instantiates the messenger prefab under the HUD canvas, and notes are
 * created lazily by ShowMessage until maxNotes exist. Each note owns a timer, driven by the HUD
 * updater, that hides the note when its show time elapses. Each note also has a concealer that
 * shows and hides it, built from one shared builder.
 */
using System.Collections.Generic;
using Client.UI.Concealers.Builders;
using UnityEngine;

namespace Client.Game.HUD
{
    class Messenger
    {
        /// <summary>
        /// Pool size. Once this many notes exist, new messages overwrite earlier notes in rotation
        /// instead of creating more.
        /// </summary>
        private const int maxNotes = 3;
        private readonly List<Note> notes = new List<Note>();

        private Transform notePrefab;
        private Transform contentTransform;
        /// <summary>
        /// Index of the note most recently handed out, used to continue the rotation once the pool
        /// is full.
        /// </summary>
        private int lastNote;
        private UI.IObservable<UI.IUpdatable> updater;
        public readonly Transform transform;

        private ConcealerBuilder concealerBuilder;


        // Public methods

        public Messenger(HUDView hud, string path)
        {
            var root = Resources.Load<Transform>(path);
            // Taken from the loaded prefab itself rather than the instance, so new notes are
            // clones of the unmodified template.
            notePrefab = root.Find("Content/Message");

            transform = UnityEngine.Object.Instantiate(root, hud.canvas.transform, false);
            contentTransform = transform.Find("Content");

            concealerBuilder = new UI.Concealers.Builders.AlphaScaleConcealerBuilder(hud);
            updater = hud;
        }

        public void ShowMessage(string message, float time = 5)
        {
            var note = GetInvisibleNote();
            note.ShowTime = time;
            note.Show(message);
        }


        // Private methods

        private Note GetInvisibleNote()
        {
            if (notes.Count == 0)
            {
                // The instance's own Message child becomes note 0. Trace: the first call adds it,
                // then adds a clone at index 1 and returns that; the second call returns a new
                // note at index 2; with three notes the third call wraps lastNote 2 + 1 = 3 down
                // to 0, then 1, 2, 0 and so on.
                notes.Add(new Note(transform.Find("Content/Message"), concealerBuilder, updater));
            }

            var index = -1;
            if (notes.Count < maxNotes)
            {
                notes.Add(InstantiateNewNote());
                index = notes.Count - 1;
            }
            else
            {
                index = lastNote + 1;
                if (index >= maxNotes)
                {
                    index -= maxNotes;
                }
            }
            lastNote = index;
            return notes[index];
        }

        private Note InstantiateNewNote()
        {
            return new Note(UnityEngine.Object.Instantiate(notePrefab, contentTransform, false), concealerBuilder, updater);
        }


        // Nested types

        private class Note
        {
            private Transform transform;
            private UI.ITextMeshProUGUIAdapter messageLabel;
            private UI.Concealers.IObjectConcealer concealer;
            private UI.UITimer timer;


            public Note(Transform root, ConcealerBuilder concealerBuilder, UI.IObservable<UI.IUpdatable> timerUpdater)
            {
                transform = root;
                messageLabel = root.GetComponent<UI.ITextMeshProUGUIAdapter>();

                this.timer = new UI.UITimer(timerUpdater);
                ShowTime = 5;
                timer.OnTimeElapsed.AddListener(Hide);

                // The builder is shared by every note, so TargetObject must be set right before
                // BuildConcealer for the concealer to act on this note.
                concealerBuilder.TargetObject = transform.gameObject;
                this.concealer = concealerBuilder.BuildConcealer();
            }

            public float ShowTime
            {
                set
                {
                    // Negative show times are clamped to zero before reaching the timer.
                    if (value < 0)
                    {
                        value = 0;
                    }
                    timer.SetInterval(value);
                }
            }

            public bool IsVisible
            {
                get
                {
                    return concealer.IsVisible;
                }
            }

            public void Show(string message)
            {
                messageLabel.Text = message;
                // Moving the note to the end of its parent's children places the newest message
                // after the others in layout and draw order.
                transform.SetAsLastSibling();
                concealer.Show();
                // The timer restarts on every Show, so a reused note gets a full new interval
                // before the Hide listener registered in the constructor fires.
                timer.Start();
            }

            public void Hide()
            {
                concealer.Hide();
            }
        }
    }
}
