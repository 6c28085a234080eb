/*
 * Dresses a perch object with decoration built at runtime. Decorate first measures the chest's
 * shown meshes in the perch's local space. It then adds a wooden pole beside the chest and puts a
 * raven on the pole's top, or on the chest when no pole could be made. LocalBounds does every
 * measurement. Each placement resets a part to the perch's origin, measures it, then shifts it so
 * a chosen point of its bounds lands on a target point.
 */
using System.Linq;
using UnityEngine;

namespace RavenPost
{
    internal static class PerchModel
    {
        // A pole standing beside the chest
        private const float PoleHeight = 1.7f;
        private const float PoleThickness = 0.2f;
        private const float BirdScale = 1f;

        /// <summary>
        /// Candidates are tried in order, and the first prefab found is used.
        /// </summary>
        private static readonly string[] s_poleCandidates = { "wood_pole2", "wood_pole", "wood_pole_log" };

        public static void Decorate(GameObject perch)
        {
            Bounds chestBounds = LocalBounds(perch, perch.transform);
            Vector3? poleTop = AddPole(perch, chestBounds);
            AddBird(perch, poleTop, chestBounds);
        }

        // Stands a vanilla wooden pole on the side of the chest and returns the
        // top of it in the perch's local space.
        private static Vector3? AddPole(GameObject perch, Bounds chestBounds)
        {
            GameObject source = null;
            foreach (string candidate in s_poleCandidates)
            {
                source = Jotunn.Managers.PrefabManager.Instance.GetPrefab(candidate);
                if (source)
                {
                    Plugin.Log.LogInfo($"Perch post uses prefab '{candidate}'");
                    break;
                }
            }
            if (!source)
            {
                Plugin.Log.LogWarning("No wooden pole prefab found; perch keeps the plain chest look.");
                return null;
            }

            // Use the pole's new-state model if it has one, otherwise the whole prefab.
            WearNTear wnt = source.GetComponent<WearNTear>();
            // m_new is the WearNTear's undamaged model; the whole prefab is used when there is
            // none.
            GameObject proto = wnt && wnt.m_new ? wnt.m_new : source;
            GameObject pole = Object.Instantiate(proto, perch.transform);
            pole.name = "RavenPost_Pole";
            pole.SetActive(true);

            // Strip the copy's scripts so it stays pure decoration.
            foreach (MonoBehaviour script in pole.GetComponentsInChildren<MonoBehaviour>(true))
            {
                // DestroyImmediate removes the scripts right away, so the bounds measured just
                // below come from a pole that is already bare.
                Object.DestroyImmediate(script);
            }
            // The transform is reset so the first measurement starts from a known pose at the
            // perch's origin.
            pole.transform.localPosition = Vector3.zero;
            pole.transform.localRotation = Quaternion.identity;
            pole.transform.localScale = Vector3.one;

            // Scale to the wanted height and thickness, then stand it beside the chest's right side.
            Bounds bounds = LocalBounds(pole, perch.transform);
            // LocalBounds returns a zero-size box when no shown mesh exists, so a pole with
            // nothing to show is removed and the raven sits on the chest instead.
            if (bounds.size.y < 0.01f)
            {
                Object.DestroyImmediate(pole);
                return null;
            }
            float sideways = Mathf.Max(bounds.size.x, bounds.size.z, 0.01f);
            // Worked example: bounds 0.4 wide and 2.0 tall give x and z scale 0.2 / 0.4 = 0.5 and
            // y scale 1.7 / 2.0 = 0.85.
            float thickness = PoleThickness / sideways;
            pole.transform.localScale = new Vector3(thickness, PoleHeight / bounds.size.y, thickness);

            bounds = LocalBounds(pole, perch.transform);
            // The x offset puts the pole's near face 0.05 beyond the chest's right side, the y
            // offset lines up the pole's bottom with the chest's bottom, and the z offset centres
            // the pole on the chest.
            Vector3 offset = new Vector3(chestBounds.max.x + bounds.extents.x + 0.05f - bounds.center.x,
                                         chestBounds.min.y - bounds.min.y,
                                         chestBounds.center.z - bounds.center.z);
            pole.transform.localPosition += offset;

            // The pole is measured again after the move, so the returned top point reflects its
            // final place.
            bounds = LocalBounds(pole, perch.transform);
            return new Vector3(bounds.center.x, bounds.max.y, bounds.center.z);
        }

        private static void AddBird(GameObject perch, Vector3? poleTop, Bounds chestBounds)
        {
            // Without a template, no raven is added.
            GameObject template = RavenFlight.PerchedTemplate;
            if (!template)
            {
                return;
            }

            GameObject bird = Object.Instantiate(template, perch.transform);
            bird.name = "RavenPost_PerchedRaven";
            bird.SetActive(true);
            bird.transform.localRotation = Quaternion.identity;
            // The template's own scale is kept and multiplied by BirdScale.
            bird.transform.localScale = template.transform.localScale * BirdScale;
            bird.transform.localPosition = Vector3.zero;

            // With a pole, stand the raven's feet on its top; without one,
            // on top of the chest.
            Bounds fit = LocalBounds(bird, perch.transform);
            Vector3 target;
            if (poleTop.HasValue)
            {
                target = poleTop.Value;
            }
            else
            {
                target = new Vector3(chestBounds.center.x, chestBounds.max.y, chestBounds.center.z);
            }
            // This moves the bottom centre of the raven's bounds onto the target. For example, if
            // fit.min.y is -0.1 and the target y is 1.7, the raven's local y becomes 1.8.
            bird.transform.localPosition = target - new Vector3(fit.center.x, fit.min.y, fit.center.z);
        }

        // Bounds of a part's shown meshes as currently placed, in the space given.
        public static Bounds LocalBounds(GameObject part, Transform space)
        {
            bool any = false;
            Bounds result = default;
            // Each mesh's corners are mapped into the given space, so the result is an
            // axis-aligned box in that space.
            Matrix4x4 toSpace = space.worldToLocalMatrix;

            void Add(Mesh mesh, Transform t)
            {
                if (!mesh)
                {
                    return;
                }
                Matrix4x4 m = toSpace * t.localToWorldMatrix;
                Bounds b = mesh.bounds;
                // The three low bits of i pick the sign on x, y and z. For example, i = 5 gives
                // the corner (+x, -y, +z), and the eight values cover all corners.
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = b.center + Vector3.Scale(b.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    Vector3 p = m.MultiplyPoint3x4(corner);
                    // The box starts at the first corner rather than at the default value, so the
                    // origin is never included by mistake.
                    if (!any)
                    {
                        result = new Bounds(p, Vector3.zero);
                        any = true;
                    }
                    else
                    {
                        result.Encapsulate(p);
                    }
                }
            }

            // A MeshFilter counts only when it has a MeshRenderer. With no shown mesh at all, the
            // result stays a zero-size box at the origin.
            foreach (MeshFilter f in part.GetComponentsInChildren<MeshFilter>(true))
            {
                if (f.GetComponent<MeshRenderer>() && IsShown(f.transform, part.transform))
                {
                    Add(f.sharedMesh, f.transform);
                }
            }
            foreach (SkinnedMeshRenderer s in part.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (IsShown(s.transform, part.transform))
                {
                    // A skinned mesh is measured by its stored mesh bounds, not by any animated
                    // pose.
                    Add(s.sharedMesh, s.transform);
                }
            }
            return result;
        }

        private static bool IsShown(Transform t, Transform root)
        {
            // Only objects below the root are checked, so the root's own active flag does not
            // affect the measurement.
            while (t && t != root)
            {
                if (!t.gameObject.activeSelf)
                {
                    return false;
                }
                t = t.parent;
            }
            return true;
        }
    }
}
