/*
 * Draws a selected object's mesh vertices and normals for debugging. OnEnable copies the vertex
 * and normal arrays once from the shared mesh. OnDrawGizmosSelected then draws every frame from
 * those copies, so later edits to the mesh do not appear until the component is re-enabled.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace privivio
{
    public class DebugDrawNormal : MonoBehaviour
    {
        private Vector3[] vertices;
        private Vector3[] normals;
        public float normalLength = 0.5f; // Length of the gizmo normal line
        public int vertexCount;
        public int normalCount;

        private void OnEnable()
        {
            var mesh = GetComponent<MeshFilter>().sharedMesh;
            // Vertex data of a mesh that is not readable cannot be fetched. The counts are set to
            // -1 and the arrays stay null, so OnDrawGizmosSelected draws nothing.
            if (!mesh.isReadable)
            {
                this.vertexCount = -1;
                this.normalCount = -1;
                return;
            }

            this.vertices = mesh.vertices;
            this.normals = mesh.normals;
            this.vertexCount = this.vertices?.Length ?? -1;
            this.normalCount = this.normals?.Length ?? -1;
        }

        private void OnDrawGizmosSelected()
        {
            if (this.vertices == null || this.normals == null)
            {
                return;
            }

            var prevColor = Gizmos.color;
            Gizmos.color = Color.cyan; // Set the color for debug lines
            var prevMatrix = Gizmos.matrix;

            var matrix = this.transform.localToWorldMatrix;
            // With this matrix set, Gizmos lines take local-space coordinates. normalLength is
            // therefore measured in local units and is scaled by the object's scale.
            Gizmos.matrix = matrix; // Apply the object's transformation matrix
            for (int i = 0; i < this.vertices.Length; i++)
            {
                var vertex = this.vertices[i];
                // DebugDrawPoint uses Debug.DrawLine, which ignores Gizmos.matrix, so each vertex
                // is transformed to world space by hand here.
                EditorUtilities.DebugDrawPoint(matrix.MultiplyPoint3x4(vertex), Color.red);
                // A mesh without normals has an empty array, so only its points are drawn.
                if (i < this.normals.Length) Gizmos.DrawLine(vertex, vertex + this.normals[i] * this.normalLength);
            }

            // The previous colour and matrix are restored so that later gizmo drawing is not
            // affected by this object's settings.
            Gizmos.color = prevColor;
            Gizmos.matrix = prevMatrix;
        }
    }
}
