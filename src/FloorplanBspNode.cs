/*
 * Reads a floor-plan binary space partition tree from a Reader in depth-first order. Each node
 * reads two vectors and two child counts. A node whose counts are both zero is a leaf and then
 * reads its polygon index and minimum height pairs; any other node reads its left subtree before
 * its right, so the stream must hold children in that order. Dispose only recurses into the
 * children and releases nothing itself.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace SelroBex
{
    /// <summary>
    /// One leaf record, read as an int followed by a float.
    /// </summary>
    public class FloorplanLeafAiInfo_t
    {
        public int polygonIndex;
        public float minHeight;
    }

    public class FloorplanBspNode
    {
        /// <summary>
        /// Recursive: each non-zero child count triggers a nested load that consumes that child's
        /// whole subtree from the stream before the next field is read.
        /// </summary>
        public static FloorplanBspNode load(ref Reader loader)
        {
            int index;

            FloorplanBspNode floorplanBspNode = new FloorplanBspNode();
            floorplanBspNode.p = loader.readVect();
            floorplanBspNode.n = loader.readVect();

            int numLeft = loader.readInt();
            int numRight = loader.readInt();
            // The counts serve only as zero or non-zero flags; their values are not otherwise
            // used. Both zero marks a leaf, and only leaves read polygon records.
            if (numLeft == 0 && numRight == 0)
            {
                floorplanBspNode.left = null;
                floorplanBspNode.right = null;

                // leaf node
                int numPolygon = loader.readInt();
                // A numPolygon of zero or less leaves polygonInfo empty.
                for (index = 0; index < numPolygon; index++)
                {
                    FloorplanLeafAiInfo_t fli = new FloorplanLeafAiInfo_t();
                    fli.polygonIndex = loader.readInt();
                    fli.minHeight = loader.readFloat();
                    floorplanBspNode.polygonInfo.Add(fli);
                }
            }
            else
            {
                // A node may have just one child; the other side stays null and nothing is read
                // for it.
                if (numLeft != 0)
                {
                    floorplanBspNode.left = FloorplanBspNode.load(ref loader);
                }
                else
                {
                    floorplanBspNode.left = null;
                }
                if (numRight != 0)
                {
                    floorplanBspNode.right = FloorplanBspNode.load(ref loader);
                }
                else
                {
                    floorplanBspNode.right = null;
                }
            }

            return floorplanBspNode;
        }

        public void Dispose()
        {
            if (this.left != null)
            {
                this.left.Dispose();
            }
            if (this.right != null)
            {
                this.right.Dispose();
            }
        }

        /// <summary>
        /// Read first for every node, leaf or inner.
        /// </summary>
        public Vector3 p = new Vector3();
        public Vector3 n = new Vector3();

        /// <summary>
        /// Filled only for leaves; inner nodes keep this list empty.
        /// </summary>
        public List<FloorplanLeafAiInfo_t> polygonInfo = new List<FloorplanLeafAiInfo_t>();

        public FloorplanBspNode left;
        public FloorplanBspNode right;
    }
}
