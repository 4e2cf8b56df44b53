/*
 * Forwards every value change of the Slider on this object to the step camera's UpdateBiCamera,
 * reached through the stepCameraLink asset.
 */
using UnityEngine;
using UnityEngine.UI;

using LEGO.DBIX;
using LEGO.DBIX.UI;

public class CameraFittingSlider : MonoBehaviour
{
    [SerializeField] private StepCameraSO stepCameraLink;

    Slider slider;

    private void Awake()
    {
        slider = GetComponent<Slider>();
        slider.onValueChanged.AddListener(UpdateCamera);
    }

    private void UpdateCamera(float value) {
        stepCameraLink.stepCamera.GetComponent<StepCamera>().UpdateBiCamera(value);
    }
}
