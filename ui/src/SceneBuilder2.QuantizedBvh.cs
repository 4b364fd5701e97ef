/*
 * Builds and queries a bounding volume hierarchy over triangles, where each leaf names a part id
 * and a triangle index and all boxes are stored as 16-bit coordinates inside one scene-wide box.
 * Setup is two steps: call setQuantizationValues, then fill quantizedLeafNodes using those same
 * values and call buildInternal; DeSerialize can instead load a tree that Serialize wrote. The
 * builder splits leaves recursively and lays nodes out depth-first in one array. Each internal
 * node stores the size of its subtree, so every query walks the array in a single loop with no
 * stack and jumps over a subtree whose box fails the test. The queries take all leaves, a box, a
 * segment or a set of planes, and report each hit triangle through a callback. RayCast holds the
 * settings and nearest-hit state of a ray query and owns the callback it passes to the hierarchy.
 */
using UnityEngine;
using System;
using System.IO;
using LIB_IGUI;

public sealed partial class SceneBuilder2
{

#region BVH

	/// <summary>
	/// Several leaves from one part can be packed into an ex pair of nodes. Every walk expands such
	/// a pair into one callback per triangle and steps over both of its slots.
	/// </summary>
	public class QuantizedBvh
	{
		/// <summary>
		/// Origin of the quantized space: a quantized coordinate is (point - m_bvhAabbMin) *
		/// m_bvhQuantization on each axis. Queries first clip their box to
		/// m_bvhAabbMin..m_bvhAabbMax.
		/// </summary>
		internal Vector3 m_bvhAabbMin;
		internal Vector3 m_bvhAabbMax;
		/// <summary>
		/// Per-axis scale from world units to quantized units, set to 65533 divided by the box size
		/// on that axis.
		/// </summary>
		internal Vector3 m_bvhQuantization;
		/// <summary>
		/// During a build this is the next free slot. Afterwards it is the count of used slots,
		/// which every walk uses as its end index and Serialize writes as the node count.
		/// </summary>
		internal int m_curNodeIndex;
		/// <summary>
		/// Nodes in depth-first order: an internal node, then its first subtree, then its second.
		/// The array always has at least one slot past the last used node, because each walk reads
		/// the slot at its end index after the final step.
		/// </summary>
		internal Node[] m_quantizedContiguousNodes;

		/// <summary>
		/// Input leaves, quantized with the current quantization values. buildTree reorders them in
		/// place, and buildInternal drops the reference once the tree is built.
		/// </summary>
		public Node[] quantizedLeafNodes;
    	/// <summary>
    	/// Scratch arrays for the segment walk. Each call refills them, so rayAabb2 can receive
    	/// them without a new array per node.
    	/// </summary>
    	private uint[]  _walk_sign = new uint[3];
    	private Vector3[] _walk_bounds = new Vector3[2];

		/// <summary>
		/// When true, small single-part groups become ex node pairs.
		/// </summary>
		public bool useExNode = true;

		public QuantizedBvh()
		{
		}

		/// <summary>
		/// Reports every triangle of every leaf with no bounds test. Internal nodes are passed over
		/// one slot at a time, so the whole used range is read.
		/// </summary>
		public void reportNodex(NodeCallback nodeCallback)
		{
			walkStacklessQuantizedTree(nodeCallback, 0, m_curNodeIndex);
		}

		void walkStacklessQuantizedTree(NodeCallback nodeCallback, int startNodeIndex, int endNodeIndex)
		{
			int curIndex = startNodeIndex;
			Node node = m_quantizedContiguousNodes[startNodeIndex];

			while (curIndex < endNodeIndex)
			{
				// A node with a negative field is internal and is stepped past here. Its children
				// follow it directly in the array.
				bool isLeafNode = node.isLeafNode();
				bool isExNode = isLeafNode && node.isExNode();

				if (isLeafNode)
				{
					if (isExNode)
					{
						int part, triangleIndex, exTriangles;

						node.getInfo(out part, out triangleIndex, out exTriangles);

						// The ref points at the local copy of the struct, so changes the callback
						// makes are not written back to the array.
						nodeCallback(ref node, part, triangleIndex);

						// The slot after an ex node holds only extra triangle indices, packed into
						// its int and its six ushorts. It has no bounds, and the walk never tests
						// it as a node.
						Node nodeEx = m_quantizedContiguousNodes[curIndex + 1];

						for (int i = 0; i < exTriangles; i++)
						{
							triangleIndex = nodeEx.getExTriangleIndex(i);
							nodeCallback(ref node, part, triangleIndex);
						}

					}
					else
					{
						nodeCallback(ref node, node.getPartId(), node.getTriangleIndex());
					}
				}

				curIndex++;

				if (isExNode)
				{
					// Skip the second slot of an ex pair so it is never read as a node.
					curIndex++;
				}

				// When curIndex reaches endNodeIndex this reads the spare slot past the last used
				// node. The loop then exits without using it.
				node = m_quantizedContiguousNodes[curIndex];
			}
		}


		/// <summary>
		/// Reports every leaf triangle whose quantized box overlaps the given world box. Only leaf
		/// boxes are tested, not the triangles themselves.
		/// </summary>
		public void reportAabbOverlappingNodex(NodeOverlapCallback nodeCallback, Vector3 aabbMin, Vector3 aabbMax)
		{

			//generate descriptive aabb
			aabbMin = aabbMin.max( ref m_bvhAabbMin);
            aabbMax = aabbMax.min (ref m_bvhAabbMax);

			// The clipped box is empty when the query lies wholly outside the tree's box on some
			// axis. Quantizing it would then give a wrong range, so the method returns at once.
			if (aabbMin.x > aabbMax.x || aabbMin.y > aabbMax.y || aabbMin.z > aabbMax.z)
			{
				return;
			}

			{
				AabbV quantizedQueryAabbMin = new AabbV ();
				AabbV quantizedQueryAabbMax = new AabbV ();
				// The min is rounded down to an even value and the max up to an odd one, so the
				// quantized box always encloses the real one. For example, scaled values
				// 10.3..11.7 give 10..13.
				quantize(ref quantizedQueryAabbMin, ref aabbMin, false);
				quantize(ref quantizedQueryAabbMax, ref aabbMax, true);

				int startIndex = 0;
				int endIndex = m_curNodeIndex;

				walkStacklessQuantizedTree(nodeCallback, ref quantizedQueryAabbMin,
					ref quantizedQueryAabbMax,
					startIndex, endIndex);
			}
		}

		/// <summary>
		/// Standard stackless walk. An internal node that overlaps is entered by moving to the next
		/// slot, and one that does not is skipped whole by its escape index.
		/// </summary>
		void walkStacklessQuantizedTree(NodeOverlapCallback nodeCallback,
			ref AabbV quantizedQueryAabbMin, ref AabbV quantizedQueryAabbMax,
			int startNodeIndex, int endNodeIndex)
		{
			int curIndex = startNodeIndex;
			Node node = m_quantizedContiguousNodes[startNodeIndex];

			while (curIndex < endNodeIndex)
			{
				// For an ex node this tests the merged box of every triangle in the pair, so a hit
				// reports all of them.
				bool aabbOverlap = testQuantizedAabbAgainstQuantizedAabb(ref quantizedQueryAabbMin, ref quantizedQueryAabbMax, ref node.aabbMin, ref node.aabbMax);
				bool isLeafNode = node.isLeafNode();
				bool isExNode = isLeafNode && node.isExNode();

				if (isLeafNode)
				{
					if (aabbOverlap)
					{
						if (isExNode)
						{
							int part, triangleIndex;
							int exTriangles;

							node.getInfo(out part, out triangleIndex, out exTriangles);

							nodeCallback(part, triangleIndex);

							Node nodeEx = m_quantizedContiguousNodes[curIndex + 1];

							for (int i = 0; i < exTriangles; i++)
							{
								triangleIndex = nodeEx.getExTriangleIndex(i);
								nodeCallback(part, triangleIndex);
							}

						}
						else
						{
							nodeCallback(node.getPartId(), node.getTriangleIndex());
						}


					}
				}


				// A leaf always moves on by one slot, or two for an ex pair, whether or not it
				// overlapped. Only internal nodes use the escape jump.
				if (aabbOverlap || isLeafNode)
				{
					curIndex++;
					if (isExNode)
					{
						curIndex++;
					}
				}
				else
				{
					// The escape index is the number of slots in this node's subtree including
					// itself. Adding it lands on the next sibling subtree or on the end of the
					// walk.
					int escapeIndex = node.getEscapeIndex();
					curIndex += escapeIndex;

				}
				node = m_quantizedContiguousNodes[curIndex];
			}
		}

		/// <summary>
		/// Reports leaf triangles whose boxes the segment from raySource to rayTarget crosses.
		/// Nothing past rayTarget is reported.
		/// </summary>
		public void reportBoxCastOverlappingNodex(NodeOverlapCallback nodeCallback, Vector3 raySource, Vector3 rayTarget)
		{

			int startIndex = 0;
			int endIndex = m_curNodeIndex;
			walkStacklessQuantizedTreeAgainstRay(nodeCallback, ref raySource, ref rayTarget, startIndex, endIndex);
		}

		/// <summary>
		/// First filters each node against the quantized box around the segment, then runs a slab
		/// test on its unquantized box.
		/// </summary>
		void walkStacklessQuantizedTreeAgainstRay(NodeOverlapCallback nodeCallback,
			ref Vector3 raySource, ref Vector3 rayTarget,
			int startNodeIndex, int endNodeIndex)
		{
			var rayFrom = raySource;
			var rayInvDirection = rayTarget - raySource;
			rayInvDirection.Normalize();
			// The direction is a unit vector, so lambda_max is the segment length. For example,
			// (0,0,0) to (3,4,0) gives direction (0.6,0.8,0) and lambda_max 5, and slab distances
			// are measured in the same units.
			float lambda_max = Vector3.Dot(rayInvDirection, rayTarget - raySource);
            // A zero component becomes 1e18, so that axis's slab spans an enormous range and does
            // not reject boxes the ray runs parallel to. Points on the slab boundary give 0 * 1e18
            // = 0.
            rayInvDirection.x = rayInvDirection.x != 0f ? 1f / rayInvDirection.x : 1e18f;
            rayInvDirection.y = rayInvDirection.y != 0f ? 1f / rayInvDirection.y : 1e18f;
            rayInvDirection.z = rayInvDirection.z != 0f ? 1f / rayInvDirection.z : 1e18f;

			// A sign of 1 means the ray moves toward negative values on that axis. rayAabb2 then
			// takes the box max as the near bound and the min as the far bound.
			_walk_sign[0] = rayInvDirection.x < 0.0f ? 1u : 0u;
			_walk_sign[1] = rayInvDirection.y < 0.0f ? 1u : 0u;
			_walk_sign[2] = rayInvDirection.z < 0.0f ? 1u : 0u;

			//generate AABB
			Vector3 aabbMin = raySource;
			Vector3 aabbMax = raySource;

			aabbMin = aabbMin.min (ref rayTarget);
			aabbMax = aabbMax.max (ref rayTarget);

			aabbMin = aabbMin.max( ref m_bvhAabbMin);
            aabbMax = aabbMax.min (ref m_bvhAabbMax);

			if (aabbMin.x > aabbMax.x || aabbMin.y > aabbMax.y || aabbMin.z > aabbMax.z)
			{
				return;
			}

			AabbV quantizedQueryAabbMin = new AabbV ();
			AabbV quantizedQueryAabbMax = new AabbV ();
			quantize(ref quantizedQueryAabbMin, ref aabbMin, false);
			quantize(ref quantizedQueryAabbMax, ref aabbMax, true);

			int curIndex = startNodeIndex;
			Node node = m_quantizedContiguousNodes[startNodeIndex];

			while (curIndex < endNodeIndex)
			{
				// intersect ray with node aabb

				float param = 1.0f;

				bool hitNode = false;

				// A node failing this box test gets hitNode false. A failed internal node is
				// skipped by its escape index, and a failed leaf is stepped past.
				bool aabbOverlap = testQuantizedAabbAgainstQuantizedAabb(ref quantizedQueryAabbMin, ref quantizedQueryAabbMax, ref node.aabbMin, ref node.aabbMax);

				bool isLeafNode = node.isLeafNode();
				bool isExNode = isLeafNode && node.isExNode();

				if (aabbOverlap)
				{
					// The node's unquantized corners are written into the shared scratch array
					// through refs, as the bounds pair that rayAabb2 indexes by sign.
					ref Vector3 bound1 = ref _walk_bounds[0];
					bound1 = unQuantize(ref node.aabbMin);
					ref Vector3 bound2 = ref _walk_bounds[1];
					bound2 = unQuantize(ref node.aabbMax);

					//check ray aligned box
					hitNode = rayAabb2(ref rayFrom, ref rayInvDirection, _walk_sign, _walk_bounds, ref param, 0.0f, lambda_max);
				}


				if (isLeafNode)
				{

				if (hitNode)
					{
						if (isExNode)
						{
							int part, triangleIndex;
							int exTriangles;

							node.getInfo(out part, out triangleIndex, out exTriangles);

							nodeCallback(part, triangleIndex);

							Node nodeEx = m_quantizedContiguousNodes[curIndex + 1];

							for (int i = 0; i < exTriangles; i++)
							{
								triangleIndex = nodeEx.getExTriangleIndex(i);
								nodeCallback(part, triangleIndex);
							}

						}
						else
						{
							nodeCallback(node.getPartId(), node.getTriangleIndex());
						}


					}
				}

				// Same advance rule as the box walk, with the slab result deciding whether an
				// internal node is entered.
				if (hitNode || isLeafNode)
				{
					curIndex++;
					if (isExNode)
					{
						curIndex++;
					}
				}
				else
				{
					int escapeIndex = node.getEscapeIndex();
					curIndex += escapeIndex;

				}
				node = m_quantizedContiguousNodes[curIndex];
			}
		}

		/// <summary>
		/// Slab test. It narrows [tmin,tmax] axis by axis and rejects as soon as the interval is
		/// empty, leaving the entry distance in tmin. Example: from the origin along +x, box x
		/// 2..3, y -1..1, z -1..1 gives t 2..3 on x. The y and z slabs span about ±1e18, so the
		/// result is true when lambda_max exceeds 2. A box with y 1..2 gives tymin 1e18 &gt; tmax
		/// 3, so it returns false.
		/// </summary>
		bool rayAabb2(ref Vector3 rayFrom,
            ref Vector3 rayInvDirection,
            uint[]raySign,
            Vector3[] bounds,
            ref float tmin, 
            float lambda_min, 
            float lambda_max)
		{
			tmin = (bounds[raySign[0]].x - rayFrom.x) * rayInvDirection.x;
			float tmax = (bounds[1 - raySign[0]].x - rayFrom.x) * rayInvDirection.x;
			float tymin = (bounds[raySign[1]].y - rayFrom.y) * rayInvDirection.y;
			float tymax = (bounds[1 - raySign[1]].y - rayFrom.y) * rayInvDirection.y;

			if ((tmin > tymax) || (tymin > tmax))
				return false;

			if (tymin > tmin)
				tmin = tymin;

			if (tymax < tmax)
				tmax = tymax;

			float tzmin = (bounds[raySign[2]].z - rayFrom.z) * rayInvDirection.z;
			float tzmax = (bounds[1 - raySign[2]].z - rayFrom.z) * rayInvDirection.z;

			if ((tmin > tzmax) || (tzmin > tmax))
				return false;

			if (tzmin > tmin)
				tmin = tzmin;

			if (tzmax < tmax)
				tmax = tzmax;

			// True only when the box's interval overlaps the open range (lambda_min, lambda_max).
			// A box that only touches the segment at an end point is rejected.
			return (tmin < lambda_max) && (tmax > lambda_min);
		}

		/// <summary>
		/// Reports leaf triangles whose boxes pass testPlanes, for example against camera frustum
		/// planes.
		/// </summary>
		public void reportPlanesOverlappingNodex(NodeOverlapCallback nodeCallback, Plane[] planes)
		{
			//choose to traverse all nodes, or try to early discard IF the 8 corner points are all inside or outside

			walkStacklessQuantizedTree(nodeCallback, planes, 0, m_curNodeIndex);

		}

		void walkStacklessQuantizedTree(NodeOverlapCallback nodeCallback,
			Plane[] planes,
			int startNodeIndex,
			int endNodeIndex)
		{
			//Assume no far plane BUT all other are required to intersect!!!!
			int curIndex = startNodeIndex;
			Node node = m_quantizedContiguousNodes[startNodeIndex];

			while (curIndex < endNodeIndex)
			{
				// testPlanes also decides whether an internal node is entered. With an empty
				// planes array every node passes and every leaf triangle is reported.
				bool hitNode = testPlanes(ref node, planes);
				bool isLeafNode = node.isLeafNode();
				bool isExNode = isLeafNode && node.isExNode();

				if (isLeafNode)
				{
					if (hitNode)
					{

					    if (isExNode)
					    {
							int part, triangleIndex;
							int exTriangles;

							node.getInfo(out part, out triangleIndex, out exTriangles);

							nodeCallback(part, triangleIndex);

							Node nodeEx = m_quantizedContiguousNodes[curIndex + 1];

						for (int i = 0; i < exTriangles; i++)
						{
							triangleIndex = nodeEx.getExTriangleIndex(i);
							nodeCallback(part, triangleIndex);
						}

					}
					else
					{
                        nodeCallback(node.getPartId(), node.getTriangleIndex());
					}
				}
                }

				if (hitNode || isLeafNode)
			   {
				curIndex++;
				if (isExNode)
				{
						curIndex++;
				}
			   }
			   else
			   {
				int escapeIndex = node.getEscapeIndex();
				curIndex += escapeIndex;

			   }
			node = m_quantizedContiguousNodes[curIndex];
			}
		}

		/// <summary>
		/// Rejects the box only when it lies wholly on the negative side of one plane. A box near
		/// an edge where no single plane excludes it still passes.
		/// </summary>
		bool testPlanes(ref Node node, Plane[] planes)
		{
		    Vector3 n = unQuantize(ref node.aabbMin);
		    Vector3 x = unQuantize(ref node.aabbMax);
			for (int i = 0; i < planes.Length; i++)
			{
				Plane plane = planes[i];
				Vector3 normal = plane.normal;

				// This corner is the one furthest along the plane normal. If even it is not on the
				// positive side reported by GetSide, no corner of the box can be.
				Vector3 point = new Vector3(normal.x > 0.0f ? x.x : n.x,
				normal.y > 0.0f ? x.y : n.y,
				normal.z > 0.0f ? x.z : n.z);
				if (plane.GetSide(point) == false)
				{
				    return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Same plane query, but a box wholly inside all planes reports its whole subtree without
		/// further tests. Every leaf is read as one triangle, so the tree is expected to have been
		/// built without ex pairs.
		/// </summary>
		void walkStacklessQuantizedTreeNoEx(NodeOverlapCallback nodeCallback,
			Plane[] planes,
			int startNodeIndex,
			int endNodeIndex)
		{
			int curIndex = startNodeIndex;
			Node node = m_quantizedContiguousNodes[startNodeIndex];
			Code code = Code.PARTIAL;

			while (curIndex < endNodeIndex)
			{
				code = testPlanesCode(ref node, planes);
				bool isLeafNode = node.isLeafNode();

                // Only internal nodes take this shortcut. An INSIDE leaf falls through to the
                // normal path below.
                if (code == Code.INSIDE && !isLeafNode)
                {
                    // Terminate recursion on children

                    int escapeIndex = node.getEscapeIndex();
                    int subtreeEndIndex = curIndex + escapeIndex;
                    curIndex++;

                    // Walks every slot of the subtree and reports each leaf. Internal nodes inside
                    // it need no test, since they lie within this node's box.
                    for (; curIndex < subtreeEndIndex; curIndex++)
                    {
                        node = m_quantizedContiguousNodes[curIndex];
                        if (node.isLeafNode())
                        {
                            nodeCallback (node.getPartId(), node.getTriangleIndex());
                        }
                    }

                    // After the loop curIndex equals subtreeEndIndex, the first slot after the
                    // subtree, so the main loop continues there.
                    node = m_quantizedContiguousNodes[curIndex];
                    continue;
                }

                // PARTIAL and INSIDE both count as overlap. A PARTIAL internal node is entered so
                // its children are tested one by one.
                bool overlap = code != Code.OUTSIDE;
                if (isLeafNode)
				{
					if (overlap)
					{

                        nodeCallback (node.getPartId(), node.getTriangleIndex());

					}
				}

			   if (overlap || isLeafNode)
			   {
				curIndex++;
			   }
			   else
			   {
				int escapeIndex = node.getEscapeIndex();
				curIndex += escapeIndex;
			   }
			   node = m_quantizedContiguousNodes[curIndex];
			}
		}

		/// <summary>
		/// Returns OUTSIDE when the box is wholly behind some plane. It returns PARTIAL when no
		/// plane excludes it but some plane has the box's other corner behind it, and INSIDE when
		/// every corner is in front of every plane.
		/// </summary>
		Code testPlanesCode(ref Node node, Plane[] planes)
		{
			Vector3 n = unQuantize(ref node.aabbMin);
			Vector3 x = unQuantize(ref node.aabbMax);

			bool hitMinus = false;

			for (int i = 0; i < planes.Length; i++)
			{
				Plane plane = planes[i];
                Vector3 normal = plane.normal;

                Vector3 point = new Vector3(normal.x > 0.0f ? x.x : n.x,
                    normal.y > 0.0f ? x.y : n.y,
                    normal.z > 0.0f ? x.z : n.z);
                if (!plane.GetSide(point))
                {
                    return Code.OUTSIDE;
                }

                // This corner lies least far along the normal. If it is behind the plane, the box
                // straddles that plane.
                point = new Vector3(-normal.x > 0.0f ? x.x : n.x,
                    -normal.y > 0.0f ? x.y : n.y,
                    -normal.z > 0.0f ? x.z : n.z);
                if (!plane.GetSide(point))
                {
                    hitMinus = true;
                }

            }

			// OUTSIDE returns at once from inside the loop, so PARTIAL is decided only after every
			// plane has passed its first test.
			if(hitMinus)
			{
			    return Code.PARTIAL;
			}
            
			return Code.INSIDE;
		}


		/// <summary>
		/// The bounds are inclusive, so boxes that only share a face count as overlapping.
		/// </summary>
		bool testQuantizedAabbAgainstQuantizedAabb(ref AabbV aabbMin1, ref AabbV aabbMax1, ref AabbV aabbMin2, ref AabbV aabbMax2)
		{
			if (aabbMin1.x > aabbMax2.x) return false;
			if (aabbMax1.x < aabbMin2.x) return false;

			if (aabbMin1.y > aabbMax2.y) return false;
			if (aabbMax1.y < aabbMin2.y) return false;

			if (aabbMin1.z > aabbMax2.z) return false;
			if (aabbMax1.z < aabbMin2.z) return false;
			return true;
		}

		/// <summary>
		/// One corner of a box in quantized units, 0..65535 per axis.
		/// </summary>
		public struct AabbV
		{
			public ushort x;
			public ushort y;
			public ushort z;
		};

		

		

		/// <summary>
		/// Maps a world point into the tree's 16-bit space. Min corners are rounded down to an even
		/// value and max corners up to an odd one, so a quantized box always covers the real box.
		/// Example: a scaled value of 11.7 gives min 10 and max 13, and 10.0 gives min 10 and max
		/// 11.
		/// </summary>
		public void quantize(ref AabbV res, ref Vector3 point, bool isMax)
		{
			var v = point - m_bvhAabbMin;
			v.x = v.x * m_bvhQuantization.x;
			v.y = v.y * m_bvhQuantization.y;
			v.z = v.z * m_bvhQuantization.z;
			if (isMax)
			{
				// The scale maps the enlarged box to 0..65533, so v + 1 is at most 65534 and the
				// odd bit lifts it to 65535, which still fits a ushort.
				res.x = (ushort)((ushort)(v.x + 1f) | 1);
				res.y = (ushort)((ushort)(v.y + 1f) | 1);
				res.z = (ushort)((ushort)(v.z + 1f) | 1);
			}
			else
			{
				res.x = (ushort)((ushort)v.x & 0xfffe);
				res.y = (ushort)((ushort)v.y & 0xfffe);
				res.z = (ushort)((ushort)v.z & 0xfffe);
			}


		}

		/// <summary>
		/// Clamping first keeps points outside the tree's box inside the ushort range.
		/// </summary>
		void quantizeWithClamp(ref AabbV res, ref Vector3 point2, bool isMax)
		{
			Vector3 clampedPoint = point2;
			clampedPoint = clampedPoint.max ( ref m_bvhAabbMin);
			clampedPoint = clampedPoint.min ( ref m_bvhAabbMax);

			quantize(ref res, ref clampedPoint, isMax);
		}


		/// <summary>
		/// Inverse of quantize without the rounding. Because of the parity rules, unquantizing and
		/// then quantizing a stored min or max gives back the same value, so the builder can pass
		/// corners through world space without growing them.
		/// </summary>
		public Vector3 unQuantize(ref AabbV vecIn)
		{
			var vecOut = new Vector3(vecIn.x / m_bvhQuantization.x,
			vecIn.y / m_bvhQuantization.y,
			vecIn.z / m_bvhQuantization.z);
			vecOut += m_bvhAabbMin;
			return vecOut;
		}


		/// <summary>
		/// Must run before leaves are quantized and before buildInternal. Changing it afterwards
		/// makes every stored coordinate mean a different point.
		/// </summary>
		public void setQuantizationValues(Vector3 bvhAabbMin, Vector3 bvhAabbMax, float quantizationMargin = 1.0f)
		{
			//enlarge the AABB to avoid division by zero when initializing the quantization values
			var clampValue = new Vector3(quantizationMargin, quantizationMargin, quantizationMargin);
			// Each axis grows by quantizationMargin on both sides, so a flat input box still has
			// size 2 * margin when the margin is positive.
			m_bvhAabbMin = bvhAabbMin - clampValue;
			m_bvhAabbMax = bvhAabbMax + clampValue;
			var aabbSize = m_bvhAabbMax - m_bvhAabbMin;
			// 65533 rather than 65535 leaves room for the +1 and odd-bit rounding of max corners
			// in quantize.
			m_bvhQuantization = new Vector3(65533, 65533, 65533).div(ref aabbSize);
		}

		/// <summary>
		/// Builds the contiguous node array from quantizedLeafNodes. Afterwards the leaves are
		/// released, so a second build needs a new leaf array.
		/// </summary>
		public void buildInternal()
		{

			int numLeafNodes = quantizedLeafNodes.Length;
			// A binary tree over n leaves uses 2n - 1 slots, and an ex pair uses only two slots
			// for two to nine leaves. Size 2n is therefore enough and keeps the spare slot that
			// the walks read.
			m_quantizedContiguousNodes = new Node[2 * numLeafNodes];
			m_curNodeIndex = 0;

			buildTree(0, numLeafNodes);
			quantizedLeafNodes = null;
		}

		/// <summary>
		/// Fills slots from m_curNodeIndex on. Each call writes one subtree over leaves
		/// startIndex..endIndex-1 and leaves m_curNodeIndex at the slot after it.
		/// </summary>
		void buildTree(int startIndex, int endIndex)
		{
			//build tree recursively		
			int numIndices = endIndex - startIndex;
			int curIndex = m_curNodeIndex;

			// A single leaf is copied as is, keeping its part id and triangle index.
			if (numIndices == 1)
			{
				assignInternalNodeFromLeafNode(m_curNodeIndex, startIndex);
				m_curNodeIndex++;
				return;
			}

			// Up to nine leaves of one part become one ex pair, with the first triangle in the
			// node and up to eight more in the next slot. If the parts differ, the range is split
			// normally.
			if (useExNode && numIndices <= 9 && assignInternalNodeFromLeafNodeEx(m_curNodeIndex, startIndex, numIndices))
			{
				m_curNodeIndex += 2;
				return;
			}


			//calculate Best Splitting Axis and where to split it. Sort the incoming 'leafNodes' array within range 'startIndex/endIndex'.
			int splitAxis = calcSplittingAxis(startIndex, endIndex);
			int splitIndex = sortAndCalcSplittingIndex(startIndex, endIndex, splitAxis);
			int internalNodeIndex = m_curNodeIndex;

			// The box starts inverted, with min at the tree's max and max at its min, so the first
			// merge replaces both and later merges only grow it.
			setInternalNodeAabbMin(m_curNodeIndex, ref m_bvhAabbMax);
			setInternalNodeAabbMax(m_curNodeIndex, ref m_bvhAabbMin);
			for (int i = startIndex; i < endIndex; i++)
			{
				mergeInternalNodeAabb(m_curNodeIndex, getAabbMin(i), getAabbMax(i));
			}

			m_curNodeIndex++;

			//recursively subdivide both sides of the sorted range
			buildTree(startIndex, splitIndex);		
			buildTree(splitIndex, endIndex);

			// The count of slots written since this node was placed, including itself. It becomes
			// the escape jump from this node to whatever follows its subtree.
			int nodeEscapeIndex = m_curNodeIndex - curIndex;

			setInternalNodeEscapeIndex(internalNodeIndex, nodeEscapeIndex);
		}

		/// <summary>
		/// Picks the axis with the largest spread of leaf box centers, by computing the per-axis
		/// variance and returning maxAxis of it.
		/// </summary>
		int calcSplittingAxis(int startIndex, int endIndex)
		{
			int i;

			Vector3 means = Vector3.zero;
			Vector3 variance = Vector3.zero;
			int numIndices = endIndex - startIndex;

			for (i = startIndex; i < endIndex; i++)
			{
				Vector3 center = 0.5f * (getAabbMax(i) + getAabbMin(i));
				means += center;
			}
			means *= (1.0f / (float)numIndices);

			for (i = startIndex; i < endIndex; i++)
			{
				Vector3 center = 0.5f * (getAabbMax(i) + getAabbMin(i));
				Vector3 diff2 = center - means;
				diff2 = diff2.mul(ref diff2);
				variance += diff2;
			}
			// buildTree only splits ranges of two or more leaves, so numIndices - 1 is at least 1
			// here.
			variance *= (1.0f / (float)(numIndices - 1));

			return variance.maxAxis ();
		}

		/// <summary>
		/// Partitions the range around the mean center on splitAxis and returns the first index of
		/// the second half. The result is always strictly between startIndex and endIndex, so both
		/// recursive calls get at least one leaf.
		/// </summary>
		int sortAndCalcSplittingIndex(int startIndex, int endIndex, int splitAxis)
		{
			int i;
			int splitIndex = startIndex;
			int numIndices = endIndex - startIndex;

			//average of all the coordinates
			float splitValue;

			Vector3 means = Vector3.zero;
			for (i = startIndex; i < endIndex; i++)
			{
				Vector3 center = 0.5f * (getAabbMax(i) + getAabbMin(i));
				means += center;
			}
			means *= (1.0f / (float)numIndices);

			splitValue = means[splitAxis];

			//sort leafNodes so all values larger then splitValue comes first, and smaller values start from 'splitIndex'.
			for (i = startIndex; i < endIndex; i++)
			{
				Vector3 center = 0.5f * (getAabbMax(i) + getAabbMin(i));
				if (center[splitAxis] > splitValue)
				{
					//swap
					swapLeafNodes(i, splitIndex);
					splitIndex++;
				}
			}

			//if the splitIndex causes unbalanced trees, fix this by using the center in between startIndex and endIndex
			//otherwise the tree-building might fail due to stack-overflows in certain cases.
			int rangeBalancedIndices = numIndices / 3;
			bool unbalanced = ((splitIndex <= (startIndex + rangeBalancedIndices)) || (splitIndex >= (endIndex - 1 - rangeBalancedIndices)));

			if (unbalanced)
			{
				splitIndex = startIndex + (numIndices >> 1);
			}


			return splitIndex;
		}

		void swapLeafNodes(int i, int splitIndex)
		{
			Node tmp = quantizedLeafNodes[i];
			quantizedLeafNodes[i] = quantizedLeafNodes[splitIndex];
			quantizedLeafNodes[splitIndex] = tmp;

		}

		void assignInternalNodeFromLeafNode(int internalNode, int leafNodeIndex)
		{
			m_quantizedContiguousNodes[internalNode] = quantizedLeafNodes[leafNodeIndex];
		}

        /// <summary>
        /// Returns false without writing anything if the leaves do not all share one part id.
        /// Otherwise it fills slot internalNode with the merged box and packed info, and slot
        /// internalNode + 1 with the extra triangle indices.
        /// </summary>
        bool assignInternalNodeFromLeafNodeEx(int internalNode, int leafNodeIndex,int numIndices)
        {
            // From here numIndices counts only the extra leaves after the first, 1..8, which is
            // the count that setInfo stores in 4 bits.
            numIndices--;
            int partId = quantizedLeafNodes[leafNodeIndex].getPartId();

            for(int i=0; i<numIndices; i++)
            {
                if(partId != quantizedLeafNodes[leafNodeIndex + 1 +i].getPartId())
                    return false;
            }

            // Copying the first leaf's quantized box directly is needed before merging, because
            // mergeInternalNodeAabb only grows the box already in the slot.
            m_quantizedContiguousNodes[internalNode].aabbMin = quantizedLeafNodes[leafNodeIndex].aabbMin;
            m_quantizedContiguousNodes[internalNode].aabbMax = quantizedLeafNodes[leafNodeIndex].aabbMax;

            for(int i=0; i<numIndices; i++)
            {
                mergeInternalNodeAabb(internalNode, getAabbMin(leafNodeIndex + 1+i), getAabbMax(leafNodeIndex + 1+i));
            }

            // Overwrites the slot's copied field with the packed part, first triangle and extra
            // count, so isExNode is true for it.
            m_quantizedContiguousNodes[internalNode].setInfo(partId, quantizedLeafNodes[leafNodeIndex].getTriangleIndex(), numIndices);

            // A fresh node starts with all fields zero, which slots 0 and 1 of setExTriangleIndex
            // rely on since they OR their bits in.
            Node node = new Node();
            for(int i=0;i<numIndices; i++)
            {
                int triangleIndex = quantizedLeafNodes[leafNodeIndex + 1 +i].getTriangleIndex();
                node.setExTriangleIndex(i, triangleIndex);
            }

            m_quantizedContiguousNodes[internalNode + 1] = node;
            return true;
        }

		/// <summary>
		/// Reads leaf boxes from quantizedLeafNodes, not from the built array, so it is only valid
		/// during a build.
		/// </summary>
		Vector3 getAabbMin(int nodeIndex)
		{
			return unQuantize(ref quantizedLeafNodes[nodeIndex].aabbMin);
		}
		Vector3 getAabbMax(int nodeIndex)
		{
			return unQuantize(ref quantizedLeafNodes[nodeIndex].aabbMax);
		}


		/// <summary>
		/// Quantizes a world point as a min corner (rounded down) into a built node's slot.
		/// </summary>
		void setInternalNodeAabbMin(int nodeIndex, ref Vector3 aabbMin)
		{
			quantize(ref m_quantizedContiguousNodes[nodeIndex].aabbMin, ref aabbMin, false);
		}
		void setInternalNodeAabbMax(int nodeIndex, ref Vector3 aabbMax)
		{
			quantize(ref m_quantizedContiguousNodes[nodeIndex].aabbMax, ref aabbMax, true);
		}



		/// <summary>
		/// Stored negated so isLeafNode sees a negative value and getEscapeIndex negates it back.
		/// </summary>
		void setInternalNodeEscapeIndex(int nodeIndex, int escapeIndex)
		{
			m_quantizedContiguousNodes[nodeIndex].m_escapeIndexOrTriangleIndex = -escapeIndex;
		}
		/// <summary>
		/// Grows the node's quantized box to cover the given world box. The node is copied out,
		/// changed and written back, because it is a struct held in an array.
		/// </summary>
		void mergeInternalNodeAabb(int nodeIndex, Vector3 newAabbMin, Vector3 newAabbMax)
		{
			AabbV quantizedAabbMin = new AabbV ();
			AabbV quantizedAabbMax = new AabbV ();
			quantize(ref quantizedAabbMin, ref newAabbMin, false);
			quantize(ref quantizedAabbMax, ref newAabbMax, true);

			Node node = m_quantizedContiguousNodes[nodeIndex];
			if (node.aabbMin.x > quantizedAabbMin.x) node.aabbMin.x = quantizedAabbMin.x;
			if (node.aabbMax.x < quantizedAabbMax.x) node.aabbMax.x = quantizedAabbMax.x;
			if (node.aabbMin.y > quantizedAabbMin.y) node.aabbMin.y = quantizedAabbMin.y;
			if (node.aabbMax.y < quantizedAabbMax.y) node.aabbMax.y = quantizedAabbMax.y;
			if (node.aabbMin.z > quantizedAabbMin.z) node.aabbMin.z = quantizedAabbMin.z;
			if (node.aabbMax.z < quantizedAabbMax.z) node.aabbMax.z = quantizedAabbMax.z;
			m_quantizedContiguousNodes[nodeIndex] = node;
		}

        /// <summary>
        /// Writes a 40-byte header, then 16 bytes per used node (one int and six ushorts), then 16
        /// zero bytes. Leaf input and useExNode are not written.
        /// </summary>
        public void Serialize(BinaryWriter st)
        {
            st.Write (m_bvhAabbMin.x);
            st.Write (m_bvhAabbMin.y);
            st.Write (m_bvhAabbMin.z);
            st.Write (m_bvhAabbMax.x);
            st.Write (m_bvhAabbMax.y);
            st.Write (m_bvhAabbMax.z);
            st.Write (m_bvhQuantization.x);
            st.Write (m_bvhQuantization.y);
            st.Write (m_bvhQuantization.z);
            st.Write (m_curNodeIndex);
            for(int n=0; n<m_curNodeIndex; n++)
            {
                Node node = m_quantizedContiguousNodes [n];
                st.Write (node.m_escapeIndexOrTriangleIndex);
                st.Write (node.aabbMin.x);
                st.Write (node.aabbMin.y);
                st.Write (node.aabbMin.z);
                st.Write (node.aabbMax.x);
                st.Write (node.aabbMax.y);
                st.Write (node.aabbMax.z);
            }
            // Sixteen bytes of padding after the nodes, which DeSerialize counts in its length
            // check but does not read.
            for (int i = 0; i < 4 * 4; i++)
            {
                st.Write ((byte)0);
            }
        }


        /// <summary>
        /// Reads what Serialize wrote. lenght is the byte size of the whole block including the
        /// header, and the trailing padding is left unread in the stream.
        /// </summary>
        public void DeSerialize(BinaryReader st,int lenght)
        {
            float x, y, z;
            x = st.ReadSingle ();
            y = st.ReadSingle ();
            z = st.ReadSingle ();
            m_bvhAabbMin = new Vector3 (x, y, z);
            x = st.ReadSingle ();
            y = st.ReadSingle ();
            z = st.ReadSingle ();
            m_bvhAabbMax = new Vector3 (x, y, z);
            x = st.ReadSingle ();
            y = st.ReadSingle ();
            z = st.ReadSingle ();
            m_bvhQuantization = new Vector3 (x, y, z);
            m_curNodeIndex = st.ReadInt32 ();

            // Subtracts the header: nine floats and one int at 4 bytes each, 40 bytes in all.
            lenght -= (3+3+3+1) * 4;

            // The +1 covers the 16-byte padding. Example: three nodes need 40 + 48 + 16 = 104
            // bytes, so a lenght of 104 leaves 64, which equals (3 + 1) * 16 and passes.
            if (m_curNodeIndex < 0 || (m_curNodeIndex + 1) * 16 > lenght)
                throw new Exception ("Error data of QuantizedBvh");

            // One slot more than the node count, so the walks' read past the last node stays in
            // range.
            m_quantizedContiguousNodes = new Node[m_curNodeIndex + 1];
            for(int n=0; n<m_curNodeIndex; n++)
            {
                Node node = new Node ();
                node.m_escapeIndexOrTriangleIndex = st.ReadInt32 ();
                node.aabbMin.x = st.ReadUInt16 ();
                node.aabbMin.y = st.ReadUInt16 ();
                node.aabbMin.z = st.ReadUInt16 ();
                node.aabbMax.x = st.ReadUInt16 ();
                node.aabbMax.y = st.ReadUInt16 ();
                node.aabbMax.z = st.ReadUInt16 ();
                m_quantizedContiguousNodes [n] = node;
            }
        }

		/// <summary>
		/// Sixteen-byte node. For an internal node the int is the negated escape index. For a leaf
		/// it packs the part id from bit 20 up, an ex count in bits 16..19, and a 16-bit triangle
		/// index, and a plain leaf must keep bits 16..19 zero or it will be read as an ex node.
		/// </summary>
		public struct Node
		{
			public int m_escapeIndexOrTriangleIndex;
			public AabbV aabbMin;
			public AabbV aabbMax;



            /// <summary>
            /// The shift used by getPartId is 31 minus this, so the part id starts at bit 20 and
            /// uses the 11 bits below the sign bit.
            /// </summary>
            public const int MAX_NUM_PARTS_IN_BITS = 11;

            public const int MAX_NUM_CLUSTER_IN_BITS = 4;

            public bool isLeafNode()
            {
                // Any value of zero or more is a leaf, so an internal node's escape index must be
                // at least 1, which buildTree always gives.
                return m_escapeIndexOrTriangleIndex >= 0;
            }
            public int getEscapeIndex()
            {
                return -m_escapeIndexOrTriangleIndex;
            }
            /// <summary>
            /// The mask is 0x0000FFFF, keeping the low 16 bits.
            /// </summary>
            public int getTriangleIndex()
            {
                uint x = 0;
                uint y = (~(x)) << 16;
                return (int)(m_escapeIndexOrTriangleIndex & ~(y));
            }
            /// <summary>
            /// The shift is arithmetic, but for a leaf the sign bit is clear, so this returns bits
            /// 20..30.
            /// </summary>
            public int getPartId()
            {
                return (int)(m_escapeIndexOrTriangleIndex >> (31 - MAX_NUM_PARTS_IN_BITS));
            }

            /// <summary>
            /// True when the 4-bit ex count above the triangle index is nonzero.
            /// </summary>
            public bool isExNode()
            {
                int exInfo = (int)m_escapeIndexOrTriangleIndex >> 16;
                uint x = 0;
                uint y = (~(x)) << 4;
                return ((exInfo & ~(y)) != 0);
            }
            /// <summary>
            /// Decodes a leaf in one pass. part equals getPartId and triangleIndex equals
            /// getTriangleIndex, since exInfo &gt;&gt; 4 is the same bits 20 and up.
            /// </summary>
            public void getInfo(out int part, out int triangleIndex,out int exTriangles)
            {
                uint x = 0;
                uint y = (~(x)) << 16;
                triangleIndex = (int)(m_escapeIndexOrTriangleIndex & ~(y));
                
                int exInfo = (int)m_escapeIndexOrTriangleIndex >> 16;
                part = exInfo >> 4;
                y = (~(x)) << 4;
                exTriangles = (int)(exInfo & ~(y));
            }
            /// <summary>
            /// Example: part 5, triangle 100, 3 extras gives ((5 &lt;&lt; 4) | 3) &lt;&lt; 16 | 100
            /// = 5439588, which decodes to part 5, triangle 100 and count 3. triangleIndex must fit
            /// in 16 bits and exTriangles in 4.
            /// </summary>
            public void  setInfo(int part, int triangleIndex, int exTriangles)
            {
                m_escapeIndexOrTriangleIndex = ((part << 4) | exTriangles) << 16 | triangleIndex;
            }

            /// <summary>
            /// Slot order for the second node of an ex pair: the low and high halves of the int,
            /// then the six ushorts of the box. Indexes outside 0..7 give 0.
            /// </summary>
            public int getExTriangleIndex(int i)
            {
                switch(i)
                {
                    case 0: return (int)(m_escapeIndexOrTriangleIndex & 0xffff);
                    case 1: return (int)((m_escapeIndexOrTriangleIndex >> 16) & 0xffff);
                    case 2: return (int)(aabbMin.x);
                    case 3: return (int)(aabbMin.y);
                    case 4: return (int)(aabbMin.z);
                    case 5: return (int)(aabbMax.x);
                    case 6: return (int)(aabbMax.y);
                    case 7: return (int)(aabbMax.z);
                }
                return 0;
            }
            /// <summary>
            /// Inverse of getExTriangleIndex, and values outside 0..7 are ignored. Slots 2..7 keep
            /// only the low 16 bits of the index.
            /// </summary>
            public void setExTriangleIndex(int i, int triangleIndex)
            {
                switch(i)
                {
                    case 0:  m_escapeIndexOrTriangleIndex |= (int)(triangleIndex); break;
                    case 1:  m_escapeIndexOrTriangleIndex |= (int)(triangleIndex << 16); break;
                    case 2:  aabbMin.x = (ushort)(triangleIndex); break;
                    case 3:  aabbMin.y = (ushort)(triangleIndex); break;
                    case 4:  aabbMin.z = (ushort)(triangleIndex); break;
                    case 5:  aabbMax.x = (ushort)(triangleIndex); break;
                    case 6:  aabbMax.y = (ushort)(triangleIndex); break;
                    case 7:  aabbMax.z = (ushort)(triangleIndex); break;
                    default: break;
                }
            }
		}


        /// <summary>
        /// Result of testPlanesCode for one box against every plane.
        /// </summary>
        private enum Code { INSIDE = 0, OUTSIDE, PARTIAL };

		/// <summary>
		/// NodeCallback also passes the node being visited. NodeOverlapCallback passes only the
		/// part id and triangle index.
		/// </summary>
		public delegate void NodeCallback(ref Node node, int subPart, int triangleIndex);
		public delegate void NodeOverlapCallback(int subPart, int triangleIndex);
	}




#endregion


    private partial class RayCast
    {
        public Ray ray;
        public Vector3 ray_end;
        public int layerMask;
        public float maxDistance;
        public float maxDistance2;

        public float nearestDistance2;
        public ObjectColliderMem nearest;
        public Vector3 nearestNormal;
        public bool nearestBackface;
        public Vector3 nearest_vert0;
        public Vector3 nearest_vert1;
        public Vector3 nearest_vert2;
        /// <summary>
        /// The callback this instance hands to the hierarchy's queries.
        /// </summary>
        public QuantizedBvh.NodeOverlapCallback bvhCallback;


        private Vector3 bhvo_vert0;
        private Vector3 bhvo_vert1;
        private Vector3 bhvo_vert2;

        public bool check4transparency = true;

        public RayCast()
        {
            // Bound once in the constructor, so every query from this instance passes the same
            // delegate and none is created per call.
            bvhCallback = bvhCallBackEvent;
        }
    }
}
