/*
 * Holds a BotManager.BotController reference and has no behaviour of its own.
 */
using Client.Game;
using UnityEngine;

namespace Client.MonoBehaviours.Debug
{
    public class BotDebugger : MonoBehaviour
    {
        public BotManager.BotController controller;

    }
    
}
