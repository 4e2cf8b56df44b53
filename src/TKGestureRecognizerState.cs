using UnityEngine;


/// <summary>
/// the common states that a gesture recognizer can be in
/// </summary>
public enum TKGestureRecognizerState
{
	// The recognizer has not yet recognized its gesture, but is allowed to.
	// All gestures begin in the possible state
	Possible,
	
	// the recognizer has started recognizing but is not yet complete
	Began,
	
	// The recognizer has either failed or recognition has ended
	FailedOrEnded,
	
	// The recognizer recognized a discrete gesture
	RecognizedAndStillRecognizing,
	
	// same as above
	Recognized
}
