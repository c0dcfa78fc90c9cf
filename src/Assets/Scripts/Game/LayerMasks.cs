namespace Client.Game
{
    internal enum LayerMasks
    {
        // Everything but the "Ignore Raycast" (2), "Bounding" (10) and "Item" (12) layers, as AvatarController.hitMask.
        BulletHit = ~((1 << 2) | (1 << 10) | (1 << 12))
    }
}
