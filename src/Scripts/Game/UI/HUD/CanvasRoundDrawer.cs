/*
 * Keeps a UI element over a world transform each frame and shows a marker object under that
 * transform. Update projects the target through the main camera into canvas units and adds Offset;
 * SetUITarget must run first so the element sits on the canvas with bottom-left anchors. The
 * marker is instantiated once and reused.
 */
using Client.UI;
using UnityEngine;

namespace Client.Game.HUD
{
    class ObjectTrackerForUI
    {
        public Vector2 Offset
        {
            get;
            set;
        }

        public ObjectTrackerForUI(Canvas canvas, Camera camera)
        {
            this.canvas = canvas;
            this.camera = camera;
            roundPrefab = Resources.Load<Transform>(Client.UI.ResourcesInfo.roundPrefabPath);
        }

        public void Update()
        {
            if (uiObjTransform == null || target == null)
            {
                return;
            }
            // Dividing by scaleFactor turns screen pixels into canvas units: screen x 800 at scale
            // 2 gives 400.
            var viewPos = UnityEngine.Camera.main.WorldToScreenPoint(target.position) / canvas.scaleFactor;
            uiObjTransform.anchoredPosition = new Vector2(viewPos.x, viewPos.y) + Offset;
        }

        public void SetUITarget(RectTransform uiObjectTransform)
        {
            this.uiObjTransform = uiObjectTransform;
            uiObjectTransform.SetParent(canvas.transform, false);
            // Zero anchors measure anchoredPosition from the canvas's bottom-left corner, the same
            // origin screen coordinates use.
            uiObjectTransform.anchorMin = uiObjectTransform.anchorMax = Vector2.zero;
        }

        public Transform Target
        {
            get
            {
                return this.target;
            }
            set
            {
                if (value == null)
                {
                    HideRound();
                }
                this.target = value;
            }
        }

        public void ShowRound()
        {
            if (target == null)
            {
                return;
            }
            if (round == null)
            {
                // Created on the first call only; later calls reparent the same instance.
                round = Object.Instantiate(roundPrefab).gameObject;
            }
            round.gameObject.SetActive(false);
            round.transform.SetParent(target);
            // Parenting makes the marker follow the target; it sits 0.05 units above the target's
            // origin.
            round.transform.position = target.transform.position + new Vector3(0, 0.05f, 0);
            round.SetActive(true);
        }

        public void HideRound()
        {
            if (round == null)
            {
                return;
            }
            round.SetActive(false);
        }

        private Canvas canvas;
        private Camera camera;
        private GameObject round;
        private Transform roundPrefab;
        private RectTransform uiObjTransform;
        private Transform target;
    }
}
