/*
 * Plain mutable record pairing a patch index with an end time and opacity.
 */
using UnityEngine;

namespace Client.Game
{
    internal class RevealedPatch
    {
        public int patchIndex;
        public float endTime;
        public float opacity;
    }
}
