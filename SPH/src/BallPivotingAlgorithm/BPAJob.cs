/*
 * Builds a triangle mesh over a point cloud by ball pivoting, inside one Burst job. Execute finds
 * a seed triangle near the highest point, and ExpandTriangulation then pops edges from edgeFront
 * one by one. For each edge it rolls a ball of ballRadius around that edge through FindCandidate,
 * adds the triangle found, and pushes or retires the two new edges. The neighbours list is shared
 * scratch space: each FindNeighbours call clears and refills it, so its contents hold only until
 * the next search. The results are left in triangles, innerEdges and edgeFront, and the public
 * step fields hold the last accepted pivot.
 */
using privivio;
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;

namespace BallPivotingAlgorithm
{
    [BurstCompile]
    public struct BPAJob : IJob
    {
        /// <summary>
        /// Read only. Vertex indices into it are stored as ushort, which is why searches stop at
        /// IndexedCount.
        /// </summary>
        [ReadOnly] public NativeSlice<float3> points;
        public NativeList<Edge> edgeFront;
        public NativeList<Edge> innerEdges;
        public NativeList<Triangle> triangles;
        /// <summary>
        /// Scratch output of FindNeighbours, overwritten by every search.
        /// </summary>
        public NativeList<ushort> neighbours;
        public float ballRadius;
        /// <summary>
        /// Cap on the edges popped in one expansion. When iteration reaches it, the loop returns
        /// and the unprocessed edges stay in edgeFront. With 0, only the seed triangle is added; a
        /// negative value never matches, so the cap never applies.
        /// </summary>
        public int maxIteration;

        /// <summary>
        /// The fields from here on expose the state of the most recent step: the edge popped, the
        /// vertex chosen and the two edges it created.
        /// </summary>
        public int iteration;
        public int targetVertex;
        public Edge baseEdge;
        public Edge edgeS;
        public Edge edgeT;

        /// <summary>
        /// Only the points a ushort index can name are searched.
        /// </summary>
        private int IndexedCount => math.min(points.Length, ushort.MaxValue + 1);

        public void Execute()
        {
            iteration = 0;
            var seedTriangle = FindSeedTriangle();
            // Without a seed there is nothing to expand, and the lists stay empty.
            if (seedTriangle == default) return;
            ExpandTriangulation(seedTriangle);
        }
        
        private void ExpandTriangulation(Triangle seed)
        {
            // Each seed edge is pushed with its endpoints swapped relative to the seed's i→j→k
            // order.
            edgeFront.Add(new Edge(seed.j, seed.i));
            edgeFront.Add(new Edge(seed.k, seed.j));
            edgeFront.Add(new Edge(seed.i, seed.k));
            triangles.Add(seed);
            iteration = 0;
            while (edgeFront.Length > 0)
            {
                // Checked before the increment, so at most maxIteration edges are popped.
                if (iteration == maxIteration) return;
                ++iteration;
                // Popping from the end makes the front a stack, so the surface grows depth first
                // from the newest edges.
                var edge = edgeFront[edgeFront.Length - 1];
                edgeFront.RemoveAtSwapBack(edgeFront.Length - 1);
                // An edge already marked interior has two triangles and must not be pivoted again.
                if (innerEdges.Contains(edge)) continue;
                var candidate = FindCandidate(edge);
                // A result of -1 means no empty ball touches a third point; the edge is dropped
                // and stays a boundary of the mesh.
                if (candidate >= 0)
                {
                    baseEdge = edge;
                    targetVertex = candidate;
                    triangles.Add(new Triangle(edge, candidate));
                    
                    // The new triangle creates edges (i, candidate) and (candidate, j). Each is
                    // counted after the triangle has been added, so two containing triangles means
                    // the edge is now closed on both sides.
                    var edgeS = new Edge(edge.i, (ushort) candidate);
                    this.edgeS = edgeS;
                    if (HasAdjacentFacets(edgeS))
                    {
                        innerEdges.Add(edgeS);
                        // Only the first matching copy is removed from the front.
                        for (var i = 0; i < edgeFront.Length; i++)
                        {
                            if (edgeFront[i] == edgeS)
                            {
                                edgeFront.RemoveAtSwapBack(i);
                                break;
                            }
                        }
                    }
                    else
                    {
                        edgeFront.Add(edgeS);
                    }
                    
                    // Handled exactly like edgeS, for the candidate-to-j side.
                    var edgeT = new Edge((ushort) candidate, edge.j);
                    this.edgeT = edgeT;
                    if (HasAdjacentFacets(edgeT))
                    {
                        innerEdges.Add(edgeT);
                        for (var i = 0; i < edgeFront.Length; i++)
                        {
                            if (edgeFront[i] == edgeT)
                            {
                                edgeFront.RemoveAtSwapBack(i);
                                break;
                            }
                        }
                    }
                    else
                    {
                        edgeFront.Add(edgeT);
                    }
                }
            }
        }

        /// <summary>
        /// Rolls the ball around e from the position it holds on the existing triangle, and returns
        /// the point it meets first. The ball's center stays at the same distance from the edge
        /// midpoint while it rolls, so only points within that distance plus ballRadius can be
        /// touched. For example, with the center 0.3 from the midpoint and a radius of 0.2, points
        /// up to 0.5 away are tested. The winner has the smallest positive pivot angle whose ball
        /// holds no other point.
        /// </summary>
        private int FindCandidate(in Edge e)
        {
            // Throws InvalidOperationException when no triangle in the list contains e. Only the
            // first circumsphere center is used; the second is discarded.
            var adjacentFacet = FindAdjacentFacet(e);
            adjacentFacet.CalculateCircumsphereCenter(ballRadius, points, out var adjacentCenter, out _);
            var midPoint = (points[e.i] + points[e.j]) * 0.5f;
            var maxSearch = math.length(midPoint - adjacentCenter) + ballRadius;
            // Starting at 2π lets any angle in (0, 2π) win the first comparison.
            var smallestAngle = 2 * math.PI;
            FindNeighbours(midPoint, e, maxSearch);
            var result = -1;
            for (var i = 0; i < neighbours.Length; i++)
            {
                var index = neighbours[i];
                if (e.Contains(index)) continue;
                
                var triangle = new Triangle(e, index);
                // A false result means no ball of ballRadius can touch all three points, so the
                // point is skipped.
                if (triangle.CalculateCircumsphereCenter(ballRadius, points, out var center, out _))
                {
                    // The angle is measured around the edge direction, from the old ball center to
                    // the new one. math.radians converts it, so GetAngle360 is taken to return
                    // degrees. An angle of 0 is excluded.
                    var angle = Geometry.GetAngle360(adjacentCenter - midPoint, center - midPoint, points[e.i] - points[e.j]);
                    angle = math.radians(angle);
                    if (angle < smallestAngle && angle > 0)
                    {
                        // The emptiness test scans every point, so it runs only after the cheaper
                        // angle test passes.
                        if (IsEmpty(center, ballRadius, triangle, points))
                        {
                            result = index;
                            smallestAngle = angle;
                        }
                    }
                }
            }
            return result;
        }
        
        /// <summary>
        /// Returns true as soon as a second triangle containing e is found, without scanning the
        /// rest of the list.
        /// </summary>
        private bool HasAdjacentFacets(Edge e)
        {
            var count = 0;
            for (var i = 0; i < triangles.Length; i++)
            {
                var facet = triangles[i];
                if (facet.Contains(e))
                {
                    if (++count == 2) return true;
                }
            }
            return false;
        }

        private Triangle FindAdjacentFacet(Edge edge)
        {
            for (var i = 0; i < triangles.Length; i++)
            {
                if (triangles[i].Contains(edge)) return triangles[i];
            }
            throw new System.InvalidOperationException();
        }

        /// <summary>
        /// Compares squared distances so no square root is needed; a limit of 0.3 becomes 0.09. The
        /// comparison is strict, and point i itself is excluded.
        /// </summary>
        private void FindNeighbours(int i, float maxDistance)
        {
            neighbours.Clear();
            maxDistance *= maxDistance;
            var pointI = points[i];
            for (var j = 0; j < IndexedCount; j++)
            {
                if (math.lengthsq(pointI - points[j]) < maxDistance && j != i)
                {
                    neighbours.Add((ushort) j);
                }
            }
        }

        /// <summary>
        /// Same search around an arbitrary center, excluding both endpoints of e so the pivot never
        /// picks a vertex of its own edge.
        /// </summary>
        private void FindNeighbours(float3 center, Edge e, float maxDistance)
        {
            neighbours.Clear();
            maxDistance *= maxDistance;
            for (var j = 0; j < IndexedCount; j++)
            {
                if (math.lengthsq(center - points[j]) < maxDistance && !e.Contains(j))
                {
                    neighbours.Add((ushort) j);
                }
            }
        }

        /// <summary>
        /// Returns the index with the largest y. Ties keep the lower index because the comparison
        /// is strict. Requires at least one point.
        /// </summary>
        public int FindTopPoint()
        {
            var max = points[0].y;
            var index = 0;
            for (var i = 1; i < IndexedCount; i++)
            {
                var pos = points[i];
                if (pos.y > max)
                {
                    max = pos.y;
                    index = i;
                }
            }
            return index;
        }
        
        /// <summary>
        /// Tries triangles made of the top point and two of its neighbours within 2·ballRadius,
        /// which is the farthest apart two points can be when one ball touches both. Each unordered
        /// pair is tried once, so n neighbours give n(n−1)/2 tries. The first triangle whose ball
        /// is empty on either side is returned, reversed when only the second center's ball is
        /// empty.
        /// </summary>
        public Triangle FindSeedTriangle()
        {
            var topPointIndex = FindTopPoint();
            FindNeighbours(topPointIndex, 2 * ballRadius);
            // With fewer than two neighbours the loop body never runs, and the default triangle is
            // returned.
            for (var i = 0; i < neighbours.Length - 1; i++)
            {
                var a = neighbours[i];
                for (var j = i + 1; j < neighbours.Length; j++)
                {
                    var b = neighbours[j];
                    var seed = new Triangle(topPointIndex, a, b);
                    if (seed.CalculateCircumsphereCenter(ballRadius, points, out var c1, out var c2))
                    {
                        if (IsEmpty(c1, ballRadius, seed, points)) return seed;
                        if (IsEmpty(c2, ballRadius, seed, points)) return seed.Reversed;
                    }
                }
            }
            // default is triangle (0, 0, 0) when no seed exists; Execute then stops.
            return default;
        }
        
        /// <summary>
        /// A point exactly on the sphere passes because the test is strict, and the triangle's own
        /// vertices are ignored. It scans all of points, not just IndexedCount.
        /// </summary>
        public bool IsEmpty(float3 center, float ballRadius, Triangle triangle,
            NativeSlice<float3> points)
        {
            var radius2 = ballRadius * ballRadius;
            for (var i = 0; i < points.Length; i++)
            {
                if (math.lengthsq(center - points[i]) < radius2 && !triangle.Contains(i)) return false;
            }
            return true;
        }
    }
}
