/*
 * Keeps per-attribute stat totals built from item data. Each type has a summed base value, a
 * summed relative fraction and a summed absolute bonus, plus a cached result of base + base *
 * relative + absolute that is rebuilt whenever one of the three changes. AddModifiers and
 * RemoveModifiers apply or undo an item's three lists scaled by a multiplier. Smart modifiers are
 * kept apart and added on top only when GetCalculatedValue is read. A type gets a result entry
 * only once it has a base entry, and relative or absolute changes on a type without one throw.
 */
using System;
using System.Collections.Generic;
using Client.Game.Items;
using JetBrains.Annotations;

namespace Client.Game.Attributes
{
    internal class AttributesContainer
    {
        protected readonly Dictionary<AttributeType, float> baseAttributes = new Dictionary<AttributeType, float>(new AttributeTypeComparer());
        private readonly Dictionary<AttributeType, float> relativeModifiers = new Dictionary<AttributeType, float>(new AttributeTypeComparer());
        private readonly Dictionary<AttributeType, float> absoluteModifiers = new Dictionary<AttributeType, float>(new AttributeTypeComparer());
        /// <summary>
        /// Here is an example of the cached formula: base 100, relative entries of 10 and 20
        /// percent stored as 0.1 and 0.2, and absolute 5 give 100 + 100 * 0.3 + 5 = 135.
        /// </summary>
        private readonly Dictionary<AttributeType, float> resultAttributes = new Dictionary<AttributeType, float>(new AttributeTypeComparer());
        private readonly Dictionary<AttributeType, List<SmartModifier>> smartModifiers = new Dictionary<AttributeType, List<SmartModifier>>(new AttributeTypeComparer());

        /// <summary>
        /// Retrieve only base item attributes without any smart modifiers.
        /// </summary>
        internal float GetCalculatedValueWithoutSmartModifier(AttributeType attributeType)
        {
            // The cached result includes base, relative and absolute parts but no smart modifiers.
            // A type with no base entry raises the dictionary's KeyNotFoundException rather than
            // the message thrown by GetCalculatedValue.
            return resultAttributes[attributeType];
        }

        internal float GetCalculatedValue(AttributeType attributeType)
        {
            if (!resultAttributes.TryGetValue(attributeType, out var attributeValue))
            {
                throw new Exception("Could not find attribute by type: " + attributeType);
            }

            // Smart values are plain additions after the formula and are not scaled by the
            // relative fraction; for example, result 135 with smart values 5 and -2 returns 138.
            if (smartModifiers.TryGetValue(attributeType, out var smartAttributeModifiers))
            {
                float additiveSmartModifierBonus = 0;
                foreach (var smartModifier in smartAttributeModifiers)
                {
                    additiveSmartModifierBonus += smartModifier.value;
                }
                return additiveSmartModifierBonus + attributeValue;
            }

            return attributeValue;
        }

        /// <summary>
        /// Base values go first because the relative and absolute steps throw for a type with no
        /// base entry. An item that modifies a type it gives no base for needs that base added
        /// earlier. Percent entries become fractions; for example, 15 with multiplier 2 adds 0.3.
        /// </summary>
        internal void AddModifiers(ItemData data, float multiplier = 1f)
        {
            if (data.baseAttributeValues != null && data.baseAttributeValues.Length != 0)
            {
                foreach (AttributeValue attributeValue in data.baseAttributeValues)
                {
                    AddBaseAttributeValue(attributeValue.attributeType, attributeValue.value * multiplier);
                }
            }

            if (data.relativeModifiers != null && data.relativeModifiers.Length != 0)
            {
                foreach (AttributeValue attributeValue in data.relativeModifiers)
                {
                    AddRelativeMultiplier(attributeValue.attributeType, attributeValue.value / 100f * multiplier);
                }
            }

            if (data.absoluteModifiers != null && data.absoluteModifiers.Length != 0)
            {
                foreach (AttributeValue attributeValue in data.absoluteModifiers)
                {
                    AddAbsoluteMultiplier(attributeValue.attributeType, attributeValue.value * multiplier);
                }
            }
        }

        /// <summary>
        /// To restore the totals, up to float rounding, pass the same data and multiplier that were
        /// added. Nothing checks that the item was added, so sums can go negative, and emptied
        /// entries stay as zeros instead of being removed.
        /// </summary>
        internal void RemoveModifiers(ItemData data, float multiplier = 1f)
        {
            if (data.baseAttributeValues != null && data.baseAttributeValues.Length != 0)
            {
                foreach (AttributeValue attributeValue in data.baseAttributeValues)
                {
                    RemoveBaseAttributeValue(attributeValue.attributeType, attributeValue.value * multiplier);
                }
            }

            if (data.relativeModifiers != null && data.relativeModifiers.Length != 0)
            {
                foreach (AttributeValue attributeValue in data.relativeModifiers)
                {
                    RemoveRelativeMultiplier(attributeValue.attributeType, attributeValue.value / 100f * multiplier);
                }
            }

            if (data.absoluteModifiers != null && data.absoluteModifiers.Length != 0)
            {
                foreach (AttributeValue attributeValue in data.absoluteModifiers)
                {
                    RemoveAbsoluteMultiplier(attributeValue.attributeType, attributeValue.value * multiplier);
                }
            }
        }

        /// <summary>
        /// A missing type starts at 0. This method and RemoveBaseAttributeValue are the only paths
        /// that create base and result entries. The result is then rebuilt from the type's current
        /// relative and absolute sums.
        /// </summary>
        internal void AddBaseAttributeValue(AttributeType attributeType, float value)
        {
            if (!baseAttributes.TryGetValue(attributeType, out var baseAttributeValue))
            {
                baseAttributeValue = 0;
            }

            baseAttributeValue += value;
            baseAttributes[attributeType] = baseAttributeValue;

            if (!relativeModifiers.TryGetValue(attributeType, out var relativeModifierValue))
            {
                relativeModifierValue = 0;
            }

            if (!absoluteModifiers.TryGetValue(attributeType, out var absoluteModifierValue))
            {
                absoluteModifierValue = 0;
            }

            resultAttributes[attributeType] = baseAttributeValue + (baseAttributeValue * relativeModifierValue) + absoluteModifierValue;
        }

        /// <summary>
        /// The type's entries stay present even when the base sum returns to 0, so later relative
        /// or absolute changes on it still succeed.
        /// </summary>
        internal void RemoveBaseAttributeValue(AttributeType attributeType, float value)
        {
            if (!baseAttributes.TryGetValue(attributeType, out var baseAttributeValue))
            {
                baseAttributeValue = 0;
            }

            baseAttributeValue -= value;
            baseAttributes[attributeType] = baseAttributeValue;

            if (!relativeModifiers.TryGetValue(attributeType, out var relativeModifierValue))
            {
                relativeModifierValue = 0;
            }

            if (!absoluteModifiers.TryGetValue(attributeType, out var absoluteModifierValue))
            {
                absoluteModifierValue = 0;
            }

            resultAttributes[attributeType] = baseAttributeValue + (baseAttributeValue * relativeModifierValue) + absoluteModifierValue;
        }

        /// <summary>
        /// All five maps are cleared together, which keeps the rule that a result exists only where
        /// a base does.
        /// </summary>
        internal void Clear()
        {
            baseAttributes.Clear();
            resultAttributes.Clear();
            relativeModifiers.Clear();
            absoluteModifiers.Clear();
            smartModifiers.Clear();
        }

        /// <summary>
        /// The per-type list is created on first use. Adding a modifier the list already contains,
        /// by its own equality, throws, so each instance counts once.
        /// </summary>
        internal void AddSmartModifier(AttributeType attributeType, SmartModifier smartModifier)
        {

            if (!smartModifiers.TryGetValue(attributeType, out var modifiersList))
            {
                modifiersList = new List<SmartModifier>();
                smartModifiers.Add(attributeType, modifiersList);
            }

            if (modifiersList.Contains(smartModifier))
            {
                throw new InvalidOperationException("SmartModifier already exists!");
            }

            modifiersList.Add(smartModifier);
        }

        /// <summary>
        /// For a type that never had a smart modifier, the indexer throws KeyNotFoundException. A
        /// modifier missing from an existing list throws InvalidOperationException. An emptied list
        /// stays in place and sums to 0.
        /// </summary>
        internal void RemoveSmartModifier(AttributeType attributeType, SmartModifier smartModifier)
        {
            if (!smartModifiers[attributeType].Remove(smartModifier))
            {
                throw new InvalidOperationException("SmartModifier not found!");
            }
        }

        /// <summary>
        /// The relative sum scales only the base; for example, base 50 with relative 0.2 and
        /// absolute 10 gives 50 + 10 + 10 = 70. The base is looked up here only to rebuild the
        /// result and to refuse types that have no base entry.
        /// </summary>
        private void AddRelativeMultiplier(AttributeType attributeType, float modifierValue)
        {
            if (!baseAttributes.TryGetValue(attributeType, out var attributeValue))
            {
                throw new Exception("Could not find attribute by type: " + attributeType);
            }

            if (!relativeModifiers.TryGetValue(attributeType, out var relativeModifierValue))
            {
                relativeModifierValue = 0;
            }

            relativeModifierValue += modifierValue;
            relativeModifiers[attributeType] = relativeModifierValue;

            if (!absoluteModifiers.TryGetValue(attributeType, out var absoluteModifierValue))
            {
                absoluteModifierValue = 0;
            }

            resultAttributes[attributeType] = attributeValue + (attributeValue * relativeModifierValue) + absoluteModifierValue;
        }

        private void RemoveRelativeMultiplier(AttributeType attributeType, float modifierValue)
        {
            if (!baseAttributes.TryGetValue(attributeType, out var attributeValue))
            {
                throw new Exception("Could not find attribute by type: " + attributeType);
            }

            if (!relativeModifiers.TryGetValue(attributeType, out var relativeModifierValue))
            {
                relativeModifierValue = 0;
            }

            relativeModifierValue -= modifierValue;
            relativeModifiers[attributeType] = relativeModifierValue;

            if (!absoluteModifiers.TryGetValue(attributeType, out var absoluteModifierValue))
            {
                absoluteModifierValue = 0;
            }

            resultAttributes[attributeType] = attributeValue + (attributeValue * relativeModifierValue) + absoluteModifierValue;
        }

        /// <summary>
        /// Absolute sums are added after the relative scaling and are never multiplied by it.
        /// </summary>
        private void AddAbsoluteMultiplier(AttributeType attributeType, float modifierValue)
        {
            if (!baseAttributes.TryGetValue(attributeType, out var attributeValue))
            {
                throw new Exception("Could not find attribute by type: " + attributeType);
            }

            if (!absoluteModifiers.TryGetValue(attributeType, out var absoluteModifierValue))
            {
                absoluteModifierValue = 0;
            }

            absoluteModifierValue += modifierValue;
            absoluteModifiers[attributeType] = absoluteModifierValue;

            if (!relativeModifiers.TryGetValue(attributeType, out var relativeModifierValue))
            {
                relativeModifierValue = 0;
            }

            resultAttributes[attributeType] = attributeValue + (attributeValue * relativeModifierValue) + absoluteModifierValue;
        }

        private void RemoveAbsoluteMultiplier(AttributeType attributeType, float modifierValue)
        {
            if (!baseAttributes.TryGetValue(attributeType, out var attributeValue))
            {
                throw new Exception("Could not find attribute by type: " + attributeType);
            }

            if (!absoluteModifiers.TryGetValue(attributeType, out var absoluteModifierValue))
            {
                absoluteModifierValue = 0;
            }

            absoluteModifierValue -= modifierValue;
            absoluteModifiers[attributeType] = absoluteModifierValue;

            if (!relativeModifiers.TryGetValue(attributeType, out var relativeModifierValue))
            {
                relativeModifierValue = 0;
            }

            resultAttributes[attributeType] = attributeValue + (attributeValue * relativeModifierValue) + absoluteModifierValue;
        }

        /// <summary>
        /// The enum keys are compared directly. The hash is the value cast to byte, so if values go
        /// past 255, ones that differ only above the lowest eight bits share a hash code, but
        /// Equals still tells them apart.
        /// </summary>
        private struct AttributeTypeComparer : IEqualityComparer<AttributeType>
        {
            public bool Equals(AttributeType x, AttributeType y)
            {
                return x == y;
            }

            public int GetHashCode(AttributeType obj)
            {
                return (byte)obj;
            }
        }
    }
}
