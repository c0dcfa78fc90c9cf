/*
 * Runs one supply drop through three states. Prepare shows a beacon at the spot, DropInProgress
 * waits out a delay and then lowers a box from a configured height to the ground, and Dropped
 * leaves the box able to be opened, with a progress ring and a blinking indicator. The owner calls
 * Update every frame, Drop once to leave Prepare, and Open when the box is opened. Visibility is
 * reported by the beacon before landing and by the box afterwards, and box contacts are forwarded
 * only until it lands.
 */
using System;
using Client.MonoBehaviours;
using UnityEngine;

namespace Client.Game.Airdrop
{
    internal class Airdrop
    {
        internal readonly int id;
        internal readonly GameObject airdropBox;

        private readonly GameObject progressObject;
        private readonly Material progressMaterial;
        private readonly GameObject openIndicator;

        private readonly Vector3 targetPosition;
        private GameObject beacon;

        private bool startedDrop;
        private float openTime;
        private float openProgress;

        internal bool vehicleChecked;

        /// <summary>
        /// The value is clamped to 0..1, and the progress object is hidden at 0. A full value sends
        /// 0 to the shader, so 1.3 becomes 1 and the shader gets 0.
        /// </summary>
        internal float OpenProgress
        {
            get => openProgress;
            set
            {
                openProgress = value;
                if (openProgress > 1)
                {
                    openProgress = 1;
                }
                if (openProgress < 0)
                {
                    openProgress = 0;
                }

                progressObject.SetActive(openProgress != 0);
                progressMaterial.SetFloat("_Progress", openProgress == 1 ? 0 : openProgress);
            }
        }

        internal float LifeTime { get; private set; }
        internal bool IsVisible { get; private set; }
        internal State CurrentState { get; private set; } = State.Prepare;
        internal bool IsOpened { get; private set; }

        internal Airdrop(int id, Vector3 position, Action<GameObject> onCollisionHandler)
        {
            this.id = id;

            // Casts down from the drop height over height plus 10 units on the Default layer. The
            // hit becomes the landing point, and without a hit the box lands at the given
            // position.
            if (!Physics.Raycast(new Ray(position + new Vector3(0, Settings.Instance.airdropSettings.height, 0), Vector3.down),
                out var hit, Settings.Instance.airdropSettings.height + 10, LayerMask.GetMask("Default")))
            {
                targetPosition = position;
            }
            else
            {
                targetPosition = hit.point;
            }

            beacon = UnityEngine.Object.Instantiate(Resources.Load<GameObject>("Prefabs/Airdrop/Beacon"));
            beacon.transform.position = position;

            airdropBox = UnityEngine.Object.Instantiate(Resources.Load<GameObject>("Prefabs/Airdrop/AirdropBox"));
            airdropBox.transform.position = position + new Vector3(0, Settings.Instance.airdropSettings.height, 0);

            // Contacts are forwarded only before landing, and this handler is also cleared on
            // landing.
            airdropBox.transform.GetComponentInChildren<AirdropBehaviour>().onEnter = go =>
            {
                if (CurrentState != State.Dropped)
                {
                    onCollisionHandler(go);
                }
            };
            airdropBox.transform.GetComponentInChildren<VisibleBehaviour>().setVisible = isVisible =>
            {
                if (CurrentState != State.Dropped)
                {
                    return;
                }
                IsVisible = isVisible;
            };
            beacon.transform.GetComponentInChildren<VisibleBehaviour>().setVisible = isVisible =>
            {
                if (CurrentState == State.Dropped)
                {
                    return;
                }
                IsVisible = isVisible;
            };

            // The box stays hidden until the drop delay has passed.
            airdropBox.SetActive(false);

            openIndicator = airdropBox.transform.Find("Airdrop_box/Red_indicator").gameObject;
            openIndicator.SetActive(false);

            progressObject = airdropBox.transform.Find("Progress").gameObject;
            progressMaterial = progressObject.GetComponent<MeshRenderer>().material;
            OpenProgress = 0;
        }

        internal void Open()
        {
            // Repeated calls keep the first open time.
            if (IsOpened) return;

            IsOpened = true;
            openTime = Time.time;

            airdropBox.transform.Find("Airdrop_box/Green_indicator").gameObject.SetActive(false);
            progressObject.SetActive(false);
        }

        internal void Update()
        {
            // LifeTime counts from the first Update in any state, so dropDelay is measured from
            // creation, not from Drop. If the delay has already passed, the box appears on the
            // first DropInProgress update.
            LifeTime += Time.deltaTime;

            switch (CurrentState)
            {
                case State.DropInProgress:
                    UpdateDropInProgress();
                    break;
                case State.Dropped:
                    UpdateDropped();
                    break;
            }
        }

        /// <summary>
        /// Throws unless the drop is still in Prepare, so Drop can succeed only once.
        /// </summary>
        internal void Drop()
        {
            if (CurrentState != State.Prepare)
            {
                throw new InvalidOperationException("Drop enable from Prepare state only!");
            }

            CurrentState = State.DropInProgress;
        }

        private void UpdateDropInProgress()
        {
            if (startedDrop)
            {
                // MoveTowards returns the exact target once it is within one step, so the equality
                // check below does detect landing.
                airdropBox.transform.position = Vector3.MoveTowards(airdropBox.transform.position,
                    targetPosition, Settings.Instance.airdropSettings.landingSpeed * Time.deltaTime);

                if (airdropBox.transform.position == targetPosition)
                {
                    CurrentState = State.Dropped;

                    airdropBox.GetComponent<Animation>().Play();
                    airdropBox.GetComponent<AudioSource>().Play();
                    airdropBox.transform.Find("Dust").GetComponent<ParticleSystem>().Play();

                    airdropBox.transform.GetComponentInChildren<AirdropBehaviour>().onEnter = null;
                }
            }
            else if (LifeTime >= Settings.Instance.airdropSettings.dropDelay)
            {
                startedDrop = true;

                airdropBox.SetActive(true);
                // The beacon's particles stop once the box appears.
                foreach (var particle in beacon.GetComponentsInChildren<ParticleSystem>())
                {
                    particle.Stop();
                }
            }
        }

        private void UpdateDropped()
        {
            if (IsOpened)
            {
                var t = Time.time - openTime;
                // After openIndicatorTime the red indicator stays lit, and before that it blinks.
                if (t > Settings.Instance.airdropSettings.openIndicatorTime)
                {
                    openIndicator.SetActive(true);
                }
                else
                {
                    // Toggles once per loop duration, based on global time. With 0.5 s, time 0.2
                    // gives 0 (on) and time 0.7 gives 1 (off).
                    openIndicator.SetActive((int)(Time.time / Settings.Instance.airdropSettings.openIndicatorLoopDuration) % 2 == 0);
                }
            }
        }

        internal enum State
        {
            Prepare,
            DropInProgress,
            Dropped
        }
    }
}
