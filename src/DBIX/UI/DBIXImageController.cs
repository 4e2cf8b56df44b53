using UnityEngine;
using UnityEngine.UI;

//----------------------------------
//  This class passes on a collision between two objects and the image in the DBIX menu
//  this is used in the tapbuilder
//----------------------------------
namespace LEGO.DBIX.UI
{
	public class DBIXImageController : MonoBehaviour 
	{
		//----------------------------------
		//  The collider is adjusted to match the image size
		//----------------------------------
        void Awake()
        {
            // Needs a BoxCollider2D and an Image on the same object; the collider takes the image
            // rect size once at wake and does not follow later resizes.
            BoxCollider2D collider = GetComponent<BoxCollider2D>();
            collider.size = GetComponent<Image>().rectTransform.rect.size;
        }

		//----------------------------------
        //  When a collider enters the trigger area on the screen, this is detected and the event is fired
        //----------------------------------
        public delegate void CollisionHandler();
        public event CollisionHandler CollisionEvent;
        private void OnCollisionEnter2D(Collision2D collision)
        {
            // With no subscribers the event is null, so the check keeps a collision from throwing.
            if (CollisionEvent != null)
            {
                CollisionEvent();
            }
        }
	}
}
