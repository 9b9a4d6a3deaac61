/*
 * Computes the combined box of a prefab's solid colliders in the prefab root's local space. Every
 * non-trigger collider, including those on inactive children, becomes a local box; its eight
 * corners are mapped through world space into root space and merged. Any collider type other than
 * box, sphere, capsule, or a mesh collider with a mesh makes the whole result null.
 */
using UnityEngine;

namespace HeimKit.Core.Prefabs;

internal static class PrefabCollisionBounds {
    public static Bounds? Read(GameObject prefab) {
        // The result starts as a zero-size box at the origin, so the origin is always inside it. A
        // prefab with no solid colliders returns this empty box, not null.
        var result = new Bounds(Vector3.zero, Vector3.zero);
        foreach(Collider collider in prefab.GetComponentsInChildren<Collider>(true)) {
            if(collider.isTrigger) continue;
            Bounds local;
            switch(collider) {
                case BoxCollider box: local = new Bounds(box.center, box.size); break;
                case SphereCollider sphere:
                    local = new Bounds(sphere.center, Vector3.one * sphere.radius * 2f); break;
                case CapsuleCollider capsule:
                    Vector3 size = Vector3.one * capsule.radius * 2f;
                    // The capsule's long axis (direction 0, 1, 2 for x, y, z) gets its height, but
                    // never less than the diameter. For example, radius 0.5 and height 0.6 give
                    // 1.0 on that axis.
                    size[capsule.direction] = System.Math.Max(capsule.height, capsule.radius * 2f);
                    local = new Bounds(capsule.center, size);
                    break;
                case MeshCollider mesh when mesh.sharedMesh != null: local = mesh.sharedMesh.bounds; break;
                default: return null;
            }
            Corners(local, corner => result.Encapsulate(prefab.transform.InverseTransformPoint(
                collider.transform.TransformPoint(corner))));
        }
        return result;
    }
    public static void Corners(Bounds bounds, System.Action<Vector3> visit) {
        for(int i = 0; i < 8; i++) visit(Corner(bounds, i));
    }
    /// <summary>
    /// Bits 0, 1 and 2 of i choose min or max for x, y and z. For example, i = 5 (binary 101) gives
    /// max x, min y, max z.
    /// </summary>
    public static Vector3 Corner(Bounds bounds, int i) => new(
        (i & 1) == 0 ? bounds.min.x : bounds.max.x,
        (i & 2) == 0 ? bounds.min.y : bounds.max.y,
        (i & 4) == 0 ? bounds.min.z : bounds.max.z);
}
