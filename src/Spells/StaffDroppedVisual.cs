/*
 * Fits the colliders of a dropped staff object to the bounds of its staff model, measured in each
 * collider's local space. Refresh runs from Init and Start, and again from LateUpdate whenever
 * StaffVisuals.FitVersion differs from the last fitted version. This lets later refits of the
 * model reach the colliders. Mesh colliders receive generated box meshes that this component owns
 * and destroys when it replaces them or is itself destroyed. If no box or mesh collider qualifies
 * as ground support, a box covering the whole model is added.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TenthWorld.Spells
{
    internal sealed class StaffDroppedVisual : MonoBehaviour
    {
        [SerializeField] private GameObject _model;
        [SerializeField] private GameObject _attach;
        /// <summary>
        /// Starts at -1 so the first LateUpdate check always differs and triggers a refresh.
        /// </summary>
        private int _version = -1;
        /// <summary>
        /// Only meshes created in Refresh are tracked here; these are the only meshes this
        /// component destroys.
        /// </summary>
        private readonly List<Mesh> _colliderMeshes = new List<Mesh>();

        private void OnDestroy()
        {
            foreach (Mesh mesh in _colliderMeshes)
                if (mesh != null) Destroy(mesh);
        }

        internal void Init(GameObject model, GameObject attach)
        {
            _model = model;
            _attach = attach;
            Refresh();
        }

        private void Start()
        {
            // The attach object is hidden while the staff lies on the ground.
            if (_attach != null) _attach.SetActive(false);
            Refresh();
        }

        private void LateUpdate()
        {
            if (_version != StaffVisuals.FitVersion) Refresh();
        }

        /// <summary>
        /// Only enabled, non-trigger colliders outside the attach hierarchy count as something the
        /// staff can rest on.
        /// </summary>
        private bool SupportsGround(Collider collider)
            => collider.enabled && !collider.isTrigger
               && (_attach == null || !collider.transform.IsChildOf(_attach.transform));

        internal void Refresh()
        {
            _version = StaffVisuals.FitVersion;
            if (_model == null) return;
            // The model's fit is applied first, so bounds are measured on the fitted model rather
            // than a stale pose.
            _model.GetComponent<StaffModelFit>()?.ApplyNow();
            // If no model bounds can be measured, every collider is left unchanged.
            if (!StaffVisuals.BoundsIn(_model.transform, transform, out Bounds modelBounds))
                return;
            bool hasGroundSupport = false;

            foreach (Collider collider in GetComponentsInChildren<Collider>(true))
            {
                if (!StaffVisuals.BoundsIn(_model.transform, collider.transform, out Bounds local))
                    continue;
                switch (collider)
                {
                    case BoxCollider box:
                        box.center = local.center; box.size = local.size;
                        hasGroundSupport |= SupportsGround(collider);
                        break;
                    case MeshCollider mesh:
                        Mesh old = mesh.sharedMesh;
                        Mesh fitted = new Mesh
                        {
                            name = "tw_staff_collider",
                            vertices = StaffModelRules.BoxVertices(local.center, local.size),
                            triangles = StaffModelRules.BoxTriangles
                        };
                        fitted.RecalculateBounds();
                        mesh.sharedMesh = null; mesh.convex = true; mesh.sharedMesh = fitted;
                        _colliderMeshes.Add(fitted);
                        // Only a mesh this component created earlier is destroyed; a mesh the
                        // collider started with is not in the list and is left alone.
                        if (_colliderMeshes.Remove(old))
                            Destroy(old);
                        hasGroundSupport |= SupportsGround(collider);
                        break;
                    case SphereCollider sphere:
                        sphere.center = local.center;
                        // The smallest extent keeps the sphere inside the box. Spheres and
                        // capsules never count as ground support.
                        sphere.radius = Mathf.Min(local.extents.x, local.extents.y, local.extents.z);
                        break;
                    case CapsuleCollider capsule:
                        capsule.center = local.center;
                        // Height is the smallest dimension and the radius is half of it, so the
                        // capsule fits as a sphere of that diameter.
                        capsule.height = Mathf.Min(local.size.x, local.size.y, local.size.z);
                        capsule.radius = capsule.height * .5f;
                        break;
                }
            }

            // Later refreshes find this box among the colliders, refit it and count it as support,
            // so it is not added again.
            if (!hasGroundSupport)
            {
                BoxCollider support = gameObject.AddComponent<BoxCollider>();
                support.center = modelBounds.center; support.size = modelBounds.size;
            }
        }
    }
}
