// Stand-in for Unity Standard Assets (UnityStandardAssets.CrossPlatformInput): ButtonHandler, the script on a touch button;
// the game only enables and disables it.
using UnityEngine;

namespace UnityStandardAssets.CrossPlatformInput
{
    public class ButtonHandler : MonoBehaviour
    {
    }
}
