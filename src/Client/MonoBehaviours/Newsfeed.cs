/*
 * Runs a looping horizontal carousel of news prefabs loaded from Resources, with one indicator
 * circle per item when there are two or more. The scroll position, progress, is a float counted in
 * item widths. Drags change it, and Update steps it by one every five idle seconds, snaps it to a
 * whole number, wraps it within the item count and eases the item strip toward it. When its whole
 * part changes, the items are laid out again around the current slot so the strip seems endless,
 * and a click hands the current item to onClick.
 */
using System;
using System.Collections.Generic;
using Client.MainMenu.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Client.MonoBehaviours
{
    public class Newsfeed : MonoBehaviour, IBeginDragHandler, IEndDragHandler, IDragHandler, IPointerClickHandler
    {
        /// <summary>
        /// Called on a click that is not part of a drag; it is invoked without a null check, so it
        /// must be set first.
        /// </summary>
        public Action<NewsItem> onClick;
        /// <summary>
        /// Called for every item SetItems loads and must be set before that call; items it rejects
        /// are left out.
        /// </summary>
        public Predicate<NewsItem> onFilterItem;

        private GameObject root;

        private RectTransform itemRoot;

        private RectTransform circleRoot;
        private GameObject circleTemplate;

        /// <summary>
        /// Width of one slot, taken from this widget's own size.
        /// </summary>
        private float itemWidth;
        private float circleWidth;

        /// <summary>
        /// Item slot k is centred when progress equals k; auto-advance moves progress toward
        /// negative values.
        /// </summary>
        private float progress;
        /// <summary>
        /// Whole part of progress, truncated; used for layout and for picking the clicked item.
        /// </summary>
        private int lastIntegerProgress;

        /// <summary>
        /// Reused buffer for GetWorldCorners, so drag events allocate nothing.
        /// </summary>
        private readonly Vector3[] cornersArr = new Vector3[4];

        private readonly List<GameObject> items = new List<GameObject>();
        private readonly List<Circle> circles = new List<Circle>();

        private bool dragInProgress;

        /// <summary>
        /// Auto-advance fires five seconds after this time.
        /// </summary>
        private float lastChangeTime;

        private class Circle
        {
            internal GameObject circleGameObject;
            internal Image activeCircleImage;
        }

        /// <summary>
        /// The child hierarchy is found by fixed names, and the feed stays hidden until SetItems
        /// keeps at least one item.
        /// </summary>
        private void Awake()
        {
            root = transform.Find("Root").gameObject;
            itemRoot = (RectTransform) root.transform.Find("RectMask/Items");
            itemWidth = ((RectTransform) transform).sizeDelta.x;

            circleRoot = (RectTransform) root.transform.Find("Circles");
            circleTemplate = circleRoot.transform.Find("Circle").gameObject;
            circleWidth = ((RectTransform) circleTemplate.transform).sizeDelta.x;
            circleTemplate.SetActive(false);

            root.SetActive(false);
        }

        private void OnEnable()
        {
            lastChangeTime = Time.time;
        }

        /// <summary>
        /// Places the items on Count consecutive raw slots starting one before lastIntegerProgress,
        /// so each item appears once. For example, with 3 items and lastIntegerProgress 0, slots
        /// -1, 0 and 1 get items 2, 0 and 1.
        /// </summary>
        private void RefreshItems()
        {
            for (int i = 0; i < items.Count; i++)
            {
                AddItem(i - 1 + lastIntegerProgress);
            }
        }

        /// <summary>
        /// Empty names and missing prefabs are logged and skipped. If nothing survives the filter,
        /// the feed is hidden and the old items stay in place.
        /// </summary>
        internal void SetItems(string[] newItems)
        {
            List<string> a = new List<string>( newItems.Length );
            
            foreach (string requested in newItems)
            {
                if (string.IsNullOrEmpty(requested))
                {
                    UnityEngine.Debug.LogError("Empty news item string!");
                    continue;
                }
                
                var news = Resources.Load<NewsItem>("Prefabs/UI/MainMenu/News/" + requested);
                if (news == null)
                {
                    UnityEngine.Debug.LogError("Could not find news item \"" + requested + "\"");
                    continue;
                }
                
                if (onFilterItem(news))
                {
                    a.Add(requested);
                }
            }

            if (a.Count > 2)
            {
                // The first item is kept and the rest are reversed, so stepping progress down
                // shows them in the requested order. With A, B, C the list becomes A, C, B;
                // progress 0, -1 and -2 then show A, B and C.
                a.Reverse(1, a.Count - 1);
            }

            newItems = a.ToArray();

            if (newItems.Length == 0)
            {
                root.SetActive(false);
                return;
            }

            root.SetActive(true);

            // The position is reset before rebuilding, so the first item starts centred.
            progress = 0;
            lastIntegerProgress = 0;
            itemRoot.anchoredPosition = Vector2.zero;

            foreach (GameObject item in items)
            {
                Destroy(item);
            }

            items.Clear();

            foreach (string item in newItems)
            {
                GameObject clone = Instantiate(Resources.Load<GameObject>("Prefabs/UI/MainMenu/News/" + item), itemRoot, false);
                clone.name = item;
                items.Add(clone);
            }

            foreach (Circle circle in circles)
            {
                Destroy(circle.circleGameObject);
            }
            circles.Clear();

            // A single item gets no circles.
            if (items.Count > 1)
            {
                for (int i = 0; i < items.Count; i++)
                {
                    GameObject newCircle = Instantiate(circleTemplate, circleRoot, false);
                    newCircle.SetActive(true);
                    RectTransform circleRect = (RectTransform) newCircle.transform;
                    // Circles are laid out leftward, each one circle width plus 7 units from the
                    // last.
                    circleRect.anchoredPosition = new Vector2(-(circleWidth + 7)*i, circleRect.anchoredPosition.y);

                    Circle circle = new Circle
                    {
                        circleGameObject = newCircle,
                        activeCircleImage = newCircle.transform.Find<Image>("Active")
                    };
                    circles.Add(circle);
                }
            }

            if (circles.Count > 2)
            {
                circles.Reverse();
            }

            RefreshItems();
        }

        

        /// <summary>
        /// Puts the item whose list index is the raw slot modulo Count at that slot, further left
        /// for higher slots. C#'s % keeps the sign, so a negative remainder is shifted up: slot -4
        /// with 3 items gives -1, then item 2. A lone item always sits at zero.
        /// </summary>
        private void AddItem(int index)
        {
            int rawIndex = index;
            index %= items.Count;
            int n = index < 0 ? index + items.Count : index;

            RectTransform item = (RectTransform)items[n].transform;

            if (items.Count > 1)
            {
                item.anchoredPosition = new Vector2(itemWidth * -rawIndex, 0);
            }
            else
            {
                item.anchoredPosition = Vector2.zero;
            }
        }

        /// <summary>
        /// Progress changes by the drag delta over the widget's world width, so dragging one full
        /// width moves one item.
        /// </summary>
        public void OnDrag(PointerEventData eventData)
        {
            if (eventData.dragging)
            {
                ((RectTransform) transform).GetWorldCorners(cornersArr);
                var right = cornersArr[3].x;
                var left = cornersArr[0].x;
                var width = right - left;

                progress += eventData.delta.x / width;
            }
        }

        /// <summary>
        /// A single item never moves.
        /// </summary>
        private void Update()
        {
            if (items.Count == 1) return;

            if (!dragInProgress)
            {
                if (Time.time - lastChangeTime > 5)
                {
                    lastChangeTime = Time.time;
                    progress -= 1;
                }

                float halfProgress = progress;
                float intPart = Mathf.Round(halfProgress);
                // Snaps toward the nearest whole number at two items per second, but only while
                // not dragging.
                progress = Mathf.MoveTowards(progress, intPart, Time.deltaTime * 2);
            }
            else
            {
                // The timer is refreshed on every dragging frame, so auto-advance waits five
                // seconds after the drag ends.
                lastChangeTime = Time.time;
            }

            // Progress and the strip shift by the same Count widths, so the eased motion continues
            // unbroken. The repeating layout then looks identical.
            if (progress > items.Count)
            {
                progress -= items.Count;
                itemRoot.anchoredPosition = new Vector2(itemRoot.anchoredPosition.x - itemWidth * items.Count, 0);
            }
            if (progress < -items.Count)
            {
                progress += items.Count;
                itemRoot.anchoredPosition = new Vector2(itemRoot.anchoredPosition.x + itemWidth * items.Count, 0);
            }

            float targetPos = itemRoot.anchoredPosition.x;
            // Closes a fraction of the gap each frame, ten times deltaTime, toward the target.
            targetPos = Mathf.Lerp(targetPos, progress * itemWidth, Time.deltaTime * 10);
            itemRoot.anchoredPosition = new Vector2(targetPos, 0);

            // The cast truncates toward zero, so -0.6 and 0.6 both give 0.
            int integerProgress = (int) progress;

            if (lastIntegerProgress != integerProgress)
            {
                lastIntegerProgress = integerProgress;
                RefreshItems();
            }

            // Проглядывание кругов
            float t = progress < 0 ? progress + items.Count : progress;
            // Each circle's alpha falls off linearly with distance from t, measured in items. With
            // 3 items at progress -1, t is 2, so circle slot 2 (circles[1]) is fully lit and the
            // others are 0.
            for (int i = 0; i < circles.Count; i++)
            {
                float v = t;
                // Lets the first circle light up as t nears Count. With 3 items, t 2.5 becomes
                // -0.5, giving half alpha.
                if (i == 0 && v > items.Count - 1)
                {
                    v -= items.Count;
                }
                float dif = 1f - Mathf.Abs(v - i);
                dif = Mathf.Clamp01(dif);

                // Slot 0 maps to circles[0], and every other slot i to circles[Count - i].
                var color = circles[(items.Count - i) % items.Count].activeCircleImage.color;
                circles[(items.Count - i) % items.Count].activeCircleImage.color =
                    new Color(color.r, color.g, color.b, dif);
            }
        }

        void IBeginDragHandler.OnBeginDrag(PointerEventData eventData)
        {
            dragInProgress = true;
        }

        void IEndDragHandler.OnEndDrag(PointerEventData eventData)
        {
            dragInProgress = false;
        }

        void IPointerClickHandler.OnPointerClick(PointerEventData eventData)
        {
            if (!dragInProgress)
            {
                // C#'s % keeps the sign, so a negative slot is shifted into range before indexing.
                var index = lastIntegerProgress % items.Count;
                index = index < 0 ? index + items.Count : index;
                onClick(items[index].GetComponent<NewsItem>());
            }
        }
    }

    /// <summary>
    /// Component read from each news prefab; Newsfeed passes it to the filter while loading and to
    /// the click callback.
    /// </summary>
    public class NewsItem : MonoBehaviour
    {
        public ClickAction clickAction;
        public Client.MainMenu.UI.NewsWindow.NewsScreenTheme associationTheme;
        public bool bigGuyNotBought;
        public bool scoutNotBought;

        public enum ClickAction
        {
            No,
            BigGuyPurchaseMenu,
            ScoutPurchaseMenu,
            OpenVkGroup,
            PurchaseSilver,
            PurchaseGold,
            OpenNewsScreen,
        }
    }
}
