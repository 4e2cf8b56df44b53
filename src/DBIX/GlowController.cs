using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using LEGO.DBIX.Model;
using LEGO.DBIX.UI;

namespace LEGO.DBIX
{
	/// <summary>
	/// Draws a pulsing outline around the current step's bricks, with a hue picked to stand out
	/// from the colors used in the loaded path.
	/// </summary>
	public class GlowController : MonoBehaviour
	{
		#region [UNITY EDITOR VALUES] 
		[SerializeField]
		private Color GlowStartColor = Color.green;
		[SerializeField]
		private Color GlowEndColor = Color.red;
		[SerializeField, Range(1, 8)]
		private int BaseThickness = 1;
		[SerializeField, Range(0, 1)]
		private float MaxIntensity = 1;
		[SerializeField, Range(0, 4)]
		private float _pulseSpeed = 1.5f;

		// old way of computing glow outline colors (toggled by number 1)
		[SerializeField]
		private bool useOldOutlineColors;
		// flag used to decide whether to use the background color as part of the hue calculation
		[SerializeField]
		private bool useBackgroundColor;
		#endregion

		[SerializeField]
		private bool useIndividualOutlines = true;
		[SerializeField]
		private Color backgroundColor = new Color(0.82f, 0.92f, 0.99f, 1f);

		private float _intensity;
		private float _sign = 1;

		private CommandBuffer _commandBuffer;
		private GlowComposite _glowComposite;

		private Material _stencilMat;
		private Material _glowMat;
		private Material _modulateMat;
		private Material _dilateMaterial;

		private Vector2 _texelSize;

		private BiPlayer _biPlayer;
		private StepCamera stepCam;

		private float _screenRatioFactor;
		private float _baseLine;
		private int _halfW;
		private int _halfH;
		private List<StepBrick> _glowableObjects = new List<StepBrick>();
		private List<ColorData> colorList;
		private TransparencySortMode cameraSortMode;

		private float grayGlowHue = 0.33f;  // 0.33 green, 0.5 cyan, 0 red, 0.83 grey
		private float grayHue = 0.83f;
		private Color glowColor = Color.green;
		private Color glowColor2 = Color.grey;

		/// <summary>
		/// Comparison function for sorting arrays of floats.
		/// </summary>
		private static Comparison<float> hueComparison;

		/// <summary>
		/// Initialize the resources and the command buffer.
		/// </summary>
		void Awake()
		{
			_glowMat = new Material(Shader.Find(Base.Constants.SN_GLOW_CMD));
			_dilateMaterial = new Material(Shader.Find(Base.Constants.SN_DILATE));
			_stencilMat = new Material(Shader.Find(Base.Constants.SN_GLOW_STENCIL));
			_modulateMat = new Material(Shader.Find(Base.Constants.SN_GLOW_MODULATE));

			_intensity = MaxIntensity;

			_commandBuffer = new CommandBuffer();
			_commandBuffer.name = "Glowing Objects Buffer";
			_glowComposite = GetComponent<GlowComposite>();

			// The dilate passes run at half resolution. For example, a width of 1920 gives 960 and
			// a texel size of about 0.00104.
			_halfW = Screen.width >> 1;
			_halfH = Screen.height >> 1;
			_texelSize = new Vector2(1.0f / _halfW, 1.0f / _halfH);

			ComputeGrayHue();

			// Stays disabled until Init, because Update rebuilds the command buffer and needs the
			// player and step camera.
			this.enabled = false;
		}

		// determine an appropriate hue for glowing 
		private void ComputeGrayHue()
		{
			// find a glow hue that is light lavender
			for (int i = 0; i < 360; i++)
			{
				// The test uses the next degree (i + 1) but stores i, so the hue kept is one
				// degree below the first hue whose luma is above 0.5.
				float h = (i + 1) / 360.0f;
				Color glowC = Color.HSVToRGB(h, 1, 1);
				float glowL = ColorData.GetLuma(glowC);
				if (glowL > 0.5f)
				{
					grayGlowHue = i / 360.0f;
					break;
				}
			}

			// find a gray hue of light brick
			float gh = grayGlowHue + 0.5f; // cyan-ish
			// Wraps into [0, 1]. For example, 0.7 + 0.5 = 1.2 becomes 0.2.
			grayHue = gh - Mathf.Floor(gh); // real hue is in range [0, 1]
		}

		/// <summary>
		/// Initial operations carried when all the objects are created (before the first update).
		/// </summary>
		void Start()
		{
			// Outline thickness scales with screen width, so the outline keeps the same look at
			// any resolution.
			_screenRatioFactor = _halfW / Base.Constants.BASE_WIDTH_FOR_OUTLINE;
			_baseLine = BaseThickness * _screenRatioFactor;

			var camera = GetComponent<Camera>();
			
			cameraSortMode = camera.transparencySortMode;
			// The original sort mode is kept so that ToggleSorting can restore it.
			camera.transparencySortMode = TransparencySortMode.Perspective;
		}

		/// <summary>
		/// Initialization of the glow controller.
		/// </summary>
		public void Init(BiPlayer biPlayer, StepCamera stepCamera)
		{
			this.enabled = true;
			_biPlayer = biPlayer;
			stepCam = stepCamera;
			// The buffer runs before image effects, so GlowComposite can blend the dilated result
			// afterwards.
			DbixApplication.Instance.StepCamera.Camera.AddCommandBuffer(CameraEvent.BeforeImageEffects, _commandBuffer);
			DbixApplication.Instance.OnExitBiPlayer += CleanUp;

			_biPlayer.OnPreStep += OnPreStep;
			_biPlayer.OnPostStep += OnPostStep;
		}

		/// <summary>
		///  Toggle on/off all glow effects
		/// </summary>
		public void ToggleVisible(bool visible)
		{
			this.enabled = visible;

			// also turn off glow compositing
			_glowComposite.enabled = visible;
		}
		
		/// <summary>
		/// Update various parameters of the glow.
		/// </summary>
		void Update()
		{
			_intensity += _pulseSpeed * Time.deltaTime * _sign;

			// Intensity bounces between 0 and MaxIntensity. On overshoot it is clamped and the
			// direction flips, which makes the pulse.
			if (_intensity > MaxIntensity || _intensity < 0)
			{
				_intensity = _intensity > MaxIntensity ? MaxIntensity : 0;
				_sign = -_sign;
			}

			// The buffer is rebuilt every frame because intensity, the glowing bricks and the zoom
			// thickness can all change.
			RebuildCommandBuffer();
		}

		/// <summary>
		/// Response to the OnPreStep controller event.
		/// </summary>
		void OnPreStep()
		{
			var swBricks = _biPlayer.GetBricksInStepSubbuilds(null);
			foreach (var brick in swBricks)
			{
				brick.ToggleFlashing(false);
			}

			// Stencils from the previous step are cleared before the list is emptied, otherwise
			// old bricks would keep their selection stencil.
			foreach (var brick in _glowableObjects)
			{
				brick.ToggleSelectionStencil(false);
			}
			_glowableObjects.Clear();
		}

		/// <summary>
		/// Response to the OnPostStep controller event.
		/// </summary>
		void OnPostStep()
		{
			var bricks = _biPlayer.GetBricksInStep();
			var swBricks = _biPlayer.GetBricksInStepSubbuilds(null);

			foreach (var brick in swBricks)
			{
				brick.ToggleFlashing(true);
			}

			// End-of-page steps for minibuilds, and steps marked not to show, get flashing but no
			// outline.
			if (_biPlayer.IsMinibuildEopStep(_biPlayer.CurrentStep) ||
			 _biPlayer.IsDontShowEopStep(_biPlayer.CurrentStep))
				return;

			foreach (var brick in bricks)
			{
				_glowableObjects.Add(brick);
				brick.ToggleSelectionStencil(true);
			}
		}

		/// <summary>
		/// Response to the path loaded event.
		/// </summary>
		public void OnPathLoaded(List<StepBrick> bricksList)
		{
			colorList = new List<ColorData>();
			ComputeGlowColors(bricksList);
		}

		private void ClearColors()
		{
			if (colorList == null)
				colorList = new List<ColorData>();
		}

		/// <summary>
		/// Compares color values
		/// </summary>
		public bool CompareColors(Color c1, Color c2)
		{
			float dist = Vector4.Distance(c1, c2);
			return (dist < 0.001f);
		}

		private void AddColor(Color c)
		{
			// find exact color. If not found, add it
			int index = colorList.FindIndex(x => CompareColors(x.color, c));
			if (index < 0)
			{
				colorList.Add(new ColorData(c));
			}
		}

		private float GetBestHue()
		{
			// With no colors the hue defaults to green (0.33).
			if (colorList.Count == 0)
				return 0.33f;

			// build a list of only the hues and amounts
			List<float> hues = new List<float>();
			foreach (var colorData in colorList)
			{
				// only add hue if has color
				if (colorData.sat > 0.1f)
				{
					hues.Add(colorData.hue);
				}
			}

			// if there are only gray colors, then return the gray hue of the brick
			if (hues.Count == 0)
			{
				return grayGlowHue;
			}

			// sort array based on hue
			hues.Sort(delegate (float x, float y) {
				return x.CompareTo(y);
			});

			// compute the intervals between all hues
			float[] hueDeltas = new float[hues.Count];
			for (int i = 0; i < hues.Count; i++)
			{
				float hue0 = hues[i];
				// The last gap wraps around the hue circle. For example, hues 0.1 and 0.8 give
				// gaps of 0.7 and 0.3.
				float hue1 = (i == hues.Count - 1) ? (hues[0] + 1) : hues[i + 1];
				hueDeltas[i] = hue1 - hue0;
			}

			// to find the biggest hue delta
			int maxIndex = -1;
			float maxDelta = 0;
			for (int i = 0; i < hueDeltas.Length; i++)
			{
				// The strict comparison keeps the first of several equal gaps. At least one gap is
				// always above 0, because the wrapped gap adds 1.
				if (hueDeltas[i] > maxDelta)
				{
					maxDelta = hueDeltas[i];
					maxIndex = i;
				}
			}

			// The result is the middle of the largest empty hue gap, which is the hue farthest
			// from every brick color. Continuing the example, 0.1 + 0.35 = 0.45.
			float bestHue = (hues[maxIndex] + hueDeltas[maxIndex] * 0.5f);
			float adjustedHue = bestHue - Mathf.Floor(bestHue);

			return adjustedHue;
		}

		/// <summary>
		/// Determine gradient glow color values based on colors in the path
		/// </summary>
		private void ComputeGlowColors(List<StepBrick> brickList)
		{
			ClearColors();						// array of all colors in the brick list
			
			// find all the colors of this step
			for (int i = 0; i < brickList.Count; i++)
			{
				if (brickList[i].Renderers != null)
				{
					foreach (Renderer r in brickList[i].Renderers)
					{
						AddColor(r.material.color);
					}
				}
			}

			// include the background color when determining hue to use
			if (useBackgroundColor)
			{
				ColorData backColor = new ColorData(backgroundColor);
				// Only the background's hue is used, at full saturation and value, so that a pale
				// background still blocks its hue.
				Color tempColor = ColorData.MakeColor(backColor.hue, 1);
				AddColor(tempColor);
			}

			float bestGradientHue = GetBestHue();

			// set color to new brightness
			glowColor = ColorData.MakeColor(bestGradientHue, 1);
			glowColor = AdjustColor(glowColor);
			glowColor2 = ColorData.MakeColor(bestGradientHue, 0.5f);
		}

		/// <summary>
		/// Increase the color luminance if it is too dark against its background
		/// </summary>
		private Color AdjustColor(Color c)
		{
			ColorData c1 = new ColorData(c);
			ColorData cg = new ColorData(Color.green);
			float greenLum = cg.lum;

			// lighten bright glow color from new green to white
			if (c1.lum < greenLum)
			{
				// The color is blended toward white just enough to bring its luma up to that of
				// pure green. For example, luma 0.21 against 0.72 gives a mix of 0.51 / 0.79 ≈
				// 0.65.
				float mix = (greenLum - c1.lum) / (1 - c1.lum);
				return Vector4.Lerp(c, Color.white, mix);
			}

			// color is bright enough
			return c;
		}

		/// <summary>
		/// Clean up on app exit.
		/// </summary>
		private void CleanUp()
		{
			DbixApplication.Instance.OnExitBiPlayer -= CleanUp;
			_biPlayer.OnPostStep -= OnPostStep;
			_biPlayer.OnPreStep-= OnPreStep;
			DbixApplication.Instance.StepCamera.Camera.RemoveCommandBuffer(CameraEvent.BeforeImageEffects, _commandBuffer);
			_glowableObjects.Clear();
		}

		/// <summary>
		/// Computes at runtime the prepass color number for the given index.
		/// </summary>
		private Color GetPrepassColor(int idx)
		{
			if (idx == 0)
			{
				return Color.white;
			}
			// Indices cycle through six non-white colors. Each block of six halves the channel
			// step, so the outlines of neighbouring bricks differ. For example, idx 1 gives (1, 1,
			// 0) and idx 7 gives (1, 1, 0.5).
			int factor = (idx - 1) / 6;
			int val = ((idx - 1) % 6) + 1;
			
			float step = 1 / Mathf.Pow(2, factor);

			float rChannel = 1 - ((val & 4) == 4 ? step : 0);
			float gChannel = 1 - ((val & 2) == 2 ? step : 0);
			float bChannel = 1 - ((val & 1) == 1 ? step : 0);

			return new Color(rChannel, gChannel, bChannel, 1);
		}

		/// <summary>
		/// Called via application key press or command line
		/// </summary>
		public void ToggleOutlineColors()
		{
			useOldOutlineColors = !useOldOutlineColors;
		}

		/// <summary>
		/// Called via application key press or command line
		/// </summary>
		public void ToggleSorting(bool isOn)
		{
			var camera = GetComponent<Camera>();
			camera.transparencySortMode = isOn ? TransparencySortMode.Perspective : cameraSortMode;
		}

		/// <summary>
		/// Formats Command Buffer and draw calls for the glow effect.
		/// </summary>
		private void RebuildCommandBuffer()
		{
			_commandBuffer.Clear();

			// create screen-sized stencil
			_commandBuffer.GetTemporaryRT(Base.Constants.SHADER_GLOW_STENCIL_TX, Screen.width, Screen.height, 0, FilterMode.Bilinear, RenderTextureFormat.ARGB32);
			// The render target keeps the camera's depth and stencil, so the stencil written here
			// can be tested in later passes.
			_commandBuffer.SetRenderTarget(Base.Constants.SHADER_GLOW_STENCIL_TX, BuiltinRenderTextureType.CameraTarget);
			_commandBuffer.ClearRenderTarget(false, true, Color.clear);

			// create a stencil for the far background plane (shader draws in 0x08), including outside brick regular stencil (shear)
			_commandBuffer.DrawRenderer(GetComponent<CameraBackground>().backgroundRenderer, _stencilMat);

			// pre-pass: render objects with a glow material to a separate RT
			// we need this to a separate pass to be able to render the outline with a single blur
			// otherwise we get artifacts (double glow) from the overlap of multiple objects
			_commandBuffer.GetTemporaryRT(Base.Constants.SHADER_GLOW_PRE_PASS2_TX, Screen.width, Screen.height, 0, FilterMode.Bilinear, RenderTextureFormat.ARGB32);
			_commandBuffer.SetRenderTarget(Base.Constants.SHADER_GLOW_PRE_PASS2_TX, BuiltinRenderTextureType.CameraTarget);
			_commandBuffer.ClearRenderTarget(false, true, Color.clear);

			if (useOldOutlineColors)
			{
				_commandBuffer.SetGlobalColor(Base.Constants.SHADER_GLOW_START, GlowStartColor);
				_commandBuffer.SetGlobalColor(Base.Constants.SHADER_GLOW_END, GlowEndColor);
			}
			else
			{
				_commandBuffer.SetGlobalColor(Base.Constants.SHADER_GLOW_START, glowColor);
				_commandBuffer.SetGlobalColor(Base.Constants.SHADER_GLOW_END, glowColor2);
			}
			
			_commandBuffer.SetGlobalFloat(Base.Constants.SHADER_INTENSITY, _intensity);

			for (int i = 0; i < _glowableObjects.Count; ++i)
			{
				if (useIndividualOutlines)
				{
					_commandBuffer.SetGlobalColor(Base.Constants.SHADER_GLOW_PREPASS_COLOR, GetPrepassColor(i));
				}
				else
				{
					_commandBuffer.SetGlobalColor(Base.Constants.SHADER_GLOW_PREPASS_COLOR, Color.white);
				}
				if (_glowableObjects[i].Renderers != null)
				{
					foreach (var r in _glowableObjects[i].Renderers)
					{
						if (r.gameObject.activeInHierarchy)
						{
							_commandBuffer.DrawRenderer(r, _glowMat);
						}
					}
				}
			}

			_commandBuffer.GetTemporaryRT(Base.Constants.SHADER_GLOW_PRE_PASS_TX, Screen.width, Screen.height, 0, FilterMode.Bilinear, RenderTextureFormat.ARGB32);
			// The modulate blit copies the prepass into a second texture, which then feeds the
			// half-resolution dilate.
			_commandBuffer.Blit(Base.Constants.SHADER_GLOW_PRE_PASS2_TX, Base.Constants.SHADER_GLOW_PRE_PASS_TX, _modulateMat);

			_commandBuffer.GetTemporaryRT(Base.Constants.SHADER_GLOW_DILATE_TX, _halfW, _halfH, 0, FilterMode.Bilinear);
			_commandBuffer.GetTemporaryRT(Base.Constants.SHADER_GLOW_TEMP_TX, _halfW, _halfH, 0, FilterMode.Bilinear);
			_commandBuffer.Blit(Base.Constants.SHADER_GLOW_PRE_PASS_TX, Base.Constants.SHADER_GLOW_DILATE_TX);
			_commandBuffer.SetGlobalVector(Base.Constants.SHADER_TEXEL_SIZE, _texelSize);

			int thickness = CalculateZoomThickness();
			
			// camera step cam is missing - just skip all the glow setups
			if (thickness < 0)
				return;

			for (int i = 0; i < thickness; ++i)
			{
				// Each iteration runs two dilate passes, ping-ponging between the two
				// half-resolution textures, and always ends in the dilate texture.
				_commandBuffer.Blit(Base.Constants.SHADER_GLOW_DILATE_TX, Base.Constants.SHADER_GLOW_TEMP_TX, _dilateMaterial, 0);
				_commandBuffer.Blit(Base.Constants.SHADER_GLOW_TEMP_TX, Base.Constants.SHADER_GLOW_DILATE_TX, _dilateMaterial, 1);
			}
		}

		/// <summary>
		/// Calculates the number of blits for the current camera zoom.
		/// </summary>
		private int CalculateZoomThickness()
		{
			if (stepCam.CameraInfo == null)
				return -1;

			var distanceZoomFactor =  stepCam.CameraInfo.Distance / stepCam.FocusPointDistance;
			// Integer division halves the count after rounding up, because each loop iteration
			// does two passes. For example, a value of 5.2 gives 6 / 2 = 3.
			return Mathf.CeilToInt(_baseLine * distanceZoomFactor) / 2;
		}

		private class ColorData
		{
			public Color color;
			public float  hue;
			public float  lum;
			public float  sat;

			/// <summary>
			/// C'tor for color struct
			/// </summary>
			public ColorData(Color _c)
			{
				this.color = _c;
				this.hue = 0;
				this.lum = 0;
				this.sat = 0;

				// The value component is discarded. Luma is computed separately with fixed
				// weights.
				Color.RGBToHSV(color, out hue, out sat, out float value);
				this.lum = GetLuma(color);
			}

			/// <summary>
			/// get standard luma
			/// </summary>
			public static float GetLuma(Color color)
			{
				// These weights sum to 1, so luma stays in [0, 1] for colors in range.
				float rw = 0.21f;
				float gw = 0.72f;
				float bw = 0.07f;

				float luma = color.r * rw + color.g * gw + color.b * bw;

				return luma;
			}

			/// <summary>
			/// Generate a Color object from only h and l
			/// </summary>
			public static Color MakeColor(float h, float l)
			{
				Color returnColor = Color.HSVToRGB(h, 1, l);
				return returnColor;
			}
		}
	}
}
