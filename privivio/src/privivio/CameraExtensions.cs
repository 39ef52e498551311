/*
 * Builds planes perpendicular to a camera's viewing direction at its near and far clip distances.
 * Both methods share one construction: the plane passes through the point that lies the clip
 * distance along the camera's forward axis, and the forward vector is its normal.
 */
using Unity.Mathematics;
using UnityEngine;

namespace privivio
{
    public static class CameraExtensions
    {
        public static Plane GetNearPlane(this Camera camera)
        {
            var cameraTransform = camera.transform;
            Vector3 normal = cameraTransform.forward;
            // The normal points away from the camera, so GetDistanceToPoint is positive for points
            // beyond the plane. For example, a camera at the origin looking down +Z with
            // nearClipPlane 0.3 gives a plane through (0, 0, 0.3).
            return new Plane(normal, cameraTransform.position + normal * camera.nearClipPlane);
        }
        
        public static Plane GetFarPlane(this Camera camera)
        {
            var cameraTransform = camera.transform;
            Vector3 normal = cameraTransform.forward;
            return new Plane(normal, cameraTransform.position + normal * camera.farClipPlane);
        }

    }
}
