/*
 * Connects a host application to the avatar builder scene. The constructor registers the instance
 * as the builder's Main, so AvatarBuilder.Instance must already exist when it runs. Initialize
 * loads the builder scene and then drives startup in a fixed order: arguments, scene dependencies,
 * base data, user data, and finally Show. After that, the builder calls the forwarding methods in
 * the region below, and each one passes the call to the matching event that the host subscribes
 * to.
 */
using LEGO.Base;
using LEGO.Base.Assets;
using System;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace LEGO.AB
{
	/// <summary>
	/// Every forwarding method here returns early, or returns null, when no handler is attached, so
	/// the builder can run without a host listening.
	/// </summary>
	public class ABManager : IMainAB
	{
		/// <summary>
		/// The three string-returning delegates let the host supply XML or item-list text. If
		/// several handlers are attached, C# returns only the last handler's result.
		/// </summary>
		public delegate string GetABConfigurationXmlHandler();
		public delegate string GetABConnectomeXmlHandler();
		public delegate string GetABItemListHandler();
		public delegate void OnABWardrobeReady();
		public delegate void OnSetProfileOutfitImageURLHandler(string imagePath);
		public delegate void OnFinishedABTutorialHandler();
		public delegate void OnABExitHandler();
		public delegate void OnABSharedAvatarHandler();
		public delegate void OnTrackCustomHandler(string action, string value);
		public delegate void OnTrackNavigationHandler(string trackState); // By Track State we mean the current screen affected by the navigation action
		public delegate void SendRESTRequestHandler(string guid, string url, string requestType, string postData);

		public event GetABConfigurationXmlHandler GetABConfigurationXmlEvent;
		public event GetABConnectomeXmlHandler GetABConnectomeXmlEvent;
		public event GetABItemListHandler GetABItemListEvent;
		public event OnABExitHandler OnABExitEvent;
		public event OnABWardrobeReady OnWardrobeReadyEvent;
		public event OnSetProfileOutfitImageURLHandler OnSetProfileOutfitImageURLEvent;
		public event OnFinishedABTutorialHandler OnFinishedABTutorialEvent;
		public event OnABSharedAvatarHandler OnABSharedAvatarEvent;
		public event OnTrackCustomHandler OnTrackCustomEvent;
		public event OnTrackNavigationHandler OnTrackNavigationEvent;
		public event SendRESTRequestHandler SendRESTRequestEvent;

		public class ABArgs
		{
			public Base.Assets.LoadMethod LoadMethod;
			public Base.WebBackend Environment;
			public string Locale;
			public float StatusBarHeight;
			public float NavigationBarHeight;
			public bool IsUserAPlayAccount;
			public bool SoundEnabled;
			public bool EnableABTutorial;
			public bool EnableABGhostTutorial;
		}

		public ABManager()
		{
			AvatarBuilder.Instance.Main = this;
		}

		/// <summary>
		/// The loading screen stays visible until the scene finishes loading. Single mode replaces
		/// the scenes that are already loaded. Each later step runs only if the previous one
		/// reported success. A false result ends the chain silently, because the failure popup has
		/// already been shown by the builder.
		/// </summary>
		public void Initialize(ABArgs args, GameObject loadingScreen)
		{
			loadingScreen.SetActive(true);
			var scene_handle = SceneManager.LoadSceneAsync(Scenes.SCENE_AB_MAIN, LoadSceneMode.Single);
			scene_handle.completed += (AsyncOperation op) =>
			{
				loadingScreen.SetActive(false);
				// This must come before SetupDependencies and InitBuilderRoutine, because it
				// creates the provider, the startup-entity slots and the stored sound setting that
				// they read.
				AvatarBuilder.Instance.InitializeWithArgs(args);
				AvatarBuilder.Instance.SetupDependencies();
				AvatarBuilder.Instance.InitBuilderRoutine((initSuccess) =>
				{
					if (initSuccess == true)
					{
						AvatarBuilder.Instance.OnUserLogIn((loginSuccess) =>
						{
							if (loginSuccess)
							{
								AvatarBuilder.Instance.Show();
							}
						});
					}
				});
			};
		}

		#region ABCallsHandlers

		public string GetABConfigurationXml()
		{
			// Gives null when no handler is attached; InitBuilderRoutine passes that value
			// straight to the provider.
			return GetABConfigurationXmlEvent == null ? null : GetABConfigurationXmlEvent();
		}

		public string GetABConnectomeXml()
		{
			return GetABConnectomeXmlEvent == null ? null : GetABConnectomeXmlEvent();
		}

		public string GetABItemList()
		{
			return GetABItemListEvent == null ? null : GetABItemListEvent();
		}

		public void OnWardrobeReady()
		{
			if (OnWardrobeReadyEvent == null)
				return;

			OnWardrobeReadyEvent();
		}

		public void OnSetProfileOutfitImageURL(string imagePath)
		{
			if (OnSetProfileOutfitImageURLEvent == null)
				return;

			OnSetProfileOutfitImageURLEvent(imagePath);
		}

		public void OnFinishedABTutorial()
		{
			if (OnFinishedABTutorialEvent == null)
				return;

			OnFinishedABTutorialEvent();
		}

		public void OnABSharedAvatar()
		{
			if (OnABSharedAvatarEvent == null)
				return;

			OnABSharedAvatarEvent();
		}

		public void OnTrackCustom(string action, string value)
		{
			if (OnTrackCustomEvent == null)
				return;

			OnTrackCustomEvent(action, value);
		}

		public void OnTrackNavigation(string trackState)
		{
			if (OnTrackNavigationEvent == null)
				return;

			OnTrackNavigationEvent(trackState);
		}

		public void OnABExit()
		{
			if (OnABExitEvent == null)
				return;

			OnABExitEvent();
		}

		public void SendRESTRequest(string guid, string url, string requestType, string postData)
		{
			if (SendRESTRequestEvent == null)
				return;

			SendRESTRequestEvent(guid, url, requestType, postData);
		}

		#endregion
	}
}
