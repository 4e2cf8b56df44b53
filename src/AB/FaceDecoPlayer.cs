/*
 * Plays randomly timed face-texture animations on a MeshRenderer. Init must run first;
 * SetFacialExpression then loads the texture map, parses the XML recipe into timing per
 * expression, and builds a frame sequence and a chance entry for each expression present in both.
 * Each chance grows by chancePerSec per second and is rolled about once a second in Update, which
 * starts AnimationRoutine to swap _MainTex frame by frame. _animating blocks a second animation
 * until the first ends. Disabling or destroying stops the routine and restores the base texture.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using LEGO.AB.Model;
using LEGO.Base;
using UnityEngine;

namespace LEGO.AB
{
	public class FaceDecoPlayer : MonoBehaviour
	{
		public class FaceAnimationEntry
		{
			// the sequence of textures
			public Texture2D[] sequence;

			// animation timing
			public float waitTimeOnMiddle = 0f;
			public float waitFrame;
			public bool sampleReverse;
			public float chancePerSec = 0.1f;
			public float targetFPS = 25f;
		}

		public class AnimChanceEntry
		{
			public string animName;
			public float currentValue;
		}

		private Dictionary<string, List<Texture2D>> _inputMap;

		private Dictionary<string, FaceAnimationEntry> _animationEntries;
		private List<AnimChanceEntry> _animChanceEntries;

		private readonly float _tickLength = 1f;
		private float _prevTime;
		private Texture2D _baseTex2D;
		private static int mainTexID = Shader.PropertyToID("_MainTex");

		private bool _animating;

		protected MeshRenderer rend;

		public bool MainTexAsBaseTex;

		private void Update()
		{
			if (Time.time - _prevTime > _tickLength)
			{
				foreach (AnimChanceEntry entry in _animChanceEntries)
				{
					// Next(0, 10) / 10 gives 0.0 to 0.9 in steps of 0.1, so a chance of 0.3 passes
					// on four of ten rolls. The started routine sets _animating before its first
					// yield, so the remaining entries in this loop are skipped.
					if (!_animating && new System.Random().Next(0, 10) / 10f <= entry.currentValue)
					{
						StartCoroutine(AnimationRoutine(_animationEntries[entry.animName]));
						entry.currentValue = 0f;
					}
				}
				_prevTime = Time.time;
			}

			foreach (var entry in _animChanceEntries)
			{
				// Chances grow every frame and are capped at 1; with chancePerSec 0.1, a value
				// reset to 0 reaches 0.5 after five seconds.
				entry.currentValue = Mathf.Clamp01(entry.currentValue + _animationEntries[entry.animName].chancePerSec * Time.deltaTime);
			}
		}

		private void OnDisable()
		{
			// Stopping the routine skips its own reset of the flag, so the flag is cleared here.
			_animating = false;
			StopResetBaseTex();
		}

		private void OnDestroy()
		{
			StopResetBaseTex();
		}

		public void Init()
		{
			_animChanceEntries = new List<AnimChanceEntry>();
			rend = GetComponent<MeshRenderer>();
		}

		public void SetFacialExpression(FaceItemDraft faceDraft)
		{
			if (faceDraft.ExpressionAsset.ExpressionRecipe != null)
			{
				_inputMap = new Dictionary<string, List<Texture2D>>(faceDraft.GetExpressionMap());
				// The base texture is the first texture of the first list the map yields. It is
				// frame 0 of every sequence and is the texture restored when an animation stops.
				_baseTex2D = _inputMap.First().Value.First();

				// AddChanceEntries needs the entries parsed here, plus the map and base texture
				// set above. With no recipe, the earlier state is kept.
				ReadRecipe(faceDraft.ExpressionAsset.ExpressionRecipe);
				AddChanceEntries();
			}
		}

		/// <summary>
		/// Uses the base texture, so SetFacialExpression should have run first.
		/// </summary>
		public Material SetupFaceMaterial(float specTerm = -1)
		{
			Material matOverride = EquippedItem.SetupDecorationMaterial(_baseTex2D, specTerm);
			rend.material = matOverride;
			return matOverride;
		}

		/// <summary>
		/// Reads each named Expression under the ExpressionRecipe root. Unnamed ones are skipped,
		/// missing or unparsable child values keep their defaults, and a repeated name replaces the
		/// earlier entry.
		/// </summary>
		void ReadRecipe(string recipe)
		{
			XmlDocument xmlDoc = recipe.GetXmlDocument();

			// animation can contain more keys than input map
			// we will sort it out later
			_animationEntries = new Dictionary<string, FaceAnimationEntry>();
			XmlNode parentNode = xmlDoc.SelectSingleNode("ExpressionRecipe");

			XmlNodeList expressions = parentNode.SelectNodes("Expression");

			// iterate all expressions
			foreach (XmlNode expression in expressions)
			{
				XmlAttribute aName = expression.Attributes["name"];
				if (aName != null)
				{
					var entry = new FaceAnimationEntry();
					string eName = aName.Value;

					XmlNode chanceNode = expression.SelectSingleNode("ChancePerSec");
					if (chanceNode != null)
					{
						// The number is parsed with the invariant culture, so a point is the
						// decimal separator on every machine.
						if (float.TryParse(chanceNode.InnerText, NumberStyles.Float, CultureInfo.InvariantCulture, out var chance))
						{
							entry.chancePerSec = chance;
						}
					}

					// reverse?
					XmlNode reverseNode = expression.SelectSingleNode("SampleReverse");
					if (reverseNode != null)
					{
						entry.sampleReverse = reverseNode.InnerText.ConvertStringToBool();
					}

					// wait time
					XmlNode waitNode = expression.SelectSingleNode("WaitTimeOnMiddle");
					if (waitNode != null)
					{
						if (float.TryParse(waitNode.InnerText, NumberStyles.Float, CultureInfo.InvariantCulture, out var wait))
						{
							entry.waitTimeOnMiddle = wait;
						}
					}

					// wait target frame
					XmlNode waitFrameNode = expression.SelectSingleNode("WaitFrame");
					if (waitFrameNode != null)
					{
						if (float.TryParse(waitFrameNode.InnerText, NumberStyles.Float, CultureInfo.InvariantCulture, out var wframe))
						{
							entry.waitFrame = wframe;
						}
					}

					// target fps
					XmlNode fpsNode = expression.SelectSingleNode("TargetFPS");
					if (fpsNode != null)
					{
						if (float.TryParse(fpsNode.InnerText, NumberStyles.Float, CultureInfo.InvariantCulture, out var fps))
						{
							entry.targetFPS = fps;
						}
					}


					_animationEntries[eName] = entry;
				}
			}
		}

		/// <summary>
		/// Only recipe names that also exist in the texture map get a sequence and a chance entry,
		/// each starting at 0.3. Entries from an earlier expression are cleared first.
		/// </summary>
		void AddChanceEntries()
		{
			_animChanceEntries.Clear();
			foreach (var keyPair in _animationEntries)
			{
				if (_inputMap.ContainsKey(keyPair.Key))
				{
					// populate the sequence
					keyPair.Value.sequence = PopulateFrameArray(keyPair.Key, keyPair.Value.sampleReverse);
					_animChanceEntries.Add(new AnimChanceEntry() { animName = keyPair.Key, currentValue = 0.3f });
				}
			}

		}

		Texture2D[] PopulateFrameArray(string name, bool sampleReverse)
		{
			List<Texture2D> frames = new List<Texture2D>();
			frames.Add(_baseTex2D);
			frames.AddRange(_inputMap[name]);

			Texture2D[] sequence = null;
			if (sampleReverse)
			{
				// 2n - 1: forward and back again,
				// the last frame is not duplicated
				sequence = new Texture2D[(frames.Count * 2) - 1];
				for (int i = 0; i < sequence.Length; i++)
				{
					// PingPong(i, n - 1) folds the index back: with base, A and B, i = 0..4 gives
					// 0, 1, 2, 1, 0, so the frames are base, A, B, A, base.
					sequence[i] = frames[(int)Mathf.PingPong(i, frames.Count - 1)];
				}
			}
			else
			{
				sequence = new Texture2D[frames.Count];
				for (int i = 0; i < sequence.Length; i++)
				{
					sequence[i] = frames[i];
				}
			}

			return sequence;
		}

		private IEnumerator AnimationRoutine(FaceAnimationEntry animation)
		{
			// calculate targetted frame time
			float frameTime = 1f / animation.targetFPS;

			float accumFrameTime = 0f;
			int idx = 0;
			_animating = true;
			// The loop ends once the last index has been shown for one rendered frame.
			while (idx < animation.sequence.Length - 1)
			{
				// wait at the mid frame, if the "wait" value is > 0
				if (animation.waitTimeOnMiddle > 0 && (idx + 1) == Mathf.CeilToInt(animation.sequence.Length * animation.waitFrame))
				{
					yield return new WaitForSeconds(animation.waitTimeOnMiddle);
					idx++;
					accumFrameTime = 0f;
				}

				// account for delta time and earlier time inaccuracies
				if (accumFrameTime >= frameTime)
				{
					idx++;
					// Subtracting rather than zeroing carries the surplus into the next frame; at
					// most one frame advances per update.
					accumFrameTime -= frameTime;
				}

				// rend.material gives this renderer its own material instance, so only this face
				// changes.
				rend.material.SetTexture("_MainTex", animation.sequence[idx]);
				// increment the accumulated frame time
				accumFrameTime += Time.deltaTime;

				// add a yield return at the end
				yield return null;
			}
			_animating = false;
		}

		void StopResetBaseTex()
		{
			StopAllCoroutines();
			rend.material.SetTexture(mainTexID, _baseTex2D);
		}
	}
}
