// Stand-in for the Unity engine (UnityEngine): Camera (perspective math from its transform and fieldOfView over the Screen size; it draws nothing),
// GeometryUtility (frustum planes) and Gizmos (draw nothing).
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        private List<KeyValuePair<CameraEvent, CommandBuffer>> commandBuffers = new List<KeyValuePair<CameraEvent, CommandBuffer>>();

        public float fieldOfView { get; set; } = 60f;
        internal float nearClipPlane { get; set; } = 0.3f;
        internal float farClipPlane { get; set; } = 1000f;
        internal float aspect { get { return Screen.height == 0 ? 1f : (float)Screen.width / Screen.height; } }

        /// <summary>The first enabled camera tagged "MainCamera"; when there is none, the scene's one (a blank object "Main Camera"), made on the first look-up and kept.</summary>
        public static Camera main
        {
            get
            {
                var found = LiveCameras().FirstOrDefault(c => c.CompareTag("MainCamera"));
                if (found != null)
                    return found;
                var go = new GameObject("Main Camera");
                go.tag = "MainCamera";
                go.blank = true;
                return go.AddComponent<Camera>();
            }
        }

        internal static IEnumerable<Camera> LiveCameras()
        {
            return EngineLoop.LiveObjects.Where(go => go.activeInHierarchy).SelectMany(go => go.components)
                .OfType<Camera>().Where(c => c && c.enabled);
        }

        /// <summary>Whether a point lies in the view of a live, enabled camera.</summary>
        internal static bool SeesPoint(Vector3 point)
        {
            return SeesPoint(point, Views());
        }

        /// <summary>The view (frustum planes) of each live, enabled camera.</summary>
        internal static Plane[][] Views()
        {
            return LiveCameras().Select(GeometryUtility.CalculateFrustumPlanes).ToArray();
        }

        internal static bool SeesPoint(Vector3 point, Plane[][] views)
        {
            return views.Any(planes => planes.All(p => p.GetSide(point)));
        }

        private float TanHalfFov { get { return Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad); } }

        /// <summary>Pixels from the bottom left of the screen in x and y; z is the depth in front of the camera in world units.</summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            var tan = TanHalfFov;
            var depth = local.z == 0f ? 1e-6f : local.z;
            var x = local.x / (depth * tan * aspect);
            var y = local.y / (depth * tan);
            return new Vector3((x + 1f) * 0.5f * Screen.width, (y + 1f) * 0.5f * Screen.height, local.z);
        }

        /// <summary>The point at depth z (world units in front of the camera) behind the screen pixel (x, y).</summary>
        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            var local = ScreenToCameraDirection(position) * position.z;
            return transform.position + transform.rotation * local;
        }

        public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer)
        {
            commandBuffers.Add(new KeyValuePair<CameraEvent, CommandBuffer>(evt, buffer));
        }

        /// <summary>The direction in the camera's space through a screen pixel, with a z of 1.</summary>
        private Vector3 ScreenToCameraDirection(Vector3 position)
        {
            var tan = TanHalfFov;
            var x = (Screen.width == 0 ? 0f : position.x / Screen.width * 2f - 1f) * tan * aspect;
            var y = (Screen.height == 0 ? 0f : position.y / Screen.height * 2f - 1f) * tan;
            return new Vector3(x, y, 1f);
        }

        internal override void ResetForClone()
        {
            base.ResetForClone();
            commandBuffers = new List<KeyValuePair<CameraEvent, CommandBuffer>>(commandBuffers);
        }

        /// <summary>The camera's frustum planes as Unity orders them (left, right, bottom, top, near, far), their normals pointing inwards.</summary>
        internal Plane[] FrustumPlanes()
        {
            var rotation = transform.rotation;
            var position = transform.position;
            var tanY = TanHalfFov;
            var tanX = tanY * aspect;
            var forward = rotation * Vector3.forward;
            return new[]
            {
                new Plane((rotation * new Vector3(1f, 0f, tanX)).normalized, position),
                new Plane((rotation * new Vector3(-1f, 0f, tanX)).normalized, position),
                new Plane((rotation * new Vector3(0f, 1f, tanY)).normalized, position),
                new Plane((rotation * new Vector3(0f, -1f, tanY)).normalized, position),
                new Plane(forward, position + forward * nearClipPlane),
                new Plane(-forward, position + forward * farClipPlane)
            };
        }
    }

    public static class GeometryUtility
    {
        public static Plane[] CalculateFrustumPlanes(Camera camera)
        {
            return camera.FrustumPlanes();
        }
    }

    public static class Gizmos
    {
        public static Color color { get; set; } = Color.white;

        public static void DrawSphere(Vector3 center, float radius)
        {
        }
    }
}
