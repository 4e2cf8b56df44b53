// Stand-in for the Interpolate plug-in script (easing functions, and curves as sequences of points):
// only the members the code calls. The Bezier curve is computed for real, over all its control
// points, and sampled at each frame step (Time.deltaTime) of the duration, both ends included.
using System.Collections.Generic;
using UnityEngine;

public static class Interpolate
{
    public enum EaseType { Linear }

    // An easing: the value at elapsedTime of a change from start by distance over duration.
    public delegate float Function(float start, float distance, float elapsedTime, float duration);

    public static Function Ease(EaseType type)
    {
        return (start, distance, elapsedTime, duration) => start + distance * (duration > 0f ? Mathf.Clamp01(elapsedTime / duration) : 1f);
    }

    public static IEnumerable<Vector3> NewBezier(Function ease, Vector3[] points, float duration)
    {
        for (float elapsed = 0f; ; elapsed += Time.deltaTime)
        {
            yield return Bezier(points, ease(0f, 1f, Mathf.Min(elapsed, duration), duration));
            if (elapsed >= duration)
                yield break;
        }
    }

    // De Casteljau: the points are blended pairwise at t until one is left.
    static Vector3 Bezier(Vector3[] points, float t)
    {
        var blend = (Vector3[])points.Clone();
        for (int count = blend.Length - 1; count > 0; count--)
            for (int i = 0; i < count; i++)
                blend[i] = Vector3.Lerp(blend[i], blend[i + 1], t);
        return blend[0];
    }
}
