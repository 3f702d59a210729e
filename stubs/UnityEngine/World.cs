// Stand-in for the Unity engine's input, physics, camera and rendering parts (UnityEngine):
// Input and KeyCode, Physics against axis-aligned box colliders, LayerMask, Camera, Shader,
// Material, LineRenderer, Rigidbody.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> pressed = new HashSet<KeyCode>();
        public static bool GetKey(KeyCode key) => pressed.Contains(key);
        /// <summary>
        /// Press fills one set and EndFrame clears it, so both methods report a key for a single
        /// frame. In Unity, GetKey stays true while the key is held and GetKeyDown is true only on
        /// the first frame.
        /// </summary>
        public static bool GetKeyDown(KeyCode key) => pressed.Contains(key);

        /// <summary>Host-facing: the key goes down for the next frame and is released after it.</summary>
        public static void Press(KeyCode key) => pressed.Add(key);
        internal static void EndFrame() => pressed.Clear();
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public static class LayerMask
    {
        /// <summary>
        /// Layer names come from this fixed table, not from the project's layer settings as in
        /// Unity.
        /// </summary>
        private static readonly Dictionary<string, int> Layers = new Dictionary<string, int>
        {
            ["Default"] = 0, ["Default_small"] = 1, ["character"] = 9, ["piece"] = 10, ["terrain"] = 11,
            ["character_net"] = 14, ["static_solid"] = 15, ["piece_nonsolid"] = 16, ["character_ghost"] = 17,
            ["hitbox"] = 18, ["character_noenv"] = 25, ["vehicle"] = 28
        };
        public static int NameToLayer(string name) => Layers.TryGetValue(name, out int layer) ? layer : -1;
        public static int GetMask(params string[] names) => names.Select(NameToLayer).Where(l => l >= 0).Aggregate(0, (mask, l) => mask | 1 << l);
    }

    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        internal virtual (Vector3 min, Vector3 max) Bounds => (transform.position, transform.position);
    }

    /// <summary>An axis-aligned box: rotation and scale are not applied.</summary>
    public sealed class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
        internal override (Vector3 min, Vector3 max) Bounds
        {
            get { Vector3 middle = transform.position + center; return (middle - size / 2f, middle + size / 2f); }
        }
    }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
    }

    public static class Physics
    {
        private static IEnumerable<Collider> Colliders(int mask, QueryTriggerInteraction triggers)
            => Resources.FindObjectsOfTypeAll<Collider>().Where(c => c.enabled && c.gameObject.activeInHierarchy
                && (mask & 1 << c.gameObject.layer) != 0 && !(c.isTrigger && triggers == QueryTriggerInteraction.Ignore));

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            RaycastHit[] hits = RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            hit = hits.OrderBy(h => h.distance).FirstOrDefault();
            return hits.Length > 0;
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            Vector3 dir = direction.normalized;
            var hits = new List<RaycastHit>();
            foreach (Collider collider in Colliders(layerMask, queryTriggerInteraction))
                if (Intersect(collider.Bounds, origin, dir, maxDistance, out float distance, out Vector3 normal))
                    hits.Add(new RaycastHit { point = origin + dir * distance, normal = normal, distance = distance, collider = collider });
            return hits.ToArray();
        }

        /// <summary>True when the capsule between the two centres, widened by the radius, touches a collider.</summary>
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            // The capsule is approximated by widening each box by the radius on every axis, so
            // corners widen square rather than round. Unity tests the true capsule shape.
            Vector3 pad = Vector3.one * radius;
            Vector3 segment = end - start;
            foreach (Collider collider in Colliders(layerMask, queryTriggerInteraction))
            {
                var (min, max) = collider.Bounds;
                if (Inside(start, min - pad, max + pad)) return true;
                if (Intersect((min - pad, max + pad), start, segment.normalized, segment.magnitude, out _, out _)) return true;
            }
            return false;
        }

        private static bool Inside(Vector3 p, Vector3 min, Vector3 max)
            => p.x >= min.x && p.x <= max.x && p.y >= min.y && p.y <= max.y && p.z >= min.z && p.z <= max.z;

        // Slab test of a ray against a box; a ray starting inside the box does not hit it.
        private static bool Intersect((Vector3 min, Vector3 max) box, Vector3 origin, Vector3 dir, float maxDistance, out float distance, out Vector3 normal)
        {
            distance = 0f; normal = Vector3.up;
            if (Inside(origin, box.min, box.max)) return false;
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            float[] o = { origin.x, origin.y, origin.z }, d = { dir.x, dir.y, dir.z };
            float[] lo = { box.min.x, box.min.y, box.min.z }, hi = { box.max.x, box.max.y, box.max.z };
            int axis = 1; float sign = 1f;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-8f) { if (o[i] < lo[i] || o[i] > hi[i]) return false; continue; }
                float t1 = (lo[i] - o[i]) / d[i], t2 = (hi[i] - o[i]) / d[i];
                float enter = Math.Min(t1, t2), exit = Math.Max(t1, t2);
                if (enter > near) { near = enter; axis = i; sign = d[i] > 0 ? -1f : 1f; }
                far = Math.Min(far, exit);
            }
            if (near > far || near < 0f || near > maxDistance) return false;
            distance = near;
            normal = axis == 0 ? new Vector3(sign, 0, 0) : axis == 1 ? new Vector3(0, sign, 0) : new Vector3(0, 0, sign);
            return true;
        }
    }

    public sealed class Rigidbody : Component
    {
        public Vector3 linearVelocity, angularVelocity;
        public Vector3 position { get => transform.position; set => transform.position = value; }
    }

    public sealed class Camera : Behaviour
    {
        /// <summary>
        /// The first active camera is taken regardless of tag, while Unity's Camera.main requires
        /// the MainCamera tag.
        /// </summary>
        public static Camera main => Resources.FindObjectsOfTypeAll<Camera>().FirstOrDefault(c => c.isActiveAndEnabled);
    }

    public sealed class Shader : Object
    {
        private static readonly string[] Known = { "Sprites/Default", "Unlit/Color" };
        /// <summary>
        /// Only the two listed names are found, while Unity finds any shader available to the
        /// build.
        /// </summary>
        public static Shader Find(string name) => Known.Contains(name) ? new Shader { name = name } : null;
    }

    public sealed class Material : Object
    {
        public Color color = Color.white;
        public Material(Shader shader) { name = shader.name; }
    }

    public class Renderer : Component
    {
        public Material material;
        public Material[] sharedMaterials = Array.Empty<Material>();
    }

    public sealed class LineRenderer : Renderer
    {
        private Vector3[] positions = Array.Empty<Vector3>();
        public bool useWorldSpace, loop;
        public float startWidth, endWidth;
        public Color startColor, endColor;
        public int positionCount { get => positions.Length; set => Array.Resize(ref positions, value); }
        public void SetPosition(int index, Vector3 position) => positions[index] = position;
    }

    public sealed class Sprite : Object { }
    public sealed class Font : Object { }
}
