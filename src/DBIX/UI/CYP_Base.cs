using LEGO.DBIX.Model;
using UnityEngine;

//----------------------------------
//  This class is inherited by CYP_FirstTimeOldUser / CYP_NewUser / CYP_ReturningUser
//  The purpose is only so that all 3 paths can register themselves in the ChooseYourPathLink
//  and only this is referenced
//----------------------------------
namespace LEGO.DBIX.UI
{
	public abstract class CYP_Base : MonoBehaviour 
	{
		[SerializeField] private ChooseYourPathLink chooseYourPathLink;
        
        //----------------------------------
        //  This function is defined in cinherited classes
        //  Determines what the CYP does when it is started
        //----------------------------------
        public abstract void InitializeWithSku(SkuDraft skuDraft);
        
        //----------------------------------
        //  This function will determine what happens when we dismiss the BI
        //----------------------------------
        public abstract void ReturnFromBI();

        //----------------------------------
        //  Registers this path as the current one in the link
        //----------------------------------
        protected virtual void Awake()
        {
            // The link holds one path at a time, so whichever path wakes last becomes the one the
            // UI notifies; a missing link reference throws here.
            chooseYourPathLink.chooseYourPath = this;
        }
	}
}
