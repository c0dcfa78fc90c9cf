using UnityEngine;

namespace Client.Network.Game
{
    // Hands what the realtime connection received to the game on the main thread, once a frame.
    internal class GameNetworkDispatcher : MonoBehaviour
    {
        internal GameNetwork network;

        private void Update()
        {
            // Stays idle until network is assigned. Update runs on the main thread once per frame.
            if (network != null)
            {
                network.Dispatch();
            }
        }
    }
}
