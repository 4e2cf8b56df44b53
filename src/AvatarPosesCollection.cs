/*
 * Groups several pose generator data assets into one editor-created asset.
 */
using UnityEngine;

[System.Serializable]
[CreateAssetMenu(menuName = "DATA/AVATAR BUILDER/Avatar Poses Collection")]
public class AvatarPosesCollection : ScriptableObject
{
	public AvatarPoseGeneratorData[] avatarPoseDatas;
}
