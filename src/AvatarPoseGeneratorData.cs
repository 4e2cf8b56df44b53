/*
 * Editor data for the pose generator: a pose ID picked from the strings given to StringInList,
 * plus five lists of weighted facial actions, one list for each pose situation. Each asset is
 * created from the editor's Create menu.
 */
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class PoseData
{
	[StringInList("smile", "wink", "laugh", "laughing", "blink", "blinktwice", "cool", "mad", "complain", "doubtfull", "accept", "frustrated", "sleepy", "impressed", "suprised", "surprised")]
	public string action;
	/// <summary>
	/// Range limits the inspector value to between 0 and 1. The default is full weight.
	/// </summary>
	[Range(0.0f, 1.0f)]
	[SerializeField]
	public float weight = 1.0f;
}

[System.Serializable]
[CreateAssetMenu(menuName = "DATA/AVATAR BUILDER/Avatar Pose Generator Data")]
public class AvatarPoseGeneratorData : ScriptableObject
{
	[StringInList(
		"88196",
		"88169",
		"88180",
		"88186",
		"91294",
		"93413",
		"93417",
		"94574",
		"94580",

		"97112",
		"99290",
		"600051",
		"600055",
		"601152",
		"601958",
		"603390",

		"605158",
		"616060",
		"8804",
		"601970",
		"601033",
		"94578",
		"620532",
		"601035",
		"Minidoll",
		"MinidollElves")]
	public string poseID = "601035";

	[Space(30)]
	public List<PoseData> poseData_Idle =     new List<PoseData>();
	[Space(30)]
	public List<PoseData> poseData_IdleNoHandAcc = new List<PoseData>();
	[Space(30)]
	public List<PoseData> poseData_Wave =     new List<PoseData>();
	[Space(30)]
	public List<PoseData> poseData_LeftHandAcc =  new List<PoseData>();
	[Space(30)]
	public List<PoseData> poseData_RightHandAcc = new List<PoseData>();
}
