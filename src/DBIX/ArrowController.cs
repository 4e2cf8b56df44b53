/*
 * Draws curved arrows as line renderers, each with optional cone tips at its ends. Each ArrowCurve
 * passed to AddArrow gets its own hidden LineRenderer under an "Arrows" container. ShowArrows then
 * does the following for every stored curve: it creates the tip cones and tangent marker children,
 * shows only the tips the curve asks for, fills the renderer with points from a cubic Hermite
 * curve and enables it. SetupArrowLine finds those children by name, so SetupArrowTips and
 * SetupArrowTangents must run before it. ClearArrows destroys the renderer objects, while CleanUp
 * only forgets them and unsubscribes.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace LEGO.DBIX
{
    public class ArrowController
    {
        private GameObject _arrowContainer;
        private GameObject _arrowTipPrefab;
        private Dictionary<ArrowCurve, LineRenderer> _arrowRenderers = new Dictionary<ArrowCurve, LineRenderer>();

        private float _arrowTipSize;

        public Color Color = Color.red;
        public float Width = 0.1f;
        public int NumberOfPoints = 20;

        private static int arrowsLayer => LayerMask.NameToLayer("Arrows");

        public ArrowController()
        {
            _arrowTipPrefab = Resources.Load("LazyLoading/Base/Prefabs/Cone") as GameObject;
            // Depth of the cone along z, taken from its renderer bounds; SetupArrowLine pulls each
            // tipped line end back by this much.
            _arrowTipSize = _arrowTipPrefab.GetComponent<Renderer>().bounds.size.z;

            _arrowContainer = new GameObject("Arrows");
            // Needs an object named "BI_Path" in the scene, because GameObject.Find returns null
            // when there is none.
            GameObject stepMarker = GameObject.Find("BI_Path");
            _arrowContainer.transform.SetParent(stepMarker.transform);

            DbixApplication.Instance.OnExitBiPlayer += CleanUp;
        }

        private void CleanUp()
        {
            DbixApplication.Instance.OnExitBiPlayer -= CleanUp;
            // Only empties the map; unlike ClearArrows, it does not destroy the renderer objects.
            _arrowRenderers.Clear();
        }

        public void AddArrow(ArrowCurve arrow)
        {
            // Dictionary.Add throws if the same ArrowCurve instance is added twice; ArrowCurve
            // does not override Equals, so keys match by reference.
            _arrowRenderers.Add(arrow, AddArrowRenderer());
        }

        public void ShowArrows()
        {
            foreach (var item in _arrowRenderers)
            {
                SetupArrowTips(item.Key, item.Value);

                SetupArrowTangents(item.Key, item.Value);

                // Tips are created inactive, and these two lines show each one only when its curve
                // flag is set.
                item.Value.gameObject.transform.Find("HeadTip").gameObject.SetActive(item.Key.StartTip);
                item.Value.gameObject.transform.Find("TailTip").gameObject.SetActive(item.Key.EndTip);

                // Runs after the tips and tangents exist because it reads their world positions
                // back.
                SetupArrowLine(item.Key, item.Value);

                // AddArrowRenderer creates the renderer disabled, so an arrow appears only after
                // its points are set.
                item.Value.enabled = true;
            }
        }

        public void ClearArrows()
        {
            foreach (var item in _arrowRenderers)
            {
                Object.Destroy(item.Value.gameObject);
            }

            // Cleared after the loop, since changing a dictionary while enumerating it throws;
            // destroying each renderer object also removes its tip and tangent children.
            _arrowRenderers.Clear();
        }

        private LineRenderer AddArrowRenderer()
        {
            GameObject tempArrow = new GameObject("ArrowRenderer");
            tempArrow.transform.SetParent(_arrowContainer.transform);

            LineRenderer lineRenderer = tempArrow.AddComponent<LineRenderer>();
            // Points later passed to SetPosition are read in this object's local space.
            lineRenderer.useWorldSpace = false;
            lineRenderer.material = new Material(Shader.Find("Unlit/Color"));
            lineRenderer.material.color = Color;
            lineRenderer.startWidth = Width;
            lineRenderer.endWidth = Width;
            lineRenderer.shadowCastingMode = ShadowCastingMode.Off;
            lineRenderer.receiveShadows = false;
            // Color, Width and NumberOfPoints are read only here, so changing them affects only
            // arrows added afterwards; with zero or fewer points the line-filling loop does
            // nothing.
            if (NumberOfPoints > 0) lineRenderer.positionCount = NumberOfPoints;
            lineRenderer.enabled = false;
            lineRenderer.gameObject.layer = arrowsLayer;

            return lineRenderer;
        }

        private void SetupArrowTips(ArrowCurve arrow, LineRenderer arrowRenderer)
        {
            GameObject arrowHead = Object.Instantiate(_arrowTipPrefab);
            arrowHead.name = "HeadTip";
            arrowHead.transform.position = arrow.Start;
            // The head cone is turned half a turn about its own y axis, so it is oriented opposite
            // to the tail relative to its tangent point.
            arrowHead.transform.LookAt(arrow.StartTangent);
            arrowHead.transform.Rotate(new Vector3(0, 180, 0), Space.Self);
            // Passing true keeps the world position and rotation just set.
            arrowHead.transform.SetParent(arrowRenderer.gameObject.transform, true);
            arrowHead.layer = arrowsLayer;
            arrowHead.SetActive(false);

            GameObject arrowTail = Object.Instantiate(_arrowTipPrefab);
            arrowTail.name = "TailTip";
            arrowTail.transform.position = arrow.End;
            arrowTail.transform.LookAt(arrow.EndTangent);
            arrowTail.transform.SetParent(arrowRenderer.gameObject.transform, true);
            arrowTail.layer = arrowsLayer;
            arrowTail.SetActive(false);
        }

        private void SetupArrowTangents(ArrowCurve arrow, LineRenderer arrowRenderer)
        {
            // Empty objects that only carry the tangent positions, which SetupArrowLine finds by
            // name.
            GameObject headTangent = new GameObject();
            headTangent.name = "HeadTangent";
            headTangent.transform.position = arrow.StartTangent;
            headTangent.transform.SetParent(arrowRenderer.gameObject.transform, true);
            headTangent.layer = arrowsLayer;

            GameObject tailTangent = new GameObject();
            tailTangent.name = "TailTangent";
            // SetupArrowLine reads this position for the end tangent.
            tailTangent.transform.position = arrow.EndTangent;
            tailTangent.transform.SetParent(arrowRenderer.gameObject.transform, true);
            tailTangent.layer = arrowsLayer;
        }

        private void SetupArrowLine(ArrowCurve arrow, LineRenderer arrowRenderer)
        {
            Vector3 startPos;
            Vector3 endPos;

            Vector3 startTg;
            Vector3 endTg;

            startPos = arrowRenderer.gameObject.transform.Find("HeadTip").transform.position;
            endPos = arrowRenderer.gameObject.transform.Find("TailTip").transform.position;

            // Tangents follow the curve: from the start into it, and from the inside out to the end.
            startTg = arrowRenderer.gameObject.transform.Find("HeadTangent").transform.position - startPos;
            endTg = endPos - arrowRenderer.gameObject.transform.Find("TailTangent").transform.position;

            // For example, start (0,0,0), tangent vector (2,0,0) and tip size 0.5 move the line
            // start to (0.5,0,0), so the line begins where the cone ends. A zero tangent
            // normalises to zero and gives no shift.
            if (arrow.StartTip)
            {
                Vector3 newStartPos = Vector3.Normalize(startTg);
                startPos += newStartPos * _arrowTipSize;
            }

            if (arrow.EndTip)
            {
                Vector3 newEndPos = Vector3.Normalize(endTg);
                // The end moves back against the end tangent direction, leaving room for the tail
                // cone.
                endPos -= newEndPos * _arrowTipSize;
            }

            float t;
            Vector3 position;
            for (int i = 0; i < NumberOfPoints; i++)
            {
                // t runs from 0 to 1 inclusive; with 20 points, i = 1 gives 1/19 ≈ 0.053 and i =
                // 19 gives exactly 1.
                t = i / (NumberOfPoints - 1.0f);
                // Cubic Hermite basis: t = 0 yields startPos and t = 1 yields endPos. The two
                // tangent vectors act unscaled as the curve's derivative at each end.
                position = (2.0f * t * t * t - 3.0f * t * t + 1.0f) * startPos
                           + (t * t * t - 2.0f * t * t + t) * startTg
                           + (-2.0f * t * t * t + 3.0f * t * t) * endPos
                           + (t * t * t - t * t) * endTg;
                arrowRenderer.SetPosition(i, position);
            }
        }
    }
}
