/*
 * A circle on the plane, given by a 2D center and a radius.
 */
using UnityEngine;

namespace Client.Game.Zone
{
    internal struct ZoneEntry
    {
        public Vector2 center;
        public float radius;
    }
}
