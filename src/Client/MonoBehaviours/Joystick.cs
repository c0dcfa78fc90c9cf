/*
 * Turns pointer input on a UI element into a virtual stick. A press moves the Origin and End
 * children under the pointer, a drag moves End and computes Horizontal, Vertical and Magnitude,
 * and a release either resets the outputs or latches them. Rotator mode tilts Origin with the
 * horizontal input, and PressableButton only records drag deltas. When resetThreshold is below
 * maxDistance the stick is toggled: a release far enough out keeps the last direction at full
 * strength. Start must run before pointer events, because it finds both children.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Client.MonoBehaviours
{
    public class Joystick : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IDragHandler
    {
        public enum Mode : byte
        {
            Default,
            Rotator,
            PressableButton
        }

        public enum Sensibility : byte
        {
            Linear,
            Porabolic
        }

        public float Horizontal { get; private set; }
        public float Vertical { get; private set; }
        public float Magnitude { get; private set; }
        public bool Pressed { get; private set; }
		public Vector2 DirectionDelta { get; private set; }
		public Vector2 LastPressPos { get; private set; }
        public Mode mode;
        public Sensibility sensibility;
        public float axisValueCoef = 1;
        public float deadZone = 20; // in pixels
        public float pressDistance = 100; // in pixels
        /// <summary>
        /// Radius in pixels at which the stick saturates; the axes are divided by it.
        /// </summary>
        public float maxDistance = 100;
        /// <summary>
        /// Compared with the release distance in OnPointerUp; a value below maxDistance turns
        /// toggling on in Start.
        /// </summary>
        public float resetThreshold = 100;
        public bool isToggled;
        private RectTransform origin;
        private RectTransform end;
        internal Image originImage;

        void Start()
        {
            origin = (RectTransform)transform.Find("Origin").transform;
            originImage = origin.GetComponent<Image>();

            if (mode == Mode.Rotator)
            {
                origin.gameObject.SetActive(true);
            }

            end = transform.Find("End").transform as RectTransform;

            // A toggled stick keeps Origin visible from the start, whatever the mode.
            origin.gameObject.SetActive(resetThreshold < maxDistance);
            this.isToggled = resetThreshold < maxDistance;
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            Pressed = true;

            if (mode == Mode.Default)
            {
                origin.gameObject.SetActive(true);
            }
            origin.position = eventData.position;
            end.position = eventData.position;

            // A non-toggled stick just shows Origin. A toggled one runs OnDrag at once, and
            // because Origin was just moved under the pointer the distance is 0, so a positive
            // deadZone clears any direction latched by the last release.
            if (resetThreshold >= maxDistance)
            {
                origin.gameObject.SetActive(true);
            }
            else
            {
                OnDrag(eventData);
            }
        }

        public void OnDrag(PointerEventData eventData)
        {
            // Set only during a real drag, so the call from OnPointerDown leaves them unchanged.
            if (eventData.dragging)
            {
				DirectionDelta = eventData.delta;
				LastPressPos = eventData.position;
            }

            if (mode == Mode.PressableButton)
                return;

            var direction = eventData.position - (Vector2)origin.position;
            var distance = direction.magnitude;
            // Past maxDistance, direction becomes a unit vector, End is pinned to the rim and
            // Magnitude saturates at 1.
            if (distance > maxDistance)
            {
                direction *= 1f / distance;
                end.position = (Vector2)origin.position + direction * maxDistance;

                if (mode == Mode.Rotator)
                {
                    // Tilts by up to 30 degrees, opposite in sign to the horizontal component.
                    origin.rotation = Quaternion.Euler(0f, 0f, -direction.x * 30);
                }

                Magnitude = 1;
            }
            else if (distance < deadZone)
            {
                // Inside the dead zone all outputs are zero; in Default mode End still follows the
                // pointer.
                if (mode == Mode.Default)
                {
                    end.position = eventData.position;
                }
                else
                {
                    end.rotation = Quaternion.identity;
                }

                Magnitude = 0;
                direction.x = 0;
                direction.y = 0;
            }
            else
            {
                // Scales the components into -1..1; with maxDistance 100 and the pointer 50 px to
                // the right, direction is (0.5, 0) and Magnitude is 0.5.
                var coef = 1f / maxDistance;
                direction *= coef;
                end.position = eventData.position;
                if (mode == Mode.Rotator)
                {
                    origin.rotation = Quaternion.Euler(0f, 0f, -direction.x * 30);
                }
                Magnitude = distance * coef;
                if (sensibility == Sensibility.Porabolic)
                {
                    // The curve 2m - m² keeps 0 and 1 fixed and lifts the middle, so 0.5 becomes
                    // 0.75.
                    Magnitude = 2 * Magnitude - Magnitude * Magnitude;
                }
            }

            Horizontal = direction.x * axisValueCoef;
            Vertical = direction.y * axisValueCoef;
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            if (mode == Mode.Default || mode == Mode.PressableButton)
            {
                if (resetThreshold >= maxDistance)
                {
                    origin.gameObject.SetActive(false);
                }
            }

            end.anchoredPosition = Vector2.zero;
            origin.anchoredPosition = Vector2.zero;

            if (mode == Mode.Rotator)
                origin.rotation = Quaternion.identity;

            // With maxDistance 100 and resetThreshold 80, a release at Magnitude 0.9 (90 px)
            // latches and 0.7 (70 px) clears. A latched direction is rescaled to unit length at
            // full Magnitude.
            if (!isToggled || Magnitude * maxDistance <= resetThreshold)
            {
                Horizontal = 0;
                Vertical = 0;
                Magnitude = 0;
            }
            else if (isToggled)
            {
                Magnitude = 1;
                float invSqrt = 1.0f / (float)Math.Sqrt(Horizontal * Horizontal + Vertical * Vertical);
                Horizontal *= invSqrt;
                Vertical *= invSqrt;
            }

            Pressed = false;
        }

        public void Reset(bool force = false)
        {
            // A held or latched stick is left as it is unless force is true.
            if ((!Pressed && !isToggled) || force)
            {
                Pressed = false;
                if (end != null)
                {
                    end.anchoredPosition = Vector2.zero;
                }
                Horizontal = 0;
                Vertical = 0;
                Magnitude = 0;
            }
        }

        private void Update()
        {
            // Cleared every frame, so a nonzero DirectionDelta lasts only from a drag event until
            // the next Update.
            DirectionDelta = Vector2.zero;
        }
    }
}
