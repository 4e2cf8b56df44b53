using UnityEngine;

using LEGO.AB;
using LEGO.Base;
using LEGO.AB.Model;
using Assets = LEGO.Base.Assets;
using System;
using Avatar = LEGO.AB.Model.Avatar;

namespace LEGO.AvatarBuilding
{
    // Usage:
    // 1) Add this Script to a dummy gameobject (DummyGameObject)
    // 2) Create a prefab for the avatar (AvatarPrefab). The script only needs a Gameobject contained in that prefab and the GameObject that holds it
    // 3) Add the avatarprefab to the the serialized "Avatar Gameobject" field of the DummyGameObject
    // 4) click on play and press C and check if in the Hierarchy your avatar got instantiated. See this Gameobject to disabled to clean up (remove if was made in editor)
    public class StaticAvatarMakerMain : MonoBehaviour 
    {
        [SerializeField]
        string _outfitXML;

        [SerializeField]
        AB.AvatarBuilder AB;

        /// <summary>
        /// Offline arguments: assets load from the filesystem, with no web backend, tutorial or
        /// sound.
        /// </summary>
        ABManager.ABArgs _args = new ABManager.ABArgs()
        {
            LoadMethod = Assets.LoadMethod.FILESYSTEM,
            Environment = WebBackend.NONE,
            Locale = "en-us",
            StatusBarHeight = 0.0f,
            NavigationBarHeight = 0.0f,
            EnableABTutorial = false,
            IsUserAPlayAccount = false,
            SoundEnabled = false,
        };

        bool _isSuccessInit = false;

        void Start()
        {
            AB.InitializeWithArgs(_args);
            // The provider is assigned before InitBuilderRoutine starts, so initialization uses
            // the static asset provider.
            AB.Provider = new AB.Providers.StaticMakerAssetProvider();
            AB.InitBuilderRoutine((initSuccess) =>
            {
                if (initSuccess)
                {
                    // The flag only ever becomes true. A failed init leaves it false, and each
                    // later C press logs an error instead of building.
                    _isSuccessInit |= initSuccess;
                }
            });
        }

        [SerializeField]
        private GameObject _userAvatarPrefab;

        /// <summary>
        /// Builds a figure from _outfitXML. onResult gets the rig object on success or null if the
        /// draft doesn't complete. When not initialized, onResult is never called.
        /// </summary>
        void ConstructAnimatedAvatar(Action<GameObject> onResult)
        {
            if (_isSuccessInit)
            {
                //Create outfit from hardcoded XML
                var newDraft = new OutfitDraft(AB.Provider, Guid.NewGuid().ToString(), _outfitXML);

                //Schedule Draft Construction
                RequestOperator.Instance.ScheduleSingle(newDraft, (status, entity) =>
                {
                    if (status == EntityStatus.Complete)
                    {
                        //Instantiate an avatar prefab and load the outfit onto it
                        GameObject avatar = Instantiate(_userAvatarPrefab);
                        Avatar avatarComp = SetupAvatarComponent(avatar, newDraft);
                        avatarComp.LoadOutfit(false);

                        //Create a copy of the finished rigged avatar
                        GameObject userAvatarObj = avatarComp.CreateRigGO(string.Empty, string.Empty);
                        // The rig copy is detached to the scene root and turned 180° about Y. The
                        // prefab instance it was built from is destroyed, so only the copy
                        // remains.
                        userAvatarObj.transform.parent = null;
                        userAvatarObj.transform.Rotate(Vector3.up * 180);

                        Destroy(avatarComp.gameObject);

                        onResult.Invoke(userAvatarObj);
                    }
                    else
                    {
                        onResult.Invoke(null);
                    }
                });
            }
            else
            {
                LEGOLogger.LogError<InvalidOperationException>("Cannot construct avatar on an uninitialized AvatarBuilder instance");
            }
        }

        /// <summary>
        /// Minifigure outfits get MinifigureAvatar and every other figure type gets MinidollAvatar.
        /// TorsoField is null if the host has no ConnectionField.
        /// </summary>
        public static Avatar SetupAvatarComponent(GameObject hostGO, OutfitDraft outfit)
        {   
            Avatar avatar;
            // Choose what kind of avatar
            if (outfit.FigureType == AvatarType.Minifigure)
            {
                avatar = hostGO.AddComponent<LEGO.AB.Model.MinifigureAvatar>();
            }
            else
            {
                avatar = hostGO.AddComponent<LEGO.AB.Model.MinidollAvatar>();
            }
            avatar.TorsoField = hostGO.GetComponent<LEGO.AB.Model.ConnectionField>();
            avatar.Outfit = outfit;
            return avatar;
        }

        void Update()
        {
            if (Input.GetKeyDown(KeyCode.C))
            {
                ConstructAnimatedAvatar((obj) =>
                {
                    // A built avatar is left in the scene. Only failure is reported.
                    if (obj == null)
                    {
                        LEGOLogger.LogWarning("Couldn't construct avatar");
                    }
                });
            }
        }
	}
}
