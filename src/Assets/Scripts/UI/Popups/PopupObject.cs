/*
 * Wraps a prefab-based UI popup that is created lazily on the first Show. The layout setters store
 * pivot, anchors, position, size, scale and name, and write them to the RectTransform at once only
 * when an instance already exists. Instantiate clones the prefab under the parent, builds the
 * concealer through concealerBuilder, and applies the stored layout. It hides the new instance
 * immediately, and Show then reveals it. The concealer's shown and hidden events are forwarded to
 * OnShown and OnHidden, which exist from construction, so listeners can subscribe before any
 * instance exists.
 */
using Client.UI.Concealers;
using Client.UI.Concealers.Builders;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Client.UI.Popups
{
    abstract class PopupObject : HierarchicalObject, IPopupObject
    {
        Transform prefab;

        /// <summary>
        /// Stays null until the first Show, so members reached before instantiation check transform
        /// first.
        /// </summary>
        IObjectConcealer mainConcealer;

        Vector2 anchoredPosition;
        Vector2 pivot;
        Vector2 anchorMin;
        Vector2 anchorMax;
        Vector2 defaultSize;

        Vector2 size;

        string name;

        public UnityEngine.UI.Button.ButtonClickedEvent OnShown { get; private set; }
        public UnityEngine.UI.Button.ButtonClickedEvent OnHidden { get; private set; }

        protected abstract Transform DownloadPrefab();
        protected ConcealerBuilder concealerBuilder = new SimpleConcealerBuilder();

        float scale = 1.0f;

        /// <summary>
        /// DownloadPrefab is called from this base constructor, before any derived constructor body
        /// has run.
        /// </summary>
        public PopupObject()
        {
            prefab = DownloadPrefab();
            // size starts as the prefab's actual rect size, while defaultSize is its sizeDelta,
            // which ApplyScale multiplies.
            size = (prefab.transform as RectTransform).rect.size;
            defaultSize = (prefab.transform as RectTransform).sizeDelta;

            OnShown = new UnityEngine.UI.Button.ButtonClickedEvent();
            OnHidden = new UnityEngine.UI.Button.ButtonClickedEvent();

            SetDefaults();
        }

        public void SetName(string name)
        {
            this.name = name;
            if (transform != null)
            {
                ApplyName();
            }
        }

        public bool IsVisible
        {
            get
            {
                // The transform check short-circuits, so this returns false without touching the
                // concealer before instantiation.
                return transform != null && mainConcealer.IsVisible;
            }
        }

        public void SetPivot(Vector2 value)
        {
            pivot = value;
            if (transform != null)
            {
                ApplyPivot();
            }
        }

        /// <summary>
        /// Layout values are relative to the parent, so every stored value is written again after
        /// reparenting.
        /// </summary>
        public override void SetParent(Transform parent)
        {
            base.SetParent(parent);
            if (transform != null)
            {
                ApplyParams(transform as RectTransform);
            }
        }

        public void SetAnchors(Vector2 min, Vector2 max)
        {
            anchorMin = min;
            anchorMax = max;
            if (transform != null)
            {
                ApplyAnchors();
            }
        }

        public void SetAnchoredPosition(Vector2 value)
        {
            anchoredPosition = value;
            if (transform != null)
            {
                ApplyAnchoredPosition();
            }
        }

        public virtual void Show()
        {
            // The first call creates and binds the instance; later calls only ask the existing
            // concealer to show.
            if (transform == null)
                transform = Instantiate();
            mainConcealer.Show();
        }

        public void Hide()
        {
            // Does nothing before the first Show or when the popup is already hidden.
            if (transform == null || mainConcealer.IsVisible == false)
                return;
            mainConcealer.Hide();
        }

        /// <summary>
        /// Each case pins the popup to a point of the parent, and inner chooses the pivot. For
        /// example, with LowerLeft and inner true, pivot (0,0) puts the popup's bottom-left corner
        /// on the parent's bottom-left, inside the parent. With inner false, pivot (1,1) puts its
        /// top-right corner there, outside the parent. Alignments not listed leave pivot and
        /// anchors unchanged.
        /// </summary>
        public void SetObjectAlignment(TextAnchor alignment, bool inner)
        {
            switch (alignment)
            {
                case TextAnchor.LowerCenter:
                    SetPivot(new Vector2(0.5f, inner ? 0 : 1));
                    SetAnchors(new Vector2(0.5f, 0f), new Vector2(0.5f, 0f));
                    break;
                case TextAnchor.LowerLeft:
                    SetPivot(new Vector2(inner ? 0 : 1, inner ? 0 : 1));
                    SetAnchors(new Vector2(0f, 0f), new Vector2(0f, 0f));
                    break;
                case TextAnchor.LowerRight:
                    SetPivot(new Vector2(inner ? 1 : 0, inner ? 0 : 1));
                    SetAnchors(new Vector2(1f, 0f), new Vector2(1f, 0f));
                    break;
                case TextAnchor.MiddleCenter:
                    SetPivot(new Vector2(0.5f, 0.5f));
                    SetAnchors(new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f));
                    break;
                case TextAnchor.MiddleLeft:
                    SetPivot(new Vector2(inner ? 0 : 1, 0.5f));
                    SetAnchors(new Vector2(0f, 0.5f), new Vector2(0f, 0.5f));
                    break;
                case TextAnchor.MiddleRight:
                    SetPivot(new Vector2(inner ? 1 : 0, 0.5f));
                    SetAnchors(new Vector2(1f, 0.5f), new Vector2(1f, 0.5f));
                    break;
                case TextAnchor.UpperCenter:
                    SetPivot(new Vector2(0.5f, inner ? 1 : 0));
                    SetAnchors(new Vector2(0.5f, 1f), new Vector2(0.5f, 1f));
                    break;
                case TextAnchor.UpperLeft:
                    SetPivot(new Vector2(inner ? 0 : 1, inner ? 1 : 0));
                    SetAnchors(new Vector2(0f, 1f), new Vector2(0f, 1f));
                    break;
                case TextAnchor.UpperRight:
                    SetPivot(new Vector2(inner ? 1 : 0, inner ? 1 : 0));
                    SetAnchors(new Vector2(1f, 1f), new Vector2(1f, 1f));
                    break;
            }
            // Only the stored field is reset here; an existing instance gets it the next time
            // ApplyParams runs, for example through SetParent.
            anchoredPosition = Vector2.zero;
        }

        public void SetScaleFactor(float scale)
        {
            // Repeating the current scale is skipped.
            if (this.scale == scale)
                return;
            this.scale = scale;
            if (transform != null)
            {
                ApplyScale();
            }
        }

        public void SetSize(float x, float y)
        {
            size = new Vector2(x, y);
            if (transform != null)
            {
                ApplySize();
            }
        }

        public void SetConcealerBuilder(ConcealerBuilder builder)
        {
            if(builder == null)
            {
                UnityEngine.Debug.LogWarning("Concealer builder == null!");
                return;
            }
            // Clears IsVisibleAtStart on the builder that is being replaced.
            concealerBuilder.IsVisibleAtStart = false;
            concealerBuilder = builder;
        }

        Transform Instantiate()
        {
            RectTransform transform = (RectTransform)
                Transform.Instantiate<Transform>(prefab, parent, false);

            // Unity would otherwise leave the clone named with a "(Clone)" suffix.
            if (string.IsNullOrEmpty(name))
                transform.name = prefab.name;

            // Must run before ApplyParams, because the Apply methods read this.transform, which
            // BindGameObjects assigns.
            BindGameObjects(transform);
            ApplyParams(transform);
            // The new instance is hidden at once, so the caller's Show always animates in from a
            // hidden state.
            mainConcealer.Hide();
            return transform;
        }

        void SetDefaults()
        {
            pivot = anchorMin = anchorMax = new Vector2(0.5f, 0.5f);
        }

        /// <summary>
        /// Derived overrides must call this base version, or transform and mainConcealer stay unset
        /// and the event forwarding is never wired.
        /// </summary>
        protected virtual void BindGameObjects(Transform transform)
        {
            this.transform = transform;
            concealerBuilder.TargetObject = transform.gameObject;
            mainConcealer =
                concealerBuilder.BuildConcealer();
            mainConcealer.OnShownUp.AddListener(OnShown.Invoke);
            mainConcealer.OnHiddenDown.AddListener(OnHidden.Invoke);
        }

        void ApplyParams(RectTransform transform)
        {
            ApplyPivot();
            ApplyAnchors();
            ApplyAnchoredPosition();
            ApplySize();
            // Scale is applied after size and overwrites sizeDelta. For example, defaultSize
            // (200,100) at scale 1.5 gives (300,150), replacing the value ApplySize wrote.
            if (scale != 1.0f)
                ApplyScale();
        }

        void ApplyScale()
        {
            // Returns early when sizeDelta already holds the scaled value.
            if ((transform as RectTransform).sizeDelta == defaultSize * scale)
                return;
            (transform as RectTransform).sizeDelta = defaultSize * scale;
        }

        void ApplySize()
        {
            bool anchorsChanged = false;
            RectTransform transform = this.transform as RectTransform;
            // With stretched anchors, sizeDelta is measured relative to the anchor span. The
            // anchors are therefore collapsed to zero so that size is written as an absolute size,
            // and the stored anchors are restored afterwards.
            if (anchorMin.x != anchorMax.x || anchorMin.y != anchorMax.y)
            {
                anchorsChanged = true;
                transform.anchorMin = transform.anchorMax = Vector2.zero;
            }
            transform.sizeDelta = size;
            if (anchorsChanged)
                ApplyAnchors();
        }

        void ApplyAnchoredPosition()
        {
            (transform as RectTransform).anchoredPosition = anchoredPosition;
        }

        void ApplyAnchors()
        {
            RectTransform rectTransform = transform as RectTransform;
            rectTransform.anchorMin = anchorMin;
            rectTransform.anchorMax = anchorMax;
        }

        void ApplyPivot()
        {
            (transform as RectTransform).pivot = pivot;
        }

        void ApplyName()
        {
            transform.name = name;
        }
    }
}
