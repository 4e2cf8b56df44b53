// Stand-in for TouchKit's recognizers: pan, pinch, tap (one or more taps), long press and any-touch,
// recognised from the touches TouchKit hands them. Pan and pinch report at most once a frame.
using System;
using System.Linq;
using UnityEngine;

// Fingers moving together: recognised once their centre has gone the threshold (inches) while
// between minimumNumberOfTouches and maximumNumberOfTouches fingers are down; then each frame they
// move reports deltaTranslation (pixels since the last report). Complete when the count of fingers
// leaves that range.
public class TKPanRecognizer : TKAbstractGestureRecognizer
{
    public event Action<TKPanRecognizer> gestureRecognizedEvent, gestureCompleteEvent;
    public int minimumNumberOfTouches = 1, maximumNumberOfTouches = 2;
    public Vector2 deltaTranslation;

    readonly float threshold;
    Vector2 start, last;
    bool moved;

    public TKPanRecognizer(float threshold) { this.threshold = threshold; }

    bool Active => state == TKGestureRecognizerState.Began || state == TKGestureRecognizerState.RecognizedAndStillRecognizing;
    bool InRange(int count) => count >= minimumNumberOfTouches && count <= maximumNumberOfTouches;

    protected override void OnBegan(TKTouch t) => Regroup(tracking.Count, touchLocation());
    protected override void OnMoved(TKTouch t) => moved = true;
    protected override void OnEnded(TKTouch t)
    {
        int left = tracking.Count - 1;
        Regroup(left, left > 0 ? (touchLocation() * tracking.Count - t.position) / left : Vector2.zero);
    }

    // The fingers down changed: the centre starts again from where it is, or the pan ends.
    void Regroup(int count, Vector2 centre)
    {
        start = last = centre;
        if (InRange(count)) { if (!Active) state = TKGestureRecognizerState.Possible; return; }
        if (Active) gestureCompleteEvent?.Invoke(this);
        state = TKGestureRecognizerState.FailedOrEnded;
    }

    internal override void Tick()
    {
        if (!moved) return;
        moved = false;
        if (!InRange(tracking.Count)) return;
        Vector2 c = touchLocation();
        if (state == TKGestureRecognizerState.Possible)
        {
            if (Inches((c - start).magnitude) < threshold) return;
            state = TKGestureRecognizerState.Began;
        }
        else if (Active) state = TKGestureRecognizerState.RecognizedAndStillRecognizing;
        else return;
        deltaTranslation = c - last;
        last = c;
        gestureRecognizedEvent?.Invoke(this);
    }
}

// Two fingers moving apart or together: recognised once their distance has changed by
// minimumScaleDistanceToRecognize (inches); deltaScale is the change since the last report as a
// share of the distance then.
public class TKPinchRecognizer : TKAbstractGestureRecognizer
{
    public event Action<TKPinchRecognizer> gestureRecognizedEvent, gestureCompleteEvent;
    public float minimumScaleDistanceToRecognize;
    public float deltaScale;

    float startDistance, lastDistance;
    bool moved;

    float Distance => Vector2.Distance(tracking[0].position, tracking[1].position);
    bool Active => state == TKGestureRecognizerState.Began || state == TKGestureRecognizerState.RecognizedAndStillRecognizing;

    protected override bool Accepts(TKTouch t) => tracking.Count < 2;
    protected override void OnBegan(TKTouch t) { if (tracking.Count == 2) { state = TKGestureRecognizerState.Possible; startDistance = lastDistance = Distance; } }
    protected override void OnMoved(TKTouch t) => moved = true;

    internal override void Tick()
    {
        if (!moved || tracking.Count < 2) return;
        moved = false;
        float d = Distance;
        if (state == TKGestureRecognizerState.Possible)
        {
            if (Inches(Mathf.Abs(d - startDistance)) < minimumScaleDistanceToRecognize) return;
            state = TKGestureRecognizerState.Began;
        }
        else if (Active) state = TKGestureRecognizerState.RecognizedAndStillRecognizing;
        else return;
        deltaScale = lastDistance > 0f ? (d - lastDistance) / lastDistance : 0f;
        lastDistance = d;
        gestureRecognizedEvent?.Invoke(this);
    }

    protected override void OnEnded(TKTouch t)
    {
        if (Active) gestureCompleteEvent?.Invoke(this);
        state = TKGestureRecognizerState.FailedOrEnded;
    }
}

// numberOfTapsRequired taps of numberOfTouchesRequired fingers, each down no longer than the
// duration (seconds), moving no more than the movement (inches), the next tap beginning within the
// duration of the last one's end.
public class TKTapRecognizer : TKAbstractGestureRecognizer
{
    public event Action<TKTapRecognizer> gestureRecognizedEvent;
    public int numberOfTapsRequired = 1, numberOfTouchesRequired = 1;

    readonly float maxDuration, maxMovement;
    int taps, fingers;
    float lastTapEnd = float.NegativeInfinity;
    bool failed;

    public TKTapRecognizer(float maxDurationForTapConsideration, float maxDeltaMovementForTapConsideration)
    {
        maxDuration = maxDurationForTapConsideration;
        maxMovement = maxDeltaMovementForTapConsideration;
    }

    protected override void OnBegan(TKTouch t)
    {
        if (tracking.Count == 1)
        {
            if (Time.time - lastTapEnd > maxDuration) taps = 0;
            failed = false;
            fingers = 0;
        }
        fingers = Math.Max(fingers, tracking.Count);
    }

    protected override void OnMoved(TKTouch t) { if (Inches((t.position - t.startPosition).magnitude) > maxMovement) failed = true; }

    protected override void OnEnded(TKTouch t)
    {
        if (tracking.Count > 1) return;
        bool tap = !failed && fingers == numberOfTouchesRequired && tracking.All(x => Time.time - x.startTime <= maxDuration);
        taps = tap ? taps + 1 : 0;
        lastTapEnd = Time.time;
        if (taps < numberOfTapsRequired) return;
        taps = 0;
        state = TKGestureRecognizerState.Recognized;
        gestureRecognizedEvent?.Invoke(this);
    }
}

// requiredTouchesCount fingers held still (within a tenth of an inch) for minimumPressDuration
// seconds; recognised once per press.
public class TKLongPressRecognizer : TKAbstractGestureRecognizer
{
    const float AllowedMovement = 0.1f;

    public event Action<TKLongPressRecognizer> gestureRecognizedEvent;
    public float minimumPressDuration = 0.5f;
    public int requiredTouchesCount = 1;

    protected override bool Accepts(TKTouch t) => tracking.Count < requiredTouchesCount;
    protected override void OnMoved(TKTouch t) { if (Inches((t.position - t.startPosition).magnitude) > AllowedMovement) state = TKGestureRecognizerState.FailedOrEnded; }

    internal override void Tick()
    {
        if (state != TKGestureRecognizerState.Possible || tracking.Count < requiredTouchesCount) return;
        if (Time.time - tracking.Max(t => t.startTime) < minimumPressDuration) return;
        state = TKGestureRecognizerState.Recognized;
        gestureRecognizedEvent?.Invoke(this);
    }
}

// A finger on the frame: entered when it comes down, exited (at EndPoint) when it lifts.
public class TKAnyTouchRecognizer : TKAbstractGestureRecognizer
{
    public event Action<TKAnyTouchRecognizer> onEnteredEvent, onExitedEvent;
    public Vector2 EndPoint { get; private set; }

    public TKAnyTouchRecognizer(TKRect frame) { boundaryFrame = frame; }

    protected override bool Accepts(TKTouch t) => tracking.Count == 0;
    protected override void OnBegan(TKTouch t) => onEnteredEvent?.Invoke(this);

    protected override void OnEnded(TKTouch t)
    {
        EndPoint = t.position;
        onExitedEvent?.Invoke(this);
    }
}
