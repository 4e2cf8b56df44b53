/*
 * Scales this object once at Awake according to the screen. Each compound entry holds conditions
 * that must all hold. The first entry whose conditions pass multiplies the local scale by its
 * factor, and later entries are not checked. A condition compares the aspect ratio, resolution or
 * physical diagonal against its value as equal, greater or smaller.
 */
using System;
using LEGO.Base;
using UnityEngine;

namespace LEGO.DBIX.UI
{
	public class UIScaler : MonoBehaviour
    {
        public enum Predicate { EQUAL, GREATER, SMALLER };
        public enum Type { RESOLUTION, ASPECT_RATIO, PHYSICAL_SIZE };
        [Serializable]
        public class ScalerConditions
        {
            public Type type = default(Type);
            public Predicate predicate = default(Predicate);
            public Vector2 value = default(Vector2);
        }
        
        [Serializable]
        public class ScalerConditionsCompounded
        {
            public ScalerConditions[] compondedConditions = default(ScalerConditions[]);
            public float scale = default(float);
        }

        [SerializeField]
        private ScalerConditionsCompounded[] scalerConditionsCompounded = default(ScalerConditionsCompounded[]);

        /// <summary>
        /// Returns true only when every condition passes. A passing condition continues the loop,
        /// any other falls through to return false, and an empty array returns true. On a 1920 by
        /// 1080 screen the ratio is about 1.78, so ASPECT_RATIO GREATER 1.5 passes and SMALLER 1.5
        /// fails.
        /// </summary>
        private bool CheckConditions(ScalerConditions[] conditions)
        {
            for (int i = 0; i < conditions.Length; i++)
            {
                if (conditions[i].type == Type.ASPECT_RATIO)
                {
                    // Aspect ratio and physical size read only value.x; value.y plays no part for
                    // them.
                    float ratio = (float)Screen.width / (float)Screen.height;
                    if (conditions[i].predicate == Predicate.EQUAL && (ratio == conditions[i].value.x))
                    {
                        continue;
                    }
                    if (conditions[i].predicate == Predicate.GREATER && (ratio > conditions[i].value.x))
                    {
                        continue;
                    }
                    if (conditions[i].predicate == Predicate.SMALLER && (ratio < conditions[i].value.x))
                    {
                        continue;
                    }
                }
                if (conditions[i].type == Type.RESOLUTION)
                {
                    // Resolution checks both axes. GREATER (1280, 720) needs a width above 1280
                    // and a height above 720, so 1920 by 1080 passes and 1920 by 700 fails.
                    if (conditions[i].predicate == Predicate.EQUAL && (Screen.width == conditions[i].value.x) && Screen.height == conditions[i].value.y)
                    {
                        continue;
                    }
                    if (conditions[i].predicate == Predicate.GREATER && (Screen.width > conditions[i].value.x) && (Screen.height > conditions[i].value.y))
                    {
                        continue;
                    }
                    if (conditions[i].predicate == Predicate.SMALLER && (Screen.width < conditions[i].value.x) && (Screen.height < conditions[i].value.y))
                    {
                        continue;
                    }
                }
                if (conditions[i].type == Type.PHYSICAL_SIZE)
                {
                    // Compared in whatever unit Utils.GetPhysicalScreenDiagonalSize returns, with
                    // no conversion.
                    float diag = Utils.GetPhysicalScreenDiagonalSize();
                    if (conditions[i].predicate == Predicate.EQUAL && (diag == conditions[i].value.x))
                    {
                        continue;
                    }
                    if (conditions[i].predicate == Predicate.GREATER && (diag > conditions[i].value.x))
                    {
                        continue;
                    }
                    if (conditions[i].predicate == Predicate.SMALLER && (diag < conditions[i].value.x))
                    {
                        continue;
                    }
                }
                return false;
            }

            return true;
        }

        private void Awake()
        {
            for (int i = 0; i < scalerConditionsCompounded.Length; i++)
            {
                if (CheckConditions(scalerConditionsCompounded[i].compondedConditions))
                {
                    // Multiplies the existing scale rather than setting it, so a factor of 0.8 on
                    // a scale of 1.25 gives 1; the break leaves later matching entries unused.
                    transform.localScale *= scalerConditionsCompounded[i].scale;
                    break;
                }
            }
        }
    }
}
