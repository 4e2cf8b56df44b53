using UnityEngine;
using System.Collections.Generic;

#if ((!UNITY_IPHONE && !UNITY_ANDROID) || UNITY_EDITOR)
#else
#endif

namespace LEGO.Base
{
	/// <summary>
	/// Constants Class, it holds all constant values in this library
	/// </summary>
	public static class Constants
    {
        public static readonly int SHADER_COLOR = Shader.PropertyToID("_Color");
        public static readonly int SHADER_MAIN_TEX = Shader.PropertyToID("_MainTex");
        public static readonly int SHADER_BUMP_MAP = Shader.PropertyToID("_BumpMap");
        public static readonly int SHADER_PAINT_MAP = Shader.PropertyToID("_PaintMap");
        public static readonly int SHADER_NOISE_SIZE = Shader.PropertyToID("_NoiseSizeCoeff");
        public static readonly int SHADER_NOISE_DENSITY = Shader.PropertyToID("_NoiseDensity");
        public static readonly int SHADER_EMISSION_COLOR = Shader.PropertyToID("_EmissionColor");
        public static readonly int SHADER_GLOSSINESS = Shader.PropertyToID("_Glossiness");
        public static readonly int SHADER_SPECULAR_HIGHLIGHTS = Shader.PropertyToID("_SpecularHighlights");
        public static readonly int SHADER_OFFSET = Shader.PropertyToID("_Offset");
        public static readonly int SHADER_MODE = Shader.PropertyToID("_Mode");
        public static readonly int SHADER_SRC_BLEND = Shader.PropertyToID("_SrcBlend");
        public static readonly int SHADER_DST_BLEND = Shader.PropertyToID("_DstBlend");
        public static readonly int SHADER_Z_WRITE = Shader.PropertyToID("_ZWrite");
        public static readonly int SHADER_STENCIL_MASK = Shader.PropertyToID("_Stencil");
        public static readonly int SHADER_STENCIL_OP = Shader.PropertyToID("_StencilOp");
        public static readonly int SHADER_STENCIL_COMP = Shader.PropertyToID("_StencilComp");
        public static readonly int SHADER_INTENSITY = Shader.PropertyToID("_Intensity");
        public static readonly int SHADER_GLOW_PRE_PASS_TX = Shader.PropertyToID("_GlowPrePassTex");
        public static readonly int SHADER_GLOW_PRE_PASS2_TX = Shader.PropertyToID("_GlowPrePass2Tex");
        public static readonly int SHADER_GLOW_DILATE_TX = Shader.PropertyToID("_GlowDilateTex");
        public static readonly int SHADER_GLOW_TEMP_TX = Shader.PropertyToID("_TempTex0");
        public static readonly int SHADER_GLOW_STENCIL_TX = Shader.PropertyToID("_StencilTex");
        public static readonly int SHADER_TEXEL_SIZE = Shader.PropertyToID("_TexelSize");
        public static readonly int SHADER_GLOW_START = Shader.PropertyToID("_GlowStartColor");
        public static readonly int SHADER_GLOW_END = Shader.PropertyToID("_GlowEndColor");
        public static readonly int SHADER_GLOW_PREPASS_COLOR = Shader.PropertyToID("_GlowPrepassColor");
        public static readonly int SHADER_FOIL_COLOR = Shader.PropertyToID("_FoilColor");

        public static readonly string SN_STANDARD_BI = "StandardSpecularBI";
        public static readonly string SN_GHOST_STANDARD = "GhostStandard";
        public static readonly string SN_DEPTH = "DepthOnly";
        public static readonly string SN_GLITTER = "GlitterModified";
        public static readonly string SN_DILATE = "Hidden/Dilate";
        public static readonly string SN_GLOW_CMD = "Hidden/GlowCmdShader";
        public static readonly string SN_GLOW_COMPOSITE = "Hidden/GlowComposite";
        public static readonly string SN_GLOW_STENCIL = "Hidden/GlowStencil";
        public static readonly string SN_GLOW_MODULATE = "Hidden/GlowModulate";

        public static readonly string SN_DECORATION = "DecorationSurface";
        public static readonly string SN_STICKER_BACKFACE = "Custom/Backface";
        

        public static readonly string KW_NORMALMAP = "_NORMALMAP";
        public static readonly string KW_GLITTER = "_GLITTER";
        public static readonly string KW_EMISSION = "_EMISSION";
        public static readonly string KW_ALPHATEST_ON = "_ALPHATEST_ON";
        public static readonly string KW_ALPHABLEND_ON = "_ALPHABLEND_ON";
        public static readonly string KW_ALPHAPREMULTIPLY_ON = "_ALPHAPREMULTIPLY_ON";
        public static readonly string KW_SPECULARHIGHLIGHTS_OFF = "_SPECULARHIGHLIGHTS_OFF";
        public static readonly string KW_GLOSSYREFLECTIONS_OFF = "_GLOSSYREFLECTIONS_OFF";
        public static readonly string KW_FOIL_EFFECT = "FOIL_EFFECT";
        public static readonly string KW_COLOR_ON_BOTH_SIDES = "COLOR_ON_BOTH_SIDES";

        // bundle manifest (in the authored bundles specified by Platform)
        public static readonly string MP_SHARED = "shared";
        public static readonly string MP_DECORATION = "decoration_";
        public static readonly string MP_PAINT = "_paint_";
        public static readonly string MP_SHELL = "_shell";
        public static readonly string MP_KNOBS = "knobs";
        public static readonly string MP_TUBES_PINS = "tubespins";
        public static readonly string MP_SURFACE = "_surface_";
        public static readonly string MP_FLASHING = "_flashing";
        public static readonly string MP_STENCIL = "_stencil";
        public static readonly string MP_GHOST = "_ghost";
        public static readonly string MP_BAG = "_bag";

        public static readonly string SKELETON_NAME = "Rig/Skeleton";

        public static readonly List<string> COMMON_PARTS_NAMES = new List<string>()
        {
            "Knobs", "Pins", "Tubes"
        };

	    public static readonly float N_GHOST_ALPHA = 0.25f;
        public static readonly float BASE_WIDTH_FOR_OUTLINE = 640;
        public static readonly float SELECTION_STENCIL_ID = 1;

        public static readonly string INTERNET_LOST_POPUP_NAME = "InternetLossPanel";
        public static readonly string LXFML_DATA_DAMAGED = "BrokenLXFMLDataPanel";
        public static readonly string UPGRADE_LEGO_LIFE = "UpgradeLEGOLifePanel";
    }
}
