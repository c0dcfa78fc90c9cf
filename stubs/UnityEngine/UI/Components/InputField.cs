// Stand-in for the Unity engine (UnityEngine.UI): InputField, holding its text; setting a new text calls onValueChanged.
using System;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class InputField : Selectable
    {
        [Serializable]
        public class OnChangeEvent : UnityEvent<string>
        {
        }

        private string textValue = "";

        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();

        public string text
        {
            get { return textValue; }
            set
            {
                var input = value ?? "";
                if (textValue == input)
                    return;
                // Unity trims to characterLimit and validates; this stub stores the text as given.
                textValue = input;
                onValueChanged.Invoke(input);
            }
        }

        internal override void ResetForClone()
        {
            base.ResetForClone();
            onValueChanged = new OnChangeEvent();
        }
    }
}
