/*
 * Shakes a UI element on each update tick. Its rotation moves in a bounded random walk, and its
 * anchored position jumps to a random point in a square around where it started. Enable captures
 * the rest rotation and position and registers with the updater; Disable restores both and
 * unregisters. The parameterless base constructor leaves no updater, so SetUpdater must be called
 * before Enable, or UpdateEnabled refuses the change with a warning.
 */
using System;

using UnityEngine;

namespace Client.UI
{
    internal class ObjectShaker : Updatable
    {
        private RectTransform target;
        private Quaternion defaultRotation;
        private Vector2 defaultPosition;

        private float minPositionX;
        private float maxPositionX;

        private float minPositionY;
        private float maxPositionY;

        public ObjectShaker(Transform obj)
        {
            // A target that isn't a RectTransform becomes null here, and Enable then refuses to
            // start.
            target = obj as RectTransform;

            DeltaPositionRange = 5f;
            DeltaRotationRange = 10f;
        }

        /// <summary>
        /// Total rotation applied since Enable, which UpdateRotation keeps within
        /// ±DeltaRotationRange.
        /// </summary>
        private float deltaRotation;
        private float deltaPositionRange;

        public float DeltaPositionRange
        {
            get { return deltaPositionRange; }
            set
            {
                deltaPositionRange = value;

                // The bounds are recomputed only while shaking; otherwise Enable computes them
                // from the captured position.
                if(UpdateEnabled)
                {
                    CalculatePositionsRange();
                }
            }
        }
        public float DeltaRotationRange
        {
            get;
            set;
        }

        public void SetTarget(Transform target)
        {
            // While shaking, Disable restores the old target's rest pose and Enable captures the
            // new target's.
            if(UpdateEnabled)
            {
                Disable();
                this.target = target as RectTransform;
                Enable();
            }else
            {
                this.target = target as RectTransform;
            }
        }

        public void Enable()
        {
            if(target == null)
            {
                Debug.LogWarning("Can not enable shaking, because the target is null");
                return;
            }

            if(UpdateEnabled)
                return;

            deltaRotation = 0f;
            defaultRotation = target.localRotation;
            defaultPosition = target.anchoredPosition;
            CalculatePositionsRange();

            UpdateEnabled = true;
        }
        public void Disable()
        {
            if(!UpdateEnabled)
                return;

            target.localRotation = defaultRotation;
            target.anchoredPosition = defaultPosition;

            UpdateEnabled = false;
        }

        public override void Update()
        {
            UpdateRotation();
            UpdatePosition();
        }

        protected virtual void UpdateRotation()
        {
            float delta;

            // Steps back toward zero whenever the total is positive, otherwise steps forward. With
            // range 10, a total of 0 might add 7 (total 7), then add -9 (total -2), then add a
            // value in [0, 10], so the total never leaves [-10, 10].
            if(deltaRotation > 0)
            {
                delta = UnityEngine.Random.Range(0f, -DeltaRotationRange);
            }else
            {
                delta = UnityEngine.Random.Range(0f, DeltaRotationRange);
            }

            deltaRotation += delta;

            target.Rotate(Vector3.forward, delta);
        }
        protected virtual void UpdatePosition()
        {
            // Each tick picks a fresh point rather than an offset from the last one: rest position
            // (100, 50) with range 5 gives x in [95, 105] and y in [45, 55].
            var newPosX = UnityEngine.Random.Range(minPositionX, maxPositionX);
            var newPosY = UnityEngine.Random.Range(minPositionY, maxPositionY);

            target.anchoredPosition = new Vector2(newPosX, newPosY);
        }

        private void CalculatePositionsRange()
        {
            minPositionX = defaultPosition.x - DeltaPositionRange;
            maxPositionX = defaultPosition.x + DeltaPositionRange;

            minPositionY = defaultPosition.y - DeltaPositionRange;
            maxPositionY = defaultPosition.y + DeltaPositionRange;
        }
    }
}
