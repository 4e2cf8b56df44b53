/*
 * An info panel that shows the app version and an identifier built from the SKU, submodel, path
 * and step. It closes through its own button or through the shared back-button handler.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LEGO.DBIX.UI
{
	public class InformationPanel : MonoBehaviour
	{
		[SerializeField] GameObjectLink choosePathBackground;
		[SerializeField] Image informationPanelBackground;
		[SerializeField] TextMeshProUGUI skuText;
		[SerializeField] TextMeshProUGUI versionText;
		[SerializeField] Button backButton;

		public event OnExitHandler OnExitEvent;

		public delegate void OnExitHandler();

		void Awake()
		{
			backButton.onClick.AddListener(Close);
			versionText.text = $"{DbixApplication.Instance.AppVersion}";
		}
		
		void OnEnable()
		{
			informationPanelBackground.gameObject.SetActive(true);

			// Reuses the choose-path background's sprite and image type for this panel's
			// background.
			if (choosePathBackground.gameObject != null)
			{
				informationPanelBackground.sprite = choosePathBackground.gameObject.GetComponent<Image>().sprite;
				informationPanelBackground.type = choosePathBackground.gameObject.GetComponent<Image>().type;
			}
			
			var submodelText = DbixApplication.Instance.Submodel == null ? null : DbixApplication.Instance.Submodel.Index.ToString();
			var pathText = DbixApplication.Instance.BiPlayer == null || DbixApplication.Instance.BiPlayer.CurrentPathName == null ? null : DbixApplication.Instance.BiPlayer.CurrentPathIndex.ToString();
			var stepText = DbixApplication.Instance.BiPlayer == null ? null : DbixApplication.Instance.BiPlayer.CurrentStep.ToString();
			
			skuText.text = DbixApplication.Instance.SkuDraft.SkuId;
			if (submodelText != null) skuText.text += "-" + submodelText;
			// Path and step are added only when a path name is set. For example, SKU 1234,
			// submodel 2, path 1 and step 5 give 1234-2-1-5; without a submodel the result is
			// 1234-1-5.
			if (pathText != null) skuText.text += "-" + pathText + "-" + stepText;

			DbixApplication.Instance.DbixUI.BackButtonHandler.AddBackButtonAction(Close);
		}
		
		void OnDisable()
		{
			informationPanelBackground.gameObject.SetActive(false);
			DbixApplication.Instance.DbixUI.BackButtonHandler.RemoveBackButtonAction(Close);
		}

		void Close()
		{
			DbixApplication.Instance.AudioManager.PlayGenericClickSound();
			// Deactivating runs OnDisable, which unregisters from the back-button handler before
			// listeners hear of the exit.
			gameObject.SetActive(false);
			OnExitEvent?.Invoke();
		}
	}
}
