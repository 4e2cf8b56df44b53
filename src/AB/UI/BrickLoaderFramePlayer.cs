using System;
using System.Collections;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.UI;

namespace LEGO.AB.UI
{
	/// <summary>
	/// Defines a class that enables a mesh or ui.image to play back a number of pre-prepared frames.
	/// </summary>
	public class BrickLoaderFramePlayer: MonoBehaviour
	{
		public Texture2D[]	loaderFrames;   	//!< An array of pre-prepared textures in sequence that can be played back like a traditional flipbook.
		public int 			targetFps;      	//!< The target Frames Per Second to play back the given texture sequence.

		private MeshRenderer    rend;    		//!<	Holds a reference to the MeshRenderer component.
		private RawImage        image;          //!<	Holds a reference to the ui.RawImage component.

		private void Awake()
		{
			rend = gameObject.GetComponent<MeshRenderer>();

			if (rend == null)
			{
				image = GetComponent<RawImage>();
			}
		}

		/// <summary>
		/// Raises the enable event.
		/// </summary>
		private void OnEnable()
		{
			// The int Range excludes its upper bound, so the start frame is never the last frame.
			// With fewer than two frames, Range(0,0) returns 0.
			int startFrame = UnityEngine.Random.Range(0, loaderFrames.Length - 1);

			// The coroutine is started by name so that StopCoroutine by name in OnDisable can stop
			// it.
			StartCoroutine("AnimationRoutine", startFrame);
		} //END OnEnable

		/// <summary>
		/// Raises the disable event.
		/// </summary>
		private void OnDisable()
		{
			StopCoroutine("AnimationRoutine");
		} //END OnDisable

        /// <summary>
        /// Animation coroutine.
        /// </summary>
        /// <returns>The routine.</returns>
        /// <param name="idx">Index.</param>
        private IEnumerator AnimationRoutine(int idx)
		{
			float frameTime = 1.0f / this.targetFps;
			float accumFrameTime = 0.0f;

			// The loop stops once it reaches the last index, shows that frame for one step, then
			// restarts from frame 0.
			while (idx < loaderFrames.Length-1)
			{
				if(accumFrameTime >= frameTime)
				{
					++idx;
					// Leftover time carries over, but at most one frame advances per rendered
					// frame, so a low frame rate plays the flipbook slower than targetFps.
					accumFrameTime -= frameTime;
				}

				if(rend != null)
				{
					// Reading .material creates a per-renderer material instance.
					rend.material.SetTexture("_MainTex", this.loaderFrames[idx]);	//	3D object
				}
				else
				{
					image.texture = this.loaderFrames[idx];		//	UI.RawImage
				}

				accumFrameTime += Time.deltaTime;
				yield return null;
			}

			// Each cycle starts a new coroutine instead of looping inside this one.
			if (loaderFrames.Length < 2)
			{
				yield break;
			}
			StartCoroutine("AnimationRoutine", 0);
		} //END AnimationRoutine
	} //END BrickLoaderFramePlayer
} //END namespace LEGO.AB.UI
