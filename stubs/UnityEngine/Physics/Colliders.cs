// Stand-in for the Unity engine (UnityEngine): Collider and the shaped colliders (sphere, box, and the character controller's capsule),
// holding their settings and answering the physics queries with their real geometry; nothing is simulated.
namespace UnityEngine
{
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public PhysicMaterial sharedMaterial { get; set; }

        // A collider of no known shape (a bare Collider, as a blank placeholder gives) is hit by nothing.
        internal virtual bool HasShape { get { return false; } }

        internal virtual Vector3 ClosestPointOnShape(Vector3 point)
        {
            return point;
        }

        // Sweeps a sphere of the given radius (0: a ray) from origin along the unit direction: entry distance, contact point and normal.
        internal virtual bool Sweep(Vector3 origin, Vector3 direction, float sweepRadius, out float distance, out Vector3 point, out Vector3 normal)
        {
            distance = 0f;
            point = normal = Vector3.zero;
            return false;
        }

        // The contact and normal of a sphere (of the given radius, centred at center) resting on a round solid around core.
        internal static void RoundContact(Vector3 center, Vector3 core, float coreRadius, out Vector3 point, out Vector3 normal)
        {
            normal = (center - core).normalized;
            point = core + normal * coreRadius;
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        internal override bool HasShape { get { return true; } }
        private Vector3 WorldCenter { get { return transform.TransformPoint(center); } }

        private float WorldRadius
        {
            get
            {
                var s = Shapes.Abs(transform.lossyScale);
                return radius * Mathf.Max(s.x, Mathf.Max(s.y, s.z));
            }
        }

        internal override Vector3 ClosestPointOnShape(Vector3 point)
        {
            return Shapes.ClosestOnSphere(point, WorldCenter, WorldRadius);
        }

        internal override bool Sweep(Vector3 origin, Vector3 direction, float sweepRadius, out float distance, out Vector3 point, out Vector3 normal)
        {
            var c = WorldCenter;
            var r = WorldRadius;
            distance = Shapes.RaySphere(origin, direction, c, r + sweepRadius);
            RoundContact(origin + direction * distance, c, r, out point, out normal);
            return distance >= 0f;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal override bool HasShape { get { return true; } }
        private Vector3 Half { get { return Shapes.Scale(size * 0.5f, Shapes.Abs(transform.lossyScale)); } }

        internal override Vector3 ClosestPointOnShape(Vector3 point)
        {
            var c = transform.TransformPoint(center);
            var q = transform.rotation;
            return c + q * Shapes.ClampToBox(Quaternion.Inverse(q) * (point - c), Half);
        }

        internal override bool Sweep(Vector3 origin, Vector3 direction, float sweepRadius, out float distance, out Vector3 point, out Vector3 normal)
        {
            var c = transform.TransformPoint(center);
            var q = transform.rotation;
            var inverse = Quaternion.Inverse(q);
            var half = Half;
            var localOrigin = inverse * (origin - c);
            var localDirection = inverse * direction;
            distance = Shapes.RayRoundedBox(localOrigin, localDirection, half, sweepRadius);
            var at = localOrigin + localDirection * distance;
            var contact = Shapes.ClampToBox(at, half);
            var localNormal = (at - contact).sqrMagnitude > 1e-10f ? (at - contact).normalized : Shapes.BoxNormal(at, half);
            point = c + q * contact;
            normal = q * localNormal;
            return distance >= 0f;
        }
    }

    // The character controller is an upright capsule; Move and SimpleMove move it without collision response (nothing is simulated).
    public class CharacterController : Collider
    {
        private const float SkinWidth = 0.08f;

        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public bool isGrounded { get; private set; }
        private float fallSpeed;

        internal override bool HasShape { get { return true; } }

        private float WorldRadius
        {
            get
            {
                var s = Shapes.Abs(transform.lossyScale);
                return radius * Mathf.Max(s.x, s.z);
            }
        }

        private void Segment(out Vector3 a, out Vector3 b, out float r)
        {
            r = WorldRadius;
            var c = transform.TransformPoint(center);
            var up = transform.rotation * Vector3.up;
            var halfLength = Mathf.Max(0f, height * Mathf.Abs(transform.lossyScale.y) * 0.5f - r);
            a = c - up * halfLength;
            b = c + up * halfLength;
        }

        internal override Vector3 ClosestPointOnShape(Vector3 point)
        {
            Segment(out var a, out var b, out var r);
            return Shapes.ClosestOnSphere(point, Shapes.ClosestOnSegment(point, a, b), r);
        }

        internal override bool Sweep(Vector3 origin, Vector3 direction, float sweepRadius, out float distance, out Vector3 point, out Vector3 normal)
        {
            Segment(out var a, out var b, out var r);
            distance = Shapes.RayCapsule(origin, direction, a, b, r + sweepRadius);
            var at = origin + direction * distance;
            RoundContact(at, Shapes.ClosestOnSegment(at, a, b), r, out point, out normal);
            return distance >= 0f;
        }

        public void Move(Vector3 motion)
        {
            transform.position += motion;
            Segment(out var a, out _, out var r);
            var foot = a - transform.rotation * Vector3.up * SkinWidth;
            isGrounded = Physics.Overlapping(foot, r, Physics.AllLayers, this).Length > 0;
        }

        // Moves at speed (units per second) along the ground for this frame; the vertical part is ignored, and gravity pulls the
        // character down onto the collider below it, as in Unity.
        public bool SimpleMove(Vector3 speed)
        {
            fallSpeed = isGrounded ? 0f : fallSpeed + 9.81f * Time.deltaTime;
            Segment(out var a, out _, out var r);
            var fall = Physics.DistanceBelow(a, r, fallSpeed * Time.deltaTime, this);
            Move(new Vector3(speed.x * Time.deltaTime, -fall, speed.z * Time.deltaTime));
            return isGrounded;
        }
    }

    public class PhysicMaterial : Object
    {
        public PhysicMaterial()
        {
        }

        public PhysicMaterial(string name)
        {
            this.name = name;
        }
    }

    public class WheelCollider : Collider
    {
        public float steerAngle { get; set; }
        public float motorTorque { get; set; }
        public float brakeTorque { get; set; }

        public void GetWorldPose(out Vector3 pos, out Quaternion quat)
        {
            pos = transform.position;
            quat = transform.rotation * Quaternion.Euler(0f, steerAngle, 0f);
        }
    }
}
