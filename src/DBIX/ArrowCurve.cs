/*
 * Holds one arrow's end points, tangent points and tip flags, and moves each end along the
 * direction of its own tangent point when it is built.
 */
using UnityEngine;

namespace LEGO.DBIX
{
    public class ArrowCurve
    {
        public bool StartTip;
        public bool EndTip;
        public Vector3 Start = Vector3.zero;
        public Vector3 End = Vector3.zero;
        public Vector3 StartTangent = Vector3.zero;
        public Vector3 EndTangent = Vector3.zero;

        public ArrowCurve(Vector3 start, Vector3 end, Vector3 startTg, Vector3 endTg, float startOffset, float endOffset, bool startTip, bool endTip)
        {
            this.Start = start;
            this.End = end;
            this.StartTangent = startTg;
            this.EndTangent = endTg;
            this.StartTip = startTip;
            this.EndTip = endTip;

            // Each end and its tangent point move by the same vector, so tangent directions are
            // kept. For example, start (0,0,0), tangent point (0,0,4) and offset 1 give start
            // (0,0,1) and tangent (0,0,5). If a tangent point equals its end, Normalize yields
            // zero and nothing moves.
            Vector3 startOffsetVec = Vector3.Normalize(startTg - start) * startOffset;
            Vector3 endOffsetVec = Vector3.Normalize(endTg - end) * endOffset;

            this.Start += startOffsetVec;
            this.End += endOffsetVec;
            this.StartTangent += startOffsetVec;
            this.EndTangent += endOffsetVec;
        }
    }
}
