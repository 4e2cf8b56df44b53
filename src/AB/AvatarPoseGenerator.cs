/*
 * Picks a random pose and a matching facial expression frame for an avatar, then builds a posed
 * rig object from a shallow copy of that avatar. A constructor fills a nested lookup table once,
 * either from hard-coded entries or from an AvatarPosesCollection. The table maps a head key to
 * each pose, and each pose to candidate expression names with a weight. CreateRandomAvatarPose
 * chooses a pose allowed by the avatar's hand accessories and avoids repeating the previous pose
 * for the same avatar. It then draws one expression for that pose, turns its weight into a frame
 * index of the head's expression animation, and hands pose and frame to PrepareAvatar. The chosen
 * pose, expression and frame index stay in public fields for the caller to read afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using LEGO.AB.Model;
using LEGO.Base;

namespace LEGO.AB {
	/// <summary>
	/// Each instance holds its own table and its own last-pose memory, so repeat avoidance only
	/// applies across calls on the same generator.
	/// </summary>
	public class AvatarPoseGenerator {
		/// <summary>
		/// Pose templates that a random pose is drawn from. None is only the reset value before
		/// drawing and is never a candidate. Values after Idle count up implicitly, so
		/// IdleNoHandAcc is 2 and RightHandAcc is 5.
		/// </summary>
		public enum AvatarPose {
			None = 0,
			Idle = 1,
			IdleNoHandAcc,
			Wave,
			LeftHandAcc,
			RightHandAcc,
		}
		
		/// <summary>
		/// Index of the frame chosen by the last CreateRandomAvatarPose call. It is only written
		/// when the drawn expression exists in the head's animation frames; otherwise it keeps the
		/// value from an earlier call.
		/// </summary>
		public int frameNr;
		/// <summary>
		/// Pose chosen by the last CreateRandomAvatarPose call. The same value names the rig object
		/// built in PrepareAvatar.
		/// </summary>
		public AvatarPose targetPose;
		/// <summary>
		/// Expression drawn in the last call. It is set as soon as a candidate list exists, even if
		/// the head's animation lacks that name. It is left unchanged when the table has no entry
		/// for the head key or pose.
		/// </summary>
		public string targetExpression;
		
		/// <summary>
		/// Top-level keys of the hard-coded table. For minifigures they are compared as exact
		/// strings against the head draft's DecorationID.
		/// </summary>
		public const string poseID_1 = "88196";
		public const string poseID_2 = "88169";
		public const string poseID_3 = "88180";
		public const string poseID_4 = "88186";
		public const string poseID_5 = "91294";
		public const string poseID_6 = "93413";
		public const string poseID_7 = "93417";
		public const string poseID_8 = "94574";
		public const string poseID_9 = "94580";
		public const string poseID_10 = "97112";
		public const string poseID_11 = "99290";
		
		public const string poseID_12 = "600051";
		public const string poseID_13 = "600055";
		public const string poseID_14 = "601152";
		public const string poseID_15 = "601958";
		public const string poseID_16 = "603390";
		public const string poseID_17 = "605158";
		public const string poseID_18 = "616060";
		
		/// <summary>
		/// Keys differ in length, and the match is by whole string, so each must equal a
		/// DecorationID exactly.
		/// </summary>
		public const string poseID_19 = "8804";
		
		public const string poseID_20 = "601970";
		public const string poseID_21 = "601033";
		public const string poseID_22 = "94578";
		public const string poseID_23 = "620532";
		public const string poseID_24 = "601035";

		/// <summary>
		/// Keys used for non-minifigure avatars instead of a decoration ID: the Elves key when the
		/// head theme equals "elves", the plain key otherwise.
		/// </summary>
		public const string poseID_Minidoll = "Minidoll";
		public const string poseID_MinidollElves = "MinidollElves";
		
		/// <summary>
		/// Innermost keys of the table. Each must equal a key of the head's
		/// ExpressionAsset.AnimationFrames exactly for its weighted frame to be used.
		/// </summary>
		public const string smile = "smile";
		public const string wink = "wink";
		public const string laugh = "laugh";
		public const string laughing = "laughing";
		public const string blink = "blink";
		public const string blinkTwice = "blinktwice";
		public const string cool = "cool";
		public const string mad = "mad";
		public const string complain = "complain";
		public const string doubtfull = "doubtfull";
		public const string accept = "accept";
		public const string frustrated = "frustrated";
		public const string sleepy = "sleepy";
		public const string impressed = "impressed";
		public const string surprised = "surprised";
		/// <summary>
		/// Both spellings are kept as separate keys because frame lookup is an exact string match;
		/// the table uses each spelling for different heads.
		/// </summary>
		public const string suprised = "suprised";

		
		/// <summary>
		/// Head key, then pose, then expression name, then weight. The weight is a fraction of that
		/// expression's frame count, turned into a frame index by rounding and clamping. Every
		/// weight written in the hard-coded table lies between 0 and 1.
		/// </summary>
		private Dictionary<string, Dictionary<AvatarPose, Dictionary<string, float>>>	_expressionsForPose;

		/// <summary>
		/// Last avatar and pose chosen. It starts as the default pair with a null avatar, so the
		/// first call for a real avatar never rejects a pose. It is public, so callers can
		/// overwrite or clear it.
		/// </summary>
		public KeyValuePair<Avatar, AvatarPose> _savePrevPose;

		
		/// <summary>
		/// Fills the table from the hard-coded entries only.
		/// </summary>
		public AvatarPoseGenerator() {
			_expressionsForPose = new Dictionary<string, Dictionary<AvatarPose, Dictionary<string, float>>>();
			
			PopulateExpressionMap();
		}
		
		/// <summary>
		/// Fills the table only from the given collection; the hard-coded entries are not added.
		/// Heads missing from the collection therefore end on the warning paths in
		/// CreateRandomAvatarPose.
		/// </summary>
		public AvatarPoseGenerator(AvatarPosesCollection posesCollection) {
			_expressionsForPose = new Dictionary<string, Dictionary<AvatarPose, Dictionary<string, float>>>();
			
			PopulateExpressionMap(posesCollection);
		}
		
		/// <summary>
		/// Returns a new rig object for a shallow copy of the avatar, with a random pose and, when
		/// the lookup succeeds, a weighted expression frame on its face. The avatar needs a Head
		/// item whose draft is a FaceItemDraft with at least one animation frame list, because the
		/// fallback frame is read before any lookup. When the head key, pose or expression is
		/// missing, a warning is logged and the fallback frame is used instead.
		/// </summary>
		public GameObject CreateRandomAvatarPose(Avatar avatar) {
			// Idle is always a candidate, and the next branch adds either IdleNoHandAcc or at
			// least one hand pose. The list therefore always holds two distinct poses, so the
			// retry loop below always has an alternative to the saved pose.
			List<AvatarPose> availableTemplates = new List<AvatarPose>();
			availableTemplates.Add(AvatarPose.Idle);
			List<BaseItem> handAccItems = avatar.GetItemsForItemType(BaseItem.ItemType.HandAccessory);
			
			// With no hand accessory the only extra idle variant is IdleNoHandAcc; with
			// accessories that variant is never offered.
			if (handAccItems.Count > 0) {
				foreach (var handAccItem in handAccItems) {
					// Connection ID 0 maps to RightHandAcc and any other ID to LeftHandAcc. One
					// entry is added per item, so two items on ID 0 put RightHandAcc in the list
					// twice.
					availableTemplates.Add(handAccItem.baseConnection.ID == 0 ? AvatarPose.RightHandAcc : AvatarPose.LeftHandAcc);
				}
			} else {
				availableTemplates.Add(AvatarPose.IdleNoHandAcc);
			}
			
			// Wave is offered only when no item sits on connection 0. With a single item on ID 1
			// the list is Idle, LeftHandAcc, Wave; with one on ID 0 it is Idle, RightHandAcc.
			if (!availableTemplates.Contains(AvatarPose.RightHandAcc)) {
				availableTemplates.Add(AvatarPose.Wave);
			}

			// Redraws while the pick equals the pose saved for this same avatar, so two calls in a
			// row for one avatar never give the same pose. A different avatar matches nothing and
			// accepts the first draw. Example: saved Wave, candidates Idle, IdleNoHandAcc, Wave,
			// so only Idle or IdleNoHandAcc can come out.
			targetPose = AvatarPose.None;
			do {
				targetPose = Utils.RandomFromList(availableTemplates);
			} while (_savePrevPose.Key == avatar && _savePrevPose.Value == targetPose);
			// Stored after the loop so the next call compares against this pick.
			_savePrevPose = new KeyValuePair<Avatar, AvatarPose> (avatar, targetPose);
			
			// The head draft supplies both the table key and the animation frames used below.
			FaceItemDraft headDecoDraft = avatar.GetFirstItemForItemType(BaseItem.ItemType.Head).draft as FaceItemDraft;
			// Minifigures are keyed by their decoration ID. Any other avatar type is keyed as a
			// minidoll by theme, with a case-sensitive compare against "elves", so Theme is read
			// only in that case.
			string registerID = (avatar.AvatarType == AvatarType.Minifigure) ? headDecoDraft.DecorationID : (headDecoDraft.Theme.Equals("elves")) ? poseID_MinidollElves : poseID_Minidoll;

			// The fallback is the first frame of whichever entry the frame dictionary yields
			// first. It stays in use on every warning path below.
			Texture2D targetFrame = null;
			// Expression name to list of frames; the innermost table keys are looked up here by
			// exact string.
			var frames = headDecoDraft.ExpressionAsset.AnimationFrames;
			targetFrame = frames.FirstOrDefault().Value[0];
			
			// Three nested checks, each logging its own warning. A pose entry that exists but has
			// no expressions counts as a missing pose.
			if (_expressionsForPose.ContainsKey(registerID)) {
				if (_expressionsForPose[registerID].ContainsKey(targetPose) && _expressionsForPose[registerID][targetPose].Count > 0) {
					Dictionary<string, float> candidates = _expressionsForPose[registerID][targetPose];
					
					// The weights play no part in which expression is drawn; they only decide
					// which frame of it is shown.
					List<string> possibleCandidates = new List<string>(candidates.Keys);
					
					targetExpression = Utils.RandomFromList(possibleCandidates);
					
					// A drawn name that the head's animation lacks keeps the fallback frame and
					// leaves frameNr as it was.
					if (frames.ContainsKey(targetExpression)) {
						var possFrames = frames[targetExpression];
						// The weight is multiplied by the frame count, rounded, then clamped to a
						// valid index. With 10 frames: weight 1.0 gives 10, clamped to 9, the last
						// frame; 0.0 gives frame 0; 0.253 gives round(2.53) = 3. The clamp is what
						// lets 1.0 stand for the last frame, and it also pulls a negative weight
						// up to 0.
						frameNr = Mathf.Clamp(Mathf.RoundToInt(possFrames.Count * _expressionsForPose[registerID][targetPose][targetExpression]), 0, possFrames.Count - 1);
						targetFrame = possFrames[frameNr];
					} else {
						LEGOLogger.LogWarning("Couldn't find target expression '{0}' in facial expression animation map for ID '{1}'", targetExpression, registerID);
					}
				} else {
					LEGOLogger.LogWarning("Couldn't find target pose '{0}' in pose expression map for ID '{1}'", targetPose.ToString(), registerID);
				}
			} else {
				// For minifigures this means no table entry matches the head's DecorationID. For
				// other avatars it can only happen with the collection constructor, since the
				// hard-coded table has both minidoll keys.
				LEGOLogger.LogWarning("Couldn't find deco ID '{0}' in pose expression map", registerID);
			}
			
			// Reached on every path, so a rig is returned even when only the fallback frame is
			// applied.
			return PrepareAvatar(avatar, targetPose, targetFrame);
		}
		
		/// <summary>
		/// Builds the rig from a shallow copy and calls SetFaceDecoration on that copy, not on the
		/// avatar passed in. The object name comes from the pose, for example "_Pose_Wave".
		/// </summary>
		private static GameObject PrepareAvatar(Avatar avatar, AvatarPose pose, Texture2D frame) {
			Avatar copyAvatar = avatar.CreateShallowCopy();
			
			GameObject item = copyAvatar.CreateRigGO("_Pose_" + pose.ToString(), string.Empty);
			
			// A null frame skips the face change, leaving the copy's current decoration.
			if (frame != null)
				copyAvatar.SetFaceDecoration(frame);
			
			// The caller receives the rig object; the copied avatar is reachable only through
			// whatever CreateRigGO links to it.
			return item;
		}
		
		/// <summary>
		/// Every key filled here gets all five non-None poses, and each pose gets at least one
		/// expression, so the missing-pose warning cannot come from this table. Indexer assignment
		/// overwrites on a repeated key instead of throwing.
		/// </summary>
		private void PopulateExpressionMap() {
			
			
			// Each block creates the pose dictionary for one head key, then one expression
			// dictionary per pose, then the expression weights.
			_expressionsForPose[poseID_1] = new Dictionary<AvatarPose, Dictionary<string, float>>();
			_expressionsForPose[poseID_1][AvatarPose.Idle] = new Dictionary<string, float>();
			// Weight 0.0 always maps to frame 0, whatever the expression's length.
			_expressionsForPose[poseID_1][AvatarPose.Idle][surprised] = 0.0f;
			// Weight 1.0 yields the frame count itself, which the clamp turns into the last frame.
			_expressionsForPose[poseID_1][AvatarPose.Idle][cool] = 1.0f;
			_expressionsForPose[poseID_1][AvatarPose.IdleNoHandAcc] = new Dictionary<string, float>();
			_expressionsForPose[poseID_1][AvatarPose.IdleNoHandAcc][cool] = 1.0f;
			_expressionsForPose[poseID_1][AvatarPose.IdleNoHandAcc][wink] = 1.0f;
			_expressionsForPose[poseID_1][AvatarPose.Wave] = new Dictionary<string, float>();
			_expressionsForPose[poseID_1][AvatarPose.Wave][wink] = 1.0f;
			_expressionsForPose[poseID_1][AvatarPose.LeftHandAcc] = new Dictionary<string, float>();
			_expressionsForPose[poseID_1][AvatarPose.LeftHandAcc][surprised] = 1.0f;
			_expressionsForPose[poseID_1][AvatarPose.RightHandAcc] = new Dictionary<string, float>();
			_expressionsForPose[poseID_1][AvatarPose.RightHandAcc][surprised] = 1.0f;
			
			_expressionsForPose[poseID_2] = new Dictionary<AvatarPose, Dictionary<string, float>>();
			_expressionsForPose[poseID_2][AvatarPose.Idle] = new Dictionary<string, float>();
			// Here Idle can show either the opening frame of laugh or the last frame of smile,
			// each equally available to the random draw.
			_expressionsForPose[poseID_2][AvatarPose.Idle][laugh] = 0.0f;
			_expressionsForPose[poseID_2][AvatarPose.Idle][smile] = 1.0f;
			_expressionsForPose[poseID_2][AvatarPose.IdleNoHandAcc] = new Dictionary<string, float>();
			_expressionsForPose[poseID_2][AvatarPose.IdleNoHandAcc][smile] = 1.0f;
			_expressionsForPose[poseID_2][AvatarPose.IdleNoHandAcc][laugh] = 1.0f;
			_expressionsForPose[poseID_2][AvatarPose.Wave] = new Dictionary<string, float>();
			_expressionsForPose[poseID_2][AvatarPose.Wave][smile] = 1.0f;
			_expressionsForPose[poseID_2][AvatarPose.Wave][laugh] = 1.0f;
			_expressionsForPose[poseID_2][AvatarPose.LeftHandAcc] = new Dictionary<string, float>();
			_expressionsForPose[poseID_2][AvatarPose.LeftHandAcc][surprised] = 1.0f;
			_expressionsForPose[poseID_2][AvatarPose.RightHandAcc] = new Dictionary<string, float>();
			_expressionsForPose[poseID_2][AvatarPose.RightHandAcc][surprised] = 1.0f;
			
			_expressionsForPose[poseID_3] = new Dictionary<AvatarPose, Dictionary<string, float>>();
			_expressionsForPose[poseID_3][AvatarPose.Idle] = new Dictionary<string, float>();
			_expressionsForPose[poseID_3][AvatarPose.Idle][mad] = 0.0f;
			_expressionsForPose[poseID_3][AvatarPose.Idle][smile] = 1.0f;
			_expressionsForPose[poseID_3][AvatarPose.IdleNoHandAcc] = new Dictionary<string, float>();
			_expressionsForPose[poseID_3][AvatarPose.IdleNoHandAcc][smile] = 1.0f;
			_expressionsForPose[poseID_3][AvatarPose.Wave] = new Dictionary<string, float>();
			_expressionsForPose[poseID_3][AvatarPose.Wave][smile] = 1.0f;
			_expressionsForPose[poseID_3][AvatarPose.LeftHandAcc] = new Dictionary<string, float>();
			_expressionsForPose[poseID_3][AvatarPose.LeftHandAcc][surprised] = 1.0f;
			_expressionsForPose[poseID_3][AvatarPose.LeftHandAcc][smile] = 1.0f;
			_expressionsForPose[poseID_3][AvatarPose.RightHandAcc] = new Dictionary<string, float>();
			_expressionsForPose[poseID_3][AvatarPose.RightHandAcc][surprised] = 1.0f;
			_expressionsForPose[poseID_3][AvatarPose.RightHandAcc][smile] = 1.0f;
			
			_expressionsForPose[poseID_4] = new Dictionary<AvatarPose, Dictionary<string, float>>();
			_expressionsForPose[poseID_4][AvatarPose.Idle] = new Dictionary<string, float>();
			_expressionsForPose[poseID_4][AvatarPose.Idle][mad] = 0.0f;
			_expressionsForPose[poseID_4][AvatarPose.Idle][laugh] = 1.0f;
			_expressionsForPose[poseID_4][AvatarPose.IdleNoHandAcc] = new Dictionary<string, float>();
			_expressionsForPose[poseID_4][AvatarPose.IdleNoHandAcc][laugh] = 1.0f;
			// A pose may mix 0.0 and 1.0 weights, so one candidate shows its first frame and
			// another its last.
			_expressionsForPose[poseID_4][AvatarPose.IdleNoHandAcc][blinkTwice] = 0.0f;
			_expressionsForPose[poseID_4][AvatarPose.IdleNoHandAcc][mad] = 1.0f;
			_expressionsForPose[poseID_4][AvatarPose.Wave] = new Dictionary<string, float>();
			_expressionsForPose[poseID_4][AvatarPose.Wave][laugh] = 1.0f;
			_expressionsForPose[poseID_4][AvatarPose.Wave][mad] = 0.0f;
			_expressionsForPose[poseID_4][AvatarPose.LeftHandAcc] = new Dictionary<string, float>();
			_expressionsForPose[poseID_4][AvatarPose.LeftHandAcc][laugh] = 1.0f;
			_expressionsForPose[poseID_4][AvatarPose.LeftHandAcc][mad] = 1.0f;
			_expressionsForPose[poseID_4][AvatarPose.RightHandAcc] = new Dictionary<string, float>();
			_expressionsForPose[poseID_4][AvatarPose.RightHandAcc][laugh] = 1.0f;
			_expressionsForPose[poseID_4][AvatarPose.RightHandAcc][mad] = 1.0f;
			
			_expressionsForPose[poseID_5] = new Dictionary<AvatarPose, Dictionary<string, float>>();
			_expressionsForPose[poseID_5][AvatarPose.Idle] = new Dictionary<string, float>();
			_expressionsForPose[poseID_5][AvatarPose.Idle][blinkTwice] = 0.0f;
			_expressionsForPose[poseID_5][AvatarPose.Idle][smile] = 1.0f;
			_expressionsForPose[poseID_5][AvatarPose.IdleNoHandAcc] = new Dictionary<string, float>();
			_expressionsForPose[poseID_5][AvatarPose.IdleNoHandAcc][blinkTwice] = 0.0f;
			_expressionsForPose[poseID_5][AvatarPose.IdleNoHandAcc][cool] = 1.0f;
			_expressionsForPose[poseID_5][AvatarPose.Wave] = new Dictionary<string, float>();
			_expressionsForPose[poseID_5][AvatarPose.Wave][smile] = 1.0f;
			_expressionsForPose[poseID_5][AvatarPose.Wave][cool] = 1.0f;
			_expressionsForPose[poseID_5][AvatarPose.LeftHandAcc] = new Dictionary<string, float>();
			_expressionsForPose[poseID_5][AvatarPose.LeftHandAcc][surprised] = 1.0f;
			_expressionsForPose[poseID_5][AvatarPose.LeftHandAcc][cool] = 1.0f;
			_expressionsForPose[poseID_5][AvatarPose.RightHandAcc] = new Dictionary<string, float>();
			_expressionsForPose[poseID_5][AvatarPose.RightHandAcc][surprised] = 1.0f;
			_expressionsForPose[poseID_5][AvatarPose.RightHandAcc][cool] = 1.0f;
			
			_expressionsForPose[poseID_6] = new Dictionary<AvatarPose, Dictionary<string, float>>();
			_expressionsForPose[poseID_6][AvatarPose.Idle] = new Dictionary<string, float>();
			_expressionsForPose[poseID_6][AvatarPose.Idle][mad] = 0.0f;
			// This head has a single Idle candidate, so Idle always shows frame 0 of mad.
			_expressionsForPose[poseID_6][AvatarPose.IdleNoHandAcc] = new Dictionary<string, float>();
			_expressionsForPose[poseID_6][AvatarPose.IdleNoHandAcc][doubtfull] = 0.0f;
			_expressionsForPose[poseID_6][AvatarPose.IdleNoHandAcc][mad] = 1.0f;
			_expressionsForPose[poseID_6][AvatarPose.Wave] = new Dictionary<string, float>();
			_expressionsForPose[poseID_6][AvatarPose.Wave][surprised] = 1.0f;
			_expressionsForPose[poseID_6][AvatarPose.LeftHandAcc] = new Dictionary<string, float>();
			_expressionsForPose[poseID_6][AvatarPose.LeftHandAcc][surprised] = 1.0f;
			_expressionsForPose[poseID_6][AvatarPose.RightHandAcc] = new Dictionary<string, float>();
			_expressionsForPose[poseID_6][AvatarPose.RightHandAcc][surprised] = 1.0f;

			_expressionsForPose[poseID_7] = new Dictionary<AvatarPose, Dictionary<string, float>>();
			_expressionsForPose[poseID_7][AvatarPose.Idle] = new Dictionary<string, float>();
			// Another single-candidate Idle: the first frame of blinkTwice every time.
			_expressionsForPose[poseID_7][AvatarPose.Idle][blinkTwice] = 0.0f;
			_expressionsForPose[poseID_7][AvatarPose.IdleNoHandAcc] = new Dictionary<string, float>();
			_expressionsForPose[poseID_7][AvatarPose.IdleNoHandAcc][laugh] = 0.0f;
			_expressionsForPose[poseID_7][AvatarPose.IdleNoHandAcc][wink] = 1.0f;
			_expressionsForPose[poseID_7][AvatarPose.Wave] = new Dictionary<string, float>();
			_expressionsForPose[poseID_7][AvatarPose.Wave][wink] = 1.0f;
			_expressionsForPose[poseID_7][AvatarPose.Wave][smile] = 1.0f;
			_expressionsForPose[poseID_7][AvatarPose.LeftHandAcc] = new Dictionary<string, float>();
			_expressionsForPose[poseID_7][AvatarPose.LeftHandAcc][laugh] = 1.0f;
			_expressionsForPose[poseID_7][AvatarPose.RightHandAcc] = new Dictionary<string, float>();
			_expressionsForPose[poseID_7][AvatarPose.RightHandAcc][laugh] = 1.0f;
			
			_expressionsForPose[poseID_8] = new Dictionary<AvatarPose, Dictionary<string, float>>();
			_expressionsForPose[poseID_8][AvatarPose.Idle] = new Dictionary<string, float>();
			_expressionsForPose[poseID_8][AvatarPose.Idle][blink] = 0.0f;
			_expressionsForPose[poseID_8][AvatarPose.Idle][laugh] = 1.0f;
			_expressionsForPose[poseID_8][AvatarPose.IdleNoHandAcc] = new Dictionary<string, float>();
			_expressionsForPose[poseID_8][AvatarPose.IdleNoHandAcc][blink] = 0.0f;
			_expressionsForPose[poseID_8][AvatarPose.IdleNoHandAcc][laugh] = 1.0f;
			_expressionsForPose[poseID_8][AvatarPose.Wave] = new Dictionary<string, float>();
			_expressionsForPose[poseID_8][AvatarPose.Wave][surprised] = 1.0f;
			_expressionsForPose[poseID_8][AvatarPose.Wave][smile] = 1.0f;
			_expressionsForPose[poseID_8][AvatarPose.Wave][laugh] = 1.0f;
			_expressionsForPose[poseID_8][AvatarPose.LeftHandAcc] = new Dictionary<string, float>();
			_expressionsForPose[poseID_8][AvatarPose.LeftHandAcc][surprised] = 1.0f;
			_expressionsForPose[poseID_8][AvatarPose.RightHandAcc] = new Dictionary<string, float>();
			_expressionsForPose[poseID_8][AvatarPose.RightHandAcc][surprised] = 1.0f;

			_expressionsForPose[poseID_9] = new Dictionary<AvatarPose, Dictionary<string, float>>();
			_expressionsForPose[poseID_9][AvatarPose.Idle] = new Dictionary<string, float>();
			_expressionsForPose[poseID_9][AvatarPose.Idle][accept] = 0.0f;
			// Here accept at 0.0 is the only Idle choice, while IdleNoHandAcc uses accept at 1.0,
			// so the two idle poses show opposite ends of the same animation.
			_expressionsForPose[poseID_9][AvatarPose.IdleNoHandAcc] = new Dictionary<string, float>();
			_expressionsForPose[poseID_9][AvatarPose.IdleNoHandAcc][accept] = 1.0f;
			_expressionsForPose[poseID_9][AvatarPose.IdleNoHandAcc][frustrated] = 1.0f;
			_expressionsForPose[poseID_9][AvatarPose.IdleNoHandAcc][mad] = 1.0f;
			_expressionsForPose[poseID_9][AvatarPose.Wave] = new Dictionary<string, float>();
			// This head uses the suprised spelling. Its animation must contain that exact key, or
			// the fallback frame is shown with a warning.
			_expressionsForPose[poseID_9][AvatarPose.Wave][suprised] = 1.0f;
			_expressionsForPose[poseID_9][AvatarPose.Wave][accept] = 0.0f;
			_expressionsForPose[poseID_9][AvatarPose.LeftHandAcc] = new Dictionary<string, float>();
			_expressionsForPose[poseID_9][AvatarPose.LeftHandAcc][doubtfull] = 1.0f;
			_expressionsForPose[poseID_9][AvatarPose.LeftHandAcc][suprised] = 1.0f;
			_expressionsForPose[poseID_9][AvatarPose.RightHandAcc] = new Dictionary<string, float>();
			_expressionsForPose[poseID_9][AvatarPose.RightHandAcc][doubtfull] = 1.0f;
			_expressionsForPose[poseID_9][AvatarPose.RightHandAcc][suprised] = 1.0f;

			_expressionsForPose[poseID_10] = new Dictionary<AvatarPose, Dictionary<string, float>>();
			_expressionsForPose[poseID_10][AvatarPose.Idle] = new Dictionary<string, float>();
			_expressionsForPose[poseID_10][AvatarPose.Idle][blinkTwice] = 0.0f;
			_expressionsForPose[poseID_10][AvatarPose.IdleNoHandAcc] = new Dictionary<string, float>();
			_expressionsForPose[poseID_10][AvatarPose.IdleNoHandAcc][blinkTwice] = 0.0f;
			_expressionsForPose[poseID_10][AvatarPose.IdleNoHandAcc][smile] = 1.0f;
			_expressionsForPose[poseID_10][AvatarPose.Wave] = new Dictionary<string, float>();
			_expressionsForPose[poseID_10][AvatarPose.Wave][smile] = 1.0f;
			_expressionsForPose[poseID_10][AvatarPose.Wave][laugh] = 1.0f;
			_expressionsForPose[poseID_10][AvatarPose.LeftHandAcc] = new Dictionary<string, float>();
			_expressionsForPose[poseID_10][AvatarPose.LeftHandAcc][surprised] = 1.0f;
			_expressionsForPose[poseID_10][AvatarPose.RightHandAcc] = new Dictionary<string, float>();
			_expressionsForPose[poseID_10][AvatarPose.RightHandAcc][surprised] = 1.0f;

			_expressionsForPose[poseID_11] = new Dictionary<AvatarPose, Dictionary<string, float>>();
			// As elsewhere, Idle is given a separate dictionary even with a single entry, because
			// lookups index the pose directly.
			_expressionsForPose[poseID_11][AvatarPose.Idle] = new Dictionary<string, float>();
			_expressionsForPose[poseID_11][AvatarPose.Idle][blinkTwice] = 0.0f;
			_expressionsForPose[poseID_11][AvatarPose.IdleNoHandAcc] = new Dictionary<string, float>();
			// With, for example, 25 frames, 0.32 gives round(8.0) = frame 8, and 0.56 gives
			// round(14.0) = frame 14.
			_expressionsForPose[poseID_11][AvatarPose.IdleNoHandAcc][sleepy] = 0.32f;
			_expressionsForPose[poseID_11][AvatarPose.IdleNoHandAcc][blinkTwice] = 0.0f;
			_expressionsForPose[poseID_11][AvatarPose.Wave] = new Dictionary<string, float>();
			// blinkTwice at 1.0 shows its last frame; other heads use 0.0 for the first.
			_expressionsForPose[poseID_11][AvatarPose.Wave][blinkTwice] = 1.0f;
			_expressionsForPose[poseID_11][AvatarPose.Wave][sleepy] = 0.56f;
			_expressionsForPose[poseID_11][AvatarPose.LeftHandAcc] = new Dictionary<string, float>();
			_expressionsForPose[poseID_11][AvatarPose.LeftHandAcc][sleepy] = 0.56f;
			_expressionsForPose[poseID_11][AvatarPose.RightHandAcc] = new Dictionary<string, float>();
			_expressionsForPose[poseID_11][AvatarPose.RightHandAcc][sleepy] = 0.56f;

			_expressionsForPose[poseID_12] = new Dictionary<AvatarPose, Dictionary<string, float>>();
			_expressionsForPose[poseID_12][AvatarPose.Idle] = new Dictionary<string, float>();
			// Only blink at frame 0 for Idle on this head.
			_expressionsForPose[poseID_12][AvatarPose.Idle][blink] = 0.0f;
			_expressionsForPose[poseID_12][AvatarPose.IdleNoHandAcc] = new Dictionary<string, float>();
			_expressionsForPose[poseID_12][AvatarPose.IdleNoHandAcc][blink] = 0.0f;
			_expressionsForPose[poseID_12][AvatarPose.IdleNoHandAcc][laugh] = 1.0f;
			_expressionsForPose[poseID_12][AvatarPose.Wave] = new Dictionary<string, float>();
			_expressionsForPose[poseID_12][AvatarPose.Wave][laugh] = 1.0f;
			_expressionsForPose[poseID_12][AvatarPose.LeftHandAcc] = new Dictionary<string, float>();
			_expressionsForPose[poseID_12][AvatarPose.LeftHandAcc][surprised] = 1.0f;
			_expressionsForPose[poseID_12][AvatarPose.RightHandAcc] = new Dictionary<string, float>();
			_expressionsForPose[poseID_12][AvatarPose.RightHandAcc][surprised] = 1.0f;

			_expressionsForPose[poseID_13] = new Dictionary<AvatarPose, Dictionary<string, float>>();
			_expressionsForPose[poseID_13][AvatarPose.Idle] = new Dictionary<string, float>();
			// Only blinkTwice at frame 0 for Idle on this head.
			_expressionsForPose[poseID_13][AvatarPose.Idle][blinkTwice] = 0.0f;
			_expressionsForPose[poseID_13][AvatarPose.IdleNoHandAcc] = new Dictionary<string, float>();
			_expressionsForPose[poseID_13][AvatarPose.IdleNoHandAcc][smile] = 0.0f;
			_expressionsForPose[poseID_13][AvatarPose.IdleNoHandAcc][laugh] = 1.0f;
			_expressionsForPose[poseID_13][AvatarPose.Wave] = new Dictionary<string, float>();
			_expressionsForPose[poseID_13][AvatarPose.Wave][smile] = 1.0f;
			_expressionsForPose[poseID_13][AvatarPose.Wave][laugh] = 1.0f;
			_expressionsForPose[poseID_13][AvatarPose.LeftHandAcc] = new Dictionary<string, float>();
			_expressionsForPose[poseID_13][AvatarPose.LeftHandAcc][suprised] = 1.0f;
			_expressionsForPose[poseID_13][AvatarPose.LeftHandAcc][laugh] = 1.0f;
			_expressionsForPose[poseID_13][AvatarPose.RightHandAcc] = new Dictionary<string, float>();
			_expressionsForPose[poseID_13][AvatarPose.RightHandAcc][suprised] = 1.0f;
			_expressionsForPose[poseID_13][AvatarPose.RightHandAcc][laugh] = 1.0f;

			_expressionsForPose[poseID_14] = new Dictionary<AvatarPose, Dictionary<string, float>>();
			_expressionsForPose[poseID_14][AvatarPose.Idle] = new Dictionary<string, float>();
			// Both Idle candidates sit at 0.0, so Idle always shows the first frame of whichever
			// is drawn.
			_expressionsForPose[poseID_14][AvatarPose.Idle][blinkTwice] = 0.0f;
			_expressionsForPose[poseID_14][AvatarPose.Idle][laugh] = 0.0f;
			_expressionsForPose[poseID_14][AvatarPose.IdleNoHandAcc] = new Dictionary<string, float>();
			_expressionsForPose[poseID_14][AvatarPose.IdleNoHandAcc][laugh] = 1.0f;
			// 0.4 of, for example, 12 frames is round(4.8) = frame 5.
			_expressionsForPose[poseID_14][AvatarPose.IdleNoHandAcc][wink] = 0.4f;
			_expressionsForPose[poseID_14][AvatarPose.Wave] = new Dictionary<string, float>();
			_expressionsForPose[poseID_14][AvatarPose.Wave][wink] = 0.4f;
			_expressionsForPose[poseID_14][AvatarPose.Wave][laugh] = 1.0f;
			_expressionsForPose[poseID_14][AvatarPose.LeftHandAcc] = new Dictionary<string, float>();
			_expressionsForPose[poseID_14][AvatarPose.LeftHandAcc][surprised] = 1.0f;
			_expressionsForPose[poseID_14][AvatarPose.RightHandAcc] = new Dictionary<string, float>();
			_expressionsForPose[poseID_14][AvatarPose.RightHandAcc][surprised] = 1.0f;

			_expressionsForPose[poseID_15] = new Dictionary<AvatarPose, Dictionary<string, float>>();
			_expressionsForPose[poseID_15][AvatarPose.Idle] = new Dictionary<string, float>();
			_expressionsForPose[poseID_15][AvatarPose.Idle][blinkTwice] = 0.0f;
			_expressionsForPose[poseID_15][AvatarPose.Idle][smile] = 1.0f;
			_expressionsForPose[poseID_15][AvatarPose.IdleNoHandAcc] = new Dictionary<string, float>();
			_expressionsForPose[poseID_15][AvatarPose.IdleNoHandAcc][laugh] = 1.0f;
			_expressionsForPose[poseID_15][AvatarPose.IdleNoHandAcc][smile] = 1.0f;
			_expressionsForPose[poseID_15][AvatarPose.Wave] = new Dictionary<string, float>();
			_expressionsForPose[poseID_15][AvatarPose.Wave][laugh] = 1.0f;
			_expressionsForPose[poseID_15][AvatarPose.Wave][smile] = 1.0f;
			_expressionsForPose[poseID_15][AvatarPose.LeftHandAcc] = new Dictionary<string, float>();
			_expressionsForPose[poseID_15][AvatarPose.LeftHandAcc][surprised] = 1.0f;
			_expressionsForPose[poseID_15][AvatarPose.RightHandAcc] = new Dictionary<string, float>();
			_expressionsForPose[poseID_15][AvatarPose.RightHandAcc][surprised] = 1.0f;

			_expressionsForPose[poseID_16] = new Dictionary<AvatarPose, Dictionary<string, float>>();
			_expressionsForPose[poseID_16][AvatarPose.Idle] = new Dictionary<string, float>();
			_expressionsForPose[poseID_16][AvatarPose.Idle][blinkTwice] = 0.0f;
			_expressionsForPose[poseID_16][AvatarPose.Idle][smile] = 1.0f;
			_expressionsForPose[poseID_16][AvatarPose.IdleNoHandAcc] = new Dictionary<string, float>();
			_expressionsForPose[poseID_16][AvatarPose.IdleNoHandAcc][laugh] = 1.0f;
			_expressionsForPose[poseID_16][AvatarPose.IdleNoHandAcc][smile] = 1.0f;
			_expressionsForPose[poseID_16][AvatarPose.Wave] = new Dictionary<string, float>();
			_expressionsForPose[poseID_16][AvatarPose.Wave][laugh] = 1.0f;
			_expressionsForPose[poseID_16][AvatarPose.Wave][smile] = 1.0f;
			_expressionsForPose[poseID_16][AvatarPose.LeftHandAcc] = new Dictionary<string, float>();
			_expressionsForPose[poseID_16][AvatarPose.LeftHandAcc][smile] = 1.0f;
			_expressionsForPose[poseID_16][AvatarPose.LeftHandAcc][laugh] = 1.0f;
			_expressionsForPose[poseID_16][AvatarPose.RightHandAcc] = new Dictionary<string, float>();
			_expressionsForPose[poseID_16][AvatarPose.RightHandAcc][smile] = 1.0f;
			_expressionsForPose[poseID_16][AvatarPose.RightHandAcc][laugh] = 1.0f;

			_expressionsForPose[poseID_17] = new Dictionary<AvatarPose, Dictionary<string, float>>();
			_expressionsForPose[poseID_17][AvatarPose.Idle] = new Dictionary<string, float>();
			_expressionsForPose[poseID_17][AvatarPose.Idle][blinkTwice] = 0.0f;
			_expressionsForPose[poseID_17][AvatarPose.Idle][smile] = 1.0f;
			_expressionsForPose[poseID_17][AvatarPose.IdleNoHandAcc] = new Dictionary<string, float>();
			_expressionsForPose[poseID_17][AvatarPose.IdleNoHandAcc][mad] = 1.0f;
			_expressionsForPose[poseID_17][AvatarPose.IdleNoHandAcc][smile] = 1.0f;
			_expressionsForPose[poseID_17][AvatarPose.Wave] = new Dictionary<string, float>();
			_expressionsForPose[poseID_17][AvatarPose.Wave][smile] = 1.0f;
			_expressionsForPose[poseID_17][AvatarPose.LeftHandAcc] = new Dictionary<string, float>();
			_expressionsForPose[poseID_17][AvatarPose.LeftHandAcc][surprised] = 1.0f;
			_expressionsForPose[poseID_17][AvatarPose.RightHandAcc] = new Dictionary<string, float>();
			_expressionsForPose[poseID_17][AvatarPose.RightHandAcc][surprised] = 1.0f;

			_expressionsForPose[poseID_18] = new Dictionary<AvatarPose, Dictionary<string, float>>();
			_expressionsForPose[poseID_18][AvatarPose.Idle] = new Dictionary<string, float>();
			_expressionsForPose[poseID_18][AvatarPose.Idle][blinkTwice] = 0.0f;
			_expressionsForPose[poseID_18][AvatarPose.Idle][smile] = 1.0f;
			_expressionsForPose[poseID_18][AvatarPose.IdleNoHandAcc] = new Dictionary<string, float>();
			_expressionsForPose[poseID_18][AvatarPose.IdleNoHandAcc][mad] = 1.0f;
			_expressionsForPose[poseID_18][AvatarPose.IdleNoHandAcc][smile] = 1.0f;
			_expressionsForPose[poseID_18][AvatarPose.Wave] = new Dictionary<string, float>();
			_expressionsForPose[poseID_18][AvatarPose.Wave][smile] = 1.0f;
			_expressionsForPose[poseID_18][AvatarPose.LeftHandAcc] = new Dictionary<string, float>();
			_expressionsForPose[poseID_18][AvatarPose.LeftHandAcc][surprised] = 1.0f;
			_expressionsForPose[poseID_18][AvatarPose.RightHandAcc] = new Dictionary<string, float>();
			_expressionsForPose[poseID_18][AvatarPose.RightHandAcc][surprised] = 1.0f;

			_expressionsForPose[poseID_19] = new Dictionary<AvatarPose, Dictionary<string, float>>();
			_expressionsForPose[poseID_19][AvatarPose.Idle] = new Dictionary<string, float>();
			// laughing is a separate key from laugh, so this head's animation must use that name.
			_expressionsForPose[poseID_19][AvatarPose.Idle][smile] = 1.0f;
			_expressionsForPose[poseID_19][AvatarPose.Idle][laughing] = 1.0f;
			_expressionsForPose[poseID_19][AvatarPose.IdleNoHandAcc] = new Dictionary<string, float>();
			_expressionsForPose[poseID_19][AvatarPose.IdleNoHandAcc][laughing] = 1.0f;
			_expressionsForPose[poseID_19][AvatarPose.IdleNoHandAcc][smile] = 1.0f;
			_expressionsForPose[poseID_19][AvatarPose.Wave] = new Dictionary<string, float>();
			_expressionsForPose[poseID_19][AvatarPose.Wave][smile] = 1.0f;
			_expressionsForPose[poseID_19][AvatarPose.Wave][laughing] = 1.0f;
			_expressionsForPose[poseID_19][AvatarPose.LeftHandAcc] = new Dictionary<string, float>();
			// impressed appears only for this head, in both hand poses.
			_expressionsForPose[poseID_19][AvatarPose.LeftHandAcc][impressed] = 1.0f;
			_expressionsForPose[poseID_19][AvatarPose.RightHandAcc] = new Dictionary<string, float>();
			_expressionsForPose[poseID_19][AvatarPose.RightHandAcc][impressed] = 1.0f;

			_expressionsForPose[poseID_20] = new Dictionary<AvatarPose, Dictionary<string, float>>();
			_expressionsForPose[poseID_20][AvatarPose.Idle] = new Dictionary<string, float>();
			_expressionsForPose[poseID_20][AvatarPose.Idle][blink] = 0.0f;
			_expressionsForPose[poseID_20][AvatarPose.IdleNoHandAcc] = new Dictionary<string, float>();
			_expressionsForPose[poseID_20][AvatarPose.IdleNoHandAcc][blink] = 0.0f;
			// complain appears only for this head.
			_expressionsForPose[poseID_20][AvatarPose.IdleNoHandAcc][complain] = 1.0f;
			_expressionsForPose[poseID_20][AvatarPose.Wave] = new Dictionary<string, float>();
			_expressionsForPose[poseID_20][AvatarPose.Wave][complain] = 1.0f;
			// 0.253 of, for example, 20 frames is round(5.06) = frame 5.
			_expressionsForPose[poseID_20][AvatarPose.Wave][surprised] = 0.253f;
			_expressionsForPose[poseID_20][AvatarPose.LeftHandAcc] = new Dictionary<string, float>();
			_expressionsForPose[poseID_20][AvatarPose.LeftHandAcc][surprised] = 0.253f;
			_expressionsForPose[poseID_20][AvatarPose.RightHandAcc] = new Dictionary<string, float>();
			_expressionsForPose[poseID_20][AvatarPose.RightHandAcc][surprised] = 0.253f;

			_expressionsForPose[poseID_21] = new Dictionary<AvatarPose, Dictionary<string, float>>();
			_expressionsForPose[poseID_21][AvatarPose.Idle] = new Dictionary<string, float>();
			_expressionsForPose[poseID_21][AvatarPose.Idle][laugh] = 0.0f;
			// 0.9 of 10 frames is frame 9, the same as 1.0 after clamping; with 30 frames it is
			// frame 27 rather than the last, 29.
			_expressionsForPose[poseID_21][AvatarPose.Idle][smile] = 0.9f;
			_expressionsForPose[poseID_21][AvatarPose.IdleNoHandAcc] = new Dictionary<string, float>();
			_expressionsForPose[poseID_21][AvatarPose.IdleNoHandAcc][laugh] = 1.0f;
			_expressionsForPose[poseID_21][AvatarPose.IdleNoHandAcc][smile] = 1.0f;
			_expressionsForPose[poseID_21][AvatarPose.Wave] = new Dictionary<string, float>();
			_expressionsForPose[poseID_21][AvatarPose.Wave][wink] = 1.0f;
			_expressionsForPose[poseID_21][AvatarPose.Wave][smile] = 0.9f;
			_expressionsForPose[poseID_21][AvatarPose.LeftHandAcc] = new Dictionary<string, float>();
			_expressionsForPose[poseID_21][AvatarPose.LeftHandAcc][surprised] = 1.0f;
			_expressionsForPose[poseID_21][AvatarPose.LeftHandAcc][laugh] = 1.0f;
			_expressionsForPose[poseID_21][AvatarPose.RightHandAcc] = new Dictionary<string, float>();
			// This block mixes spellings: surprised for LeftHandAcc, suprised for RightHandAcc.
			_expressionsForPose[poseID_21][AvatarPose.RightHandAcc][suprised] = 1.0f;
			_expressionsForPose[poseID_21][AvatarPose.RightHandAcc][laugh] = 1.0f;

			_expressionsForPose[poseID_22] = new Dictionary<AvatarPose, Dictionary<string, float>>();
			_expressionsForPose[poseID_22][AvatarPose.Idle] = new Dictionary<string, float>();
			_expressionsForPose[poseID_22][AvatarPose.Idle][laugh] = 0.0f;
			_expressionsForPose[poseID_22][AvatarPose.Idle][smile] = 0.9f;
			_expressionsForPose[poseID_22][AvatarPose.IdleNoHandAcc] = new Dictionary<string, float>();
			_expressionsForPose[poseID_22][AvatarPose.IdleNoHandAcc][laugh] = 1.0f;
			_expressionsForPose[poseID_22][AvatarPose.IdleNoHandAcc][smile] = 1.0f;
			_expressionsForPose[poseID_22][AvatarPose.Wave] = new Dictionary<string, float>();
			_expressionsForPose[poseID_22][AvatarPose.Wave][wink] = 1.0f;
			_expressionsForPose[poseID_22][AvatarPose.Wave][smile] = 0.9f;
			_expressionsForPose[poseID_22][AvatarPose.LeftHandAcc] = new Dictionary<string, float>();
			_expressionsForPose[poseID_22][AvatarPose.LeftHandAcc][surprised] = 1.0f;
			_expressionsForPose[poseID_22][AvatarPose.LeftHandAcc][laugh] = 1.0f;
			_expressionsForPose[poseID_22][AvatarPose.RightHandAcc] = new Dictionary<string, float>();
			_expressionsForPose[poseID_22][AvatarPose.RightHandAcc][suprised] = 1.0f;
			_expressionsForPose[poseID_22][AvatarPose.RightHandAcc][laugh] = 1.0f;

			_expressionsForPose[poseID_23] = new Dictionary<AvatarPose, Dictionary<string, float>>();
			_expressionsForPose[poseID_23][AvatarPose.Idle] = new Dictionary<string, float>();
			_expressionsForPose[poseID_23][AvatarPose.Idle][laugh] = 0.0f;
			_expressionsForPose[poseID_23][AvatarPose.Idle][smile] = 0.9f;
			_expressionsForPose[poseID_23][AvatarPose.IdleNoHandAcc] = new Dictionary<string, float>();
			_expressionsForPose[poseID_23][AvatarPose.IdleNoHandAcc][laugh] = 1.0f;
			_expressionsForPose[poseID_23][AvatarPose.IdleNoHandAcc][smile] = 1.0f;
			_expressionsForPose[poseID_23][AvatarPose.Wave] = new Dictionary<string, float>();
			_expressionsForPose[poseID_23][AvatarPose.Wave][wink] = 1.0f;
			_expressionsForPose[poseID_23][AvatarPose.Wave][smile] = 0.9f;
			_expressionsForPose[poseID_23][AvatarPose.LeftHandAcc] = new Dictionary<string, float>();
			_expressionsForPose[poseID_23][AvatarPose.LeftHandAcc][surprised] = 1.0f;
			_expressionsForPose[poseID_23][AvatarPose.LeftHandAcc][laugh] = 1.0f;
			_expressionsForPose[poseID_23][AvatarPose.RightHandAcc] = new Dictionary<string, float>();
			_expressionsForPose[poseID_23][AvatarPose.RightHandAcc][suprised] = 1.0f;
			_expressionsForPose[poseID_23][AvatarPose.RightHandAcc][laugh] = 1.0f;

			_expressionsForPose[poseID_24] = new Dictionary<AvatarPose, Dictionary<string, float>>();
			_expressionsForPose[poseID_24][AvatarPose.Idle] = new Dictionary<string, float>();
			_expressionsForPose[poseID_24][AvatarPose.Idle][laugh] = 0.0f;
			_expressionsForPose[poseID_24][AvatarPose.Idle][smile] = 0.9f;
			_expressionsForPose[poseID_24][AvatarPose.IdleNoHandAcc] = new Dictionary<string, float>();
			_expressionsForPose[poseID_24][AvatarPose.IdleNoHandAcc][laugh] = 1.0f;
			_expressionsForPose[poseID_24][AvatarPose.IdleNoHandAcc][smile] = 1.0f;
			_expressionsForPose[poseID_24][AvatarPose.Wave] = new Dictionary<string, float>();
			_expressionsForPose[poseID_24][AvatarPose.Wave][wink] = 1.0f;
			_expressionsForPose[poseID_24][AvatarPose.Wave][smile] = 0.9f;
			_expressionsForPose[poseID_24][AvatarPose.LeftHandAcc] = new Dictionary<string, float>();
			_expressionsForPose[poseID_24][AvatarPose.LeftHandAcc][surprised] = 1.0f;
			_expressionsForPose[poseID_24][AvatarPose.LeftHandAcc][laugh] = 1.0f;
			_expressionsForPose[poseID_24][AvatarPose.RightHandAcc] = new Dictionary<string, float>();
			_expressionsForPose[poseID_24][AvatarPose.RightHandAcc][suprised] = 1.0f;
			_expressionsForPose[poseID_24][AvatarPose.RightHandAcc][laugh] = 1.0f;
			
			
			
			// Shared entry for every non-minifigure whose theme is not "elves". It differs from
			// the Elves entry only in using suprised for LeftHandAcc.
			_expressionsForPose[poseID_Minidoll] = new Dictionary<AvatarPose, Dictionary<string, float>>();
			_expressionsForPose[poseID_Minidoll][AvatarPose.Idle] = new Dictionary<string, float>();
			_expressionsForPose[poseID_Minidoll][AvatarPose.Idle][laugh] = 0.0f;
			_expressionsForPose[poseID_Minidoll][AvatarPose.Idle][smile] = 0.9f;
			_expressionsForPose[poseID_Minidoll][AvatarPose.IdleNoHandAcc] = new Dictionary<string, float>();
			_expressionsForPose[poseID_Minidoll][AvatarPose.IdleNoHandAcc][laugh] = 1.0f;
			_expressionsForPose[poseID_Minidoll][AvatarPose.IdleNoHandAcc][smile] = 1.0f;
			_expressionsForPose[poseID_Minidoll][AvatarPose.Wave] = new Dictionary<string, float>();
			_expressionsForPose[poseID_Minidoll][AvatarPose.Wave][wink] = 1.0f;
			_expressionsForPose[poseID_Minidoll][AvatarPose.Wave][smile] = 0.9f;
			_expressionsForPose[poseID_Minidoll][AvatarPose.LeftHandAcc] = new Dictionary<string, float>();
			_expressionsForPose[poseID_Minidoll][AvatarPose.LeftHandAcc][suprised] = 1.0f;
			_expressionsForPose[poseID_Minidoll][AvatarPose.LeftHandAcc][laugh] = 1.0f;
			_expressionsForPose[poseID_Minidoll][AvatarPose.RightHandAcc] = new Dictionary<string, float>();
			_expressionsForPose[poseID_Minidoll][AvatarPose.RightHandAcc][suprised] = 1.0f;
			_expressionsForPose[poseID_Minidoll][AvatarPose.RightHandAcc][laugh] = 1.0f;

			// Entry for non-minifigures whose head theme equals "elves".
			_expressionsForPose[poseID_MinidollElves] = new Dictionary<AvatarPose, Dictionary<string, float>>();
			_expressionsForPose[poseID_MinidollElves][AvatarPose.Idle] = new Dictionary<string, float>();
			_expressionsForPose[poseID_MinidollElves][AvatarPose.Idle][laugh] = 0.0f;
			_expressionsForPose[poseID_MinidollElves][AvatarPose.Idle][smile] = 0.9f;
			_expressionsForPose[poseID_MinidollElves][AvatarPose.IdleNoHandAcc] = new Dictionary<string, float>();
			_expressionsForPose[poseID_MinidollElves][AvatarPose.IdleNoHandAcc][laugh] = 1.0f;
			_expressionsForPose[poseID_MinidollElves][AvatarPose.IdleNoHandAcc][smile] = 1.0f;
			_expressionsForPose[poseID_MinidollElves][AvatarPose.Wave] = new Dictionary<string, float>();
			_expressionsForPose[poseID_MinidollElves][AvatarPose.Wave][wink] = 1.0f;
			_expressionsForPose[poseID_MinidollElves][AvatarPose.Wave][smile] = 0.9f;
			_expressionsForPose[poseID_MinidollElves][AvatarPose.LeftHandAcc] = new Dictionary<string, float>();
			_expressionsForPose[poseID_MinidollElves][AvatarPose.LeftHandAcc][surprised] = 1.0f;
			_expressionsForPose[poseID_MinidollElves][AvatarPose.LeftHandAcc][laugh] = 1.0f;
			_expressionsForPose[poseID_MinidollElves][AvatarPose.RightHandAcc] = new Dictionary<string, float>();
			_expressionsForPose[poseID_MinidollElves][AvatarPose.RightHandAcc][suprised] = 1.0f;
			_expressionsForPose[poseID_MinidollElves][AvatarPose.RightHandAcc][laugh] = 1.0f;
		}

		/// <summary>
		/// Entries are processed in array order, so a later entry with the same poseID replaces an
		/// earlier one completely rather than merging with it.
		/// </summary>
		private void PopulateExpressionMap(AvatarPosesCollection collection) {
			for (int i=0; i<collection.avatarPoseDatas.Length; i++) {
				SetUpPose(collection.avatarPoseDatas[i]);
			}
		}

		/// <summary>
		/// Rebuilds one head key from scratch: all five pose dictionaries are created even when
		/// their lists are empty. An empty list leaves that pose with no candidates, which
		/// CreateRandomAvatarPose reports as a missing pose. Within one list a repeated action
		/// keeps the last weight.
		/// </summary>
		private void SetUpPose(AvatarPoseGeneratorData data) {
			_expressionsForPose[data.poseID] = new Dictionary<AvatarPose, Dictionary<string, float>>();
			_expressionsForPose[data.poseID][AvatarPose.Idle] = new Dictionary<string, float>();
			// Each item adds its action name with its weight, stored as given. A value outside 0
			// to 1 still lands on a valid frame through the clamp in CreateRandomAvatarPose; for
			// example 1.5 of 10 frames clamps to 9.
			for (int i=0; i<data.poseData_Idle.Count; i++) {
				_expressionsForPose[data.poseID][AvatarPose.Idle][data.poseData_Idle[i].action] = data.poseData_Idle[i].weight;
			}
			_expressionsForPose[data.poseID][AvatarPose.IdleNoHandAcc] = new Dictionary<string, float>();
			// Same copy as for Idle, feeding the pose chosen when the avatar has no hand
			// accessory.
			for (int i=0; i<data.poseData_IdleNoHandAcc.Count; i++) {
				_expressionsForPose[data.poseID][AvatarPose.IdleNoHandAcc][data.poseData_IdleNoHandAcc[i].action] = data.poseData_IdleNoHandAcc[i].weight;
			}
			_expressionsForPose[data.poseID][AvatarPose.Wave] = new Dictionary<string, float>();
			// Feeds Wave, which is only drawn for avatars with nothing on connection 0.
			for (int i=0; i<data.poseData_Wave.Count; i++) {
				_expressionsForPose[data.poseID][AvatarPose.Wave][data.poseData_Wave[i].action] = data.poseData_Wave[i].weight;
			}
			_expressionsForPose[data.poseID][AvatarPose.LeftHandAcc] = new Dictionary<string, float>();
			// Feeds LeftHandAcc, drawn when a hand accessory sits on a connection other than 0.
			for (int i=0; i<data.poseData_LeftHandAcc.Count; i++) {
				_expressionsForPose[data.poseID][AvatarPose.LeftHandAcc][data.poseData_LeftHandAcc[i].action] = data.poseData_LeftHandAcc[i].weight;
			}
			_expressionsForPose[data.poseID][AvatarPose.RightHandAcc] = new Dictionary<string, float>();
			// Feeds RightHandAcc, drawn when a hand accessory sits on connection 0.
			for (int i=0; i<data.poseData_RightHandAcc.Count; i++) {
				_expressionsForPose[data.poseID][AvatarPose.RightHandAcc][data.poseData_RightHandAcc[i].action] = data.poseData_RightHandAcc[i].weight;
			}
		}
	}
}
