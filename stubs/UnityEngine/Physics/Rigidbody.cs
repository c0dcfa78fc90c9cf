// Stand-in for the Unity engine (UnityEngine): Rigidbody, ForceMode, Collision and ContactPoint. Nothing is simulated: a body holds
// its velocity and settings (an impulse changes the velocity at once), and no collision is ever reported by the engine itself.
namespace UnityEngine
{
    public enum ForceMode
    {
        Impulse = 1
    }

    public class Rigidbody : Component
    {
        private const float Mass = 1f;

        public Vector3 velocity { get; set; }
        public bool isKinematic { get; set; }
        public Vector3 centerOfMass { get; set; }
        public Vector3 position { get { return transform.position; } set { transform.position = value; } }
        public Quaternion rotation { get { return transform.rotation; } set { transform.rotation = value; } }

        public void AddForce(Vector3 force, ForceMode mode)
        {
            if (!isKinematic && mode == ForceMode.Impulse)
                velocity += force / Mass;
        }
    }

    public struct ContactPoint
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
    }

    public class Collision
    {
        // For a test that hands a collision to a script's OnCollisionEnter.
        public Collision(Vector3 relativeVelocity, params ContactPoint[] contacts)
        {
            this.relativeVelocity = relativeVelocity;
            this.contacts = contacts;
        }

        public Vector3 relativeVelocity { get; private set; }
        public ContactPoint[] contacts { get; private set; }
    }
}
