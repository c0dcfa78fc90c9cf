/*
 * Builds a strip of toggles under a canvas, one toggle per registered view, and makes them act as
 * an exclusive switch. Turning a toggle on turns the others off and shows its view; turning it off
 * hides the view. Subclasses supply the root object, the toggle instance and the way its label is
 * set. The strip itself is shown and hidden through a concealer, and Hide records which toggle was
 * on so that Show can turn it back on.
 */
using System.Collections.Generic;
using Client.UI.Concealers;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Client.UI
{
    /// <summary>
    /// Класс представляет из себя набор кнопок, каждая из которых отвечает за конкретный UI, и управляет им - включает/выключает его
    /// </summary>
    internal abstract class ContentControlButtons : IMenuView
    {
        private List<Toggle> toggles = new List<Toggle>();
        /// <summary>
        /// Index of the toggle that was on at the last Hide. It stays -1 until Hide finds one, and
        /// Show restores a toggle only when the index isn't -1.
        /// </summary>
        private int enabledToggleIdx = -1;

        public readonly Transform rootTransform;
        protected readonly IObjectConcealer concealer;

        protected abstract Transform InstantiateRootTransform();
        protected abstract Toggle InstantiateToggle();
        protected abstract void SetToggleText(Transform toggleRoot, string text);

        /// <summary>
        /// InstantiateRootTransform runs from this base constructor, before any derived constructor
        /// body, so overrides can't rely on fields that the subclass sets there.
        /// </summary>
        public ContentControlButtons(Transform canvasTransform)
        {
            rootTransform = InstantiateRootTransform();
            rootTransform.SetParent(canvasTransform,false);

            concealer = new SimpleObjectConcealer(rootTransform.gameObject, false);
        }

        public virtual void AddGroupConcealer(IMenuView view, string toggleText, bool isTurnedOn = false)
        {
            Toggle toggle = InstantiateToggle();
            toggles.Add(toggle);
            toggle.transform.SetParent(rootTransform,false);
            SetToggleText(toggle.transform, toggleText);

            // Setting the other toggles off fires their own listeners, which hide their views
            // before this view is shown.
            toggle.onValueChanged.AddListener((isOn) =>
            {
                if (isOn)
                {
                    foreach (Toggle t in toggles)
                    {
                        if (t != toggle)
                        {
                            t.isOn = false;
                        }
                    }

                    view.Show();
                }else
                {
                    view.Hide();
                }
            });
            // Unity's Toggle raises onValueChanged only when the value actually changes, so the
            // view is shown or hidden here only if isTurnedOn differs from the toggle's initial
            // state.
            toggle.isOn = isTurnedOn;
        }

        public void DisableAll()
        {
            // Stops at the first toggle that is on, relying on the listener to keep at most one
            // toggle on.
            for (int i = 0; i < toggles.Count; i++)
            {
                if (toggles[i].isOn)
                {
                    toggles[i].isOn = false; 
                    break;
                }
            }
        }


        public bool TryEnableControl(int index)
        {
            // With 3 toggles, index 3 fails here because 3 < 4. Turning a toggle on runs its
            // listener, which switches the others off.
            if (toggles.Count < index + 1)
            {
                return false;
            }

            toggles[index].isOn = true;

            return true;
        }

        public void Show()
        {
            concealer.Show();
            if (enabledToggleIdx != -1)
            {
                toggles[enabledToggleIdx].isOn = true;
            }
        }

        public void Hide()
        {
            concealer.Hide();
            for (int i = 0; i < toggles.Count; i++)
            {
                if (toggles[i].isOn)
                {
                    enabledToggleIdx = i;
                    toggles[i].isOn = false;
                    break;
                }
            }
        }

        public int GetControlsCount()
        {
            return toggles.Count;
        }
    }
}
