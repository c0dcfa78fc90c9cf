using UnityEngine;

namespace Client.MainMenu
{
    /// <summary>
    /// Subsystem of <see cref="CameraController"/> that responds for additional camera effect "hand held" 
    /// </summary>
    public interface IHandHeldCamAdapter
    {
        /// <summary>
        /// Character character transform that will be used in calculations
        /// </summary>
        Transform Target { get; set; }

        /// <summary>
        /// Whether subsystem works or not
        /// </summary>
        bool Enabled { get; set; }
    }
}
