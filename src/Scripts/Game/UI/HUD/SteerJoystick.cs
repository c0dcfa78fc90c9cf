/*
 * On-screen steering control. The left and right buttons, or the A and D keys, move a value within
 * -1..1, and the value is shown by rotating an origin image.
 */
using Client.MonoBehaviours;
using Client.UI;
using Client.UI.Concealers;
using UnityEngine;

namespace Client.Game.HUD
{
    internal class SteerJoystick
    {
        private Transform originTransform;
        private ExtendedButton buttonLeft;
        private ExtendedButton buttonRight;
        private float lastInput;

        public readonly IObjectConcealer concealer;

        public float Sensitivity
        {
            get;
            set;
        }

        public float Input
        {
            get;
            private set;
        }


        // Public methods

        public SteerJoystick(HUDView hud)
        {
            // Change per second while a direction is held. At 7, the value goes from 0 to full
            // lock in about 0.14 s.
            Sensitivity = 7;

            var prefab = Resources.Load<Transform>(Client.UI.ResourcesInfo.steerJoystickPrefabPath);
            var transform = UnityEngine.Object.Instantiate(prefab, hud.canvas.transform.Find("Joysticks"), false);
            transform.name = prefab.name;
            originTransform = transform.Find("Origin");
            buttonLeft = transform.FindChildComponent<ExtendedButton>("ButtonLeft");
            buttonRight = transform.FindChildComponent<ExtendedButton>("ButtonRight");
            buttonLeft.pressOnPointerEnter = buttonRight.pressOnPointerEnter = true;

            var concealer = new AlphaScaleConcealer(transform.gameObject, false);
            concealer.Speed = 10;
            concealer.SetUpdater(hud);
            this.concealer = concealer;
        }

        public void Update()
        {
            // Left takes priority when both directions are held.
            if (buttonLeft.IsPressed || UnityEngine.Input.GetKey(KeyCode.A))
            {
                Input -= Time.deltaTime * Sensitivity;
                if (Input < -1)
                {
                    Input = -1;
                }
            }
            else if (buttonRight.IsPressed || UnityEngine.Input.GetKey(KeyCode.D))
            {
                Input += Time.deltaTime * Sensitivity;
                if (Input > 1)
                {
                    Input = 1;
                }
            }
            else if (!Input.Equals(0))
            {
                // With no input, each frame removes a fraction Time.deltaTime·Sensitivity of the
                // remaining value. For example, 0.5 at 60 fps becomes about 0.44.
                Input = Mathf.Lerp(Input, 0, Time.deltaTime * Sensitivity);
            }

            if (!lastInput.Equals(Input))
            {
                // Full right (1) rotates the origin -45 degrees around z, and full left +45. The
                // rotation is written only when the value changed.
                originTransform.rotation = Quaternion.Euler(0, 0, Input * -45);
            }
            lastInput = Input;
        }
    }
}
