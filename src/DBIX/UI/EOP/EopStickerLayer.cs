/*
 * Builds the label shown next to a sticker brick in the preview: a background sized to the brick
 * bounds, a framing sprite, and the sticker number placed to its right on a padded backing. The
 * label is tilted by the camera angle, and vertical sizes are divided by the sine of (90 - angle)
 * to offset the foreshortening. Setup also lifts the brick parent by the margin and exposes the
 * label's right edge for layout.
 */
using LEGO.Base.Model;
using TMPro;
using UnityEngine;
using LEGO.DBIX.Model;

namespace LEGO.DBIX.UI.EOP
{
    public class EopStickerLayer : MonoBehaviour
    {
        [SerializeField] private SpriteRenderer bgSprite;
        [SerializeField] private SpriteRenderer bgFrameSprite;
        [SerializeField] private SpriteRenderer flipSprite;
        [SerializeField] private SpriteRenderer numberBg;
        [SerializeField] private TextMeshPro stickerNumber;

        private readonly float margin = 0.04f;

        private StepBrick stepBrick;

        public Vector3 StickerLabelExtraPadding { get; private set; }

        /// <summary>
        /// The brick's draft must be a StickerDraft: the as-cast gives null otherwise and reading
        /// StickerNumber then throws. Reparenting keeps the world position.
        /// </summary>
        public void Setup(StepBrickEop stepBrickEop, float cameraAngle, float fontSize)
        {
            stepBrick = stepBrickEop.StepBrick;
            Bounds brickBounds = stepBrick.BrickBounds;

            transform.SetParent(stepBrickEop.BrickParent, true);

            stickerNumber.fontSize = fontSize;
            stickerNumber.text = (stepBrick.BrickDraft as StickerDraft).StickerNumber;
            stickerNumber.ForceMeshUpdate();

            // Example: font size 4 gives padding 0.5. At a 60-degree camera angle, sin(30°) = 0.5,
            // so the number height is doubled before padding is added.
            float padding = fontSize / 8;
            float numberHeight = stickerNumber.bounds.size.y / Mathf.Sin((90 - cameraAngle) * Mathf.Deg2Rad);
            numberBg.size = new Vector2(stickerNumber.bounds.size.x + padding * 2, numberHeight + padding * 2);

            // Rotate black bg
            transform.Rotate(Vector3.right, cameraAngle);
            transform.position = new Vector3(
                brickBounds.center.x + brickBounds.extents.x, brickBounds.center.y + brickBounds.extents.y,
                brickBounds.center.z + brickBounds.extents.z);

            float marginWidth = margin;
            float height = brickBounds.size.y / Mathf.Sin((90 - cameraAngle) * Mathf.Deg2Rad);
            Vector2 spriteSize = new Vector2(brickBounds.size.x + marginWidth * 2, height + marginWidth * 2);

            bgSprite.size = spriteSize;
            bgFrameSprite.size = spriteSize;

            // offset
            bgSprite.transform.position = brickBounds.center;
            // The number is moved right from the background centre by half the background width,
            // half its own width and the padding, so it sits just past the background's right
            // edge.
            Vector3 backgroundSpriteMiddlePoint = bgSprite.transform.position;

            backgroundSpriteMiddlePoint.x += bgSprite.bounds.extents.x +
                                             stickerNumber.bounds.extents.x + padding;
            stickerNumber.transform.position = backgroundSpriteMiddlePoint;

            // Only local z is changed: background at 0.1, number at -0.05 and flip sprite at -0.1,
            // which fixes their depth order along the tilted axis.
            bgSprite.transform.localPosition = new Vector3(bgSprite.transform.localPosition.x,
                bgSprite.transform.localPosition.y, 0.1f);
            flipSprite.transform.localPosition = new Vector3(flipSprite.transform.localPosition.x,
                flipSprite.transform.localPosition.y, -0.1f);
            stickerNumber.transform.localPosition = new Vector3(stickerNumber.transform.localPosition.x,
                stickerNumber.transform.localPosition.y, -0.05f);

            transform.parent.localPosition = new Vector3(transform.parent.localPosition.x,
                transform.parent.localPosition.y + marginWidth, transform.parent.localPosition.z);

            // The x value is the right edge of the number plus one padding, at the number's height
            // and depth.
            StickerLabelExtraPadding = new Vector3(
                backgroundSpriteMiddlePoint.x + stickerNumber.bounds.extents.x + padding,
                backgroundSpriteMiddlePoint.y, backgroundSpriteMiddlePoint.z);
        }

        /// <summary>
        /// Draws the sticker number's text bounds in blue in the editor, then restores the previous
        /// gizmo colour.
        /// </summary>
        private void OnDrawGizmos()
        {
            var defaultColor = Gizmos.color;
            Gizmos.color = Color.blue;
            Gizmos.DrawWireCube(stickerNumber.transform.position + stickerNumber.bounds.center,
                stickerNumber.bounds.size);
            Gizmos.color = defaultColor;
        }
    }
}
