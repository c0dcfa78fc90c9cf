/*
 * Serializable attribute type with a value, limited to -1000..1000 in the inspector.
 */
using UnityEngine;

namespace Client.Game.Attributes
{
    [System.Serializable]
    public class AttributeValue
    {
        public AttributeType attributeType;
        [Range(-1000, 1000)]
        public float value;
    }
}
