// Stand-in for the engine's physics queries and render resources (UnityEngine): box colliders
// hit by RaycastAll, and data-only cameras, canvases, textures and materials (nothing is drawn).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Imitates engine physics queries and render resources: RaycastAll tries each live collider on
    /// an active GameObject with a slab test in local space, and textures, materials, cameras and
    /// canvases only hold data.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        public Collider collider;
    }

    public abstract class Collider : Component
    {
        public bool isTrigger;
        internal abstract bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit);
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        /// <summary>Slab test in the box's local space; a ray starting inside the box does not hit it.</summary>
        internal override bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit)
        {
            hit = default(RaycastHit);
            Vector3 localOrigin = transform.InverseTransformPoint(origin);
            Vector3 localStep = transform.InverseTransformPoint(origin + direction) - localOrigin;
            float[] start = { localOrigin.x, localOrigin.y, localOrigin.z };
            float[] step = { localStep.x, localStep.y, localStep.z };
            float[] low = { center.x - size.x / 2f, center.y - size.y / 2f, center.z - size.z / 2f };
            float[] high = { center.x + size.x / 2f, center.y + size.y / 2f, center.z + size.z / 2f };
            float enter = float.NegativeInfinity;
            float exit = float.PositiveInfinity;
            int enterAxis = -1;
            for (int axis = 0; axis < 3; axis++)
            {
                if (Math.Abs(step[axis]) < 1e-8f)
                {
                    if (start[axis] < low[axis] || start[axis] > high[axis]) return false;
                    continue;
                }
                float near = (low[axis] - start[axis]) / step[axis];
                float far = (high[axis] - start[axis]) / step[axis];
                if (near > far) { float swap = near; near = far; far = swap; }
                if (near > enter) { enter = near; enterAxis = axis; }
                exit = Math.Min(exit, far);
            }
            if (enterAxis < 0 || enter < 0f || enter > exit || enter > maxDistance) return false;
            Vector3 localNormal = Vector3.zero;
            if (enterAxis == 0) localNormal.x = step[0] > 0f ? -1f : 1f;
            if (enterAxis == 1) localNormal.y = step[1] > 0f ? -1f : 1f;
            if (enterAxis == 2) localNormal.z = step[2] > 0f ? -1f : 1f;
            Vector3 scale = transform.lossyScale;
            hit.point = origin + direction * enter;
            hit.normal = (transform.rotation * new Vector3(localNormal.x / scale.x, localNormal.y / scale.y,
                localNormal.z / scale.z)).normalized;
            hit.distance = enter;
            hit.collider = this;
            return true;
        }
    }

    public static class Physics
    {
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            // layerMask is ignored here, unlike Unity, which skips colliders on layers outside the
            // mask.
            Vector3 unit = direction.normalized;
            List<RaycastHit> hits = new List<RaycastHit>();
            foreach (Collider collider in Object.Live.OfType<Collider>().ToList())
            {
                if (!collider.gameObject.activeInHierarchy) continue;
                if (collider.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore) continue;
                if (collider.Raycast(origin, unit, maxDistance, out RaycastHit hit)) hits.Add(hit);
            }
            return hits.ToArray();
        }
    }

    public class Texture : Object
    {
        public int width;
        public int height;
    }

    public class RenderTexture : Texture
    {
        public int depth;

        public RenderTexture(int width, int height, int depth)
        {
            this.width = width;
            this.height = height;
            this.depth = depth;
        }

        /// <summary>Takes the size and format of the source.</summary>
        public RenderTexture(RenderTexture textureToCopy)
            : this(textureToCopy.width, textureToCopy.height, textureToCopy.depth) { }

        /// <summary>
        /// Create always reports success and Release does nothing, since this stub holds no GPU
        /// texture.
        /// </summary>
        public bool Create() { return true; }
        public void Release() { }
    }

    public class Material : Object
    {
        public Color color = Color.white;
        public Material() { }
        /// <summary>
        /// Only color and name are copied, where Unity copies the shader and all properties.
        /// </summary>
        public Material(Material source) { color = source.color; name = source.name; }
    }

    public sealed class Camera : Behaviour
    {
        public RenderTexture targetTexture;
    }

    public sealed class Canvas : Behaviour { }

    public enum TextAnchor
    {
        UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight
    }

    [Serializable]
    public class RectOffset
    {
        public int left;
        public int right;
        public int top;
        public int bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom)
        { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}
