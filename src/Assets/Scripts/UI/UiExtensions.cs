/*
 * Extension helpers for UI code: child object and component lookups by Transform.Find path, a
 * sprite swap between two images, and conversion of an integer to Roman numerals. The lookups work
 * from a Transform, GameObject or MonoBehaviour and log the object name and path when a child is
 * missing. The component lookups also throw when the child lacks the component.
 */
using System;
using System.Text;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityUI = UnityEngine.UI;

namespace Client.UI
{
    internal static class UiExtensions
    {
        public static GameObject FindChildObject(this Transform transform,string path)
        {
            // Transform.Find takes a slash-separated path relative to this transform. A missing
            // child is logged, and the gameObject access on the null reference then throws.
            Transform child = transform.Find(path);
            if (child == null)
            {          
                Debug.LogErrorFormat("Game object '{0}': Cannot find child object '{1}'", transform.gameObject.name, path);
            }

            return child.gameObject;
        }

        public static GameObject FindChildObject(this GameObject go, string path)
        {
            Transform child = go.transform.Find(path);
            if (child == null)
            {
                Debug.LogErrorFormat("Game object '{0}': Cannot find child object '{1}'", go.name, path);
            }

            return child.gameObject;
        }

        public static GameObject FindChildObject(this MonoBehaviour go, string path)
        {
            Transform child = go.transform.Find(path);
            if (child == null)
            {
                Debug.LogErrorFormat("Game object '{0}': Cannot find child object '{1}'", go.name, path);
            }

            return child.gameObject;
        }

        public static TComp FindChildComponent<TComp>(this GameObject go, string path)
        {
            Transform child = go.transform.Find(path);
            if (child == null)
            {
                Debug.LogErrorFormat("Game object '{0}': Cannot find child object '{1}'", go.name, path);
            }

            // TComp is unconstrained, so interface types can be looked up too. A child without the
            // component ends in a NullReferenceException that names the type and path.
            TComp component = child.GetComponent<TComp>();
            if (component == null)
            {
                throw new NullReferenceException(string.Format(
                    "Game object '{0}': Cannot find child object's component '{2}' at path '{1}'", go.name, path, typeof(TComp).ToString()));
            }

            return component;
        }

        public static TComp FindChildComponent<TComp>(this Transform transform, string path)
        {
            Transform child = transform.Find(path);
            if (child == null)
            {
                Debug.LogErrorFormat("Game object '{0}': Cannot find child object '{1}'", transform.name, path);
            }

            TComp component = child.GetComponent<TComp>();
            if (component == null)
            {
                throw new NullReferenceException(string.Format(
                    "Game object '{0}': Cannot find child object's component '{2}' at path '{1}'", transform.name, path, typeof(TComp).ToString()));
            }

            return component;
        }

        public static TComp FindChildComponent<TComp>(this MonoBehaviour go, string path)
        {
            // The same lookup, run through the component's transform.
            return go.transform.FindChildComponent<TComp>(path);
        }

        public static void SwapSprites(this Image image1, Image image2)
        {
            Sprite temp = image1.sprite;
            image1.sprite = image2.sprite;
            image2.sprite = temp;
        }

        /// <summary>
        /// Builds the numeral one digit group at a time, from thousands down to units. Hundreds,
        /// tens and units follow the same pattern: a count of the five-symbol (D, L, V), then 0–4
        /// of the one-symbol (C, X, I).
        /// </summary>
        public static string ToRomanString(this int num)
        {
            // Values such as 0 or 4000 throw here.
            if (num < 1 || num > 3999)
            {
                throw new NotImplementedException("Value must be in a range 1 - 3999");
            }

            // This is only an initial size; the longest result, MMMDCCCLXXXVIII for 3888, has 15
            // characters.
            var builder = new StringBuilder(10);

            // Thousands are plain repeated Ms, so 3999 gives MMM with 999 left.
            var m = num / 1000;
            num -= m * 1000;
            for (int i = 0; i < m; i++)
            {
                builder.Append('M');
            }

            // After the 500 is taken out, d is 0 or 1 and c runs from 0 to 4.
            var d = num / 500;
            num -= d * 500;

            var c = num / 100;
            num -= c * 100;
            // Four hundreds plus a 500 make 900, written CM, and c is reduced to 0 so no more Cs
            // follow. Four hundreds without a 500 fall through to the else branch below.
            if (c != 4)
            {
                for (int i = 0; i < d; i++)
                {
                    builder.Append('D');
                }
            }
            else if (d != 0)
            {
                builder.Append('C');
                builder.Append('M');
                c -= 4;
            }

            if (c < 4)
            {
                for (int i = 0; i < c; i++)
                {
                    builder.Append('C');
                }
            }
            else
            {
                // Reached only when c is 4 and there is no 500, so a single C precedes D: 400
                // gives CD.
                for (int i = c; i > 3; i--)
                {
                    builder.Append('C');
                }
                builder.Append('D');
            }

            // Tens repeat the hundreds logic with L, X and C. For 94, l is 1 and x is 4, giving
            // XC.
            var l = num / 50;
            num -= l * 50;

            var x = num / 10;
            num -= x * 10;
            if (x != 4)
            {
                for (int i = 0; i < l; i++)
                {
                    builder.Append('L');
                }
            }
            else if (l != 0)
            {
                builder.Append('X');
                builder.Append('C');
                x -= 4;
            }

            if (x < 4)
            {
                for (int i = 0; i < x; i++)
                {
                    builder.Append('X');
                }
            }
            else
            {
                for (int i = x; i > 3; i--)
                {
                    builder.Append('X');
                }
                builder.Append('L');
            }

            var v = num / 5;
            num -= v * 5;
            if (num != 4)
            {
                for (int i = 0; i < v; i++)
                {
                    builder.Append('V');
                }
            }
            else if (v != 0)
            {
                builder.Append('I');
                builder.Append('X');
                num -= 4;
            }

            if (num < 4)
            {
                for (int i = 0; i < num; i++)
                {
                    builder.Append('I');
                }
            }
            else
            {
                for (int i = num; i > 3; i--)
                {
                    builder.Append('I');
                }
                builder.Append('V');
            }

            // Traced for 1994: M, then CM (d 1, c 4), then XC (l 1, x 4), then IV (v 0, num 4),
            // giving MCMXCIV.
            return builder.ToString();
        }
    }
}
