using System;
using System.Collections.Generic;
using UnityEngine;
using LEGO.Base;
using LEGO.Base.Assets;

namespace LEGO.DBIX
{
    /// <summary>
    /// Builds analytics state strings and custom events and passes them to subscribers, and
    /// collects missing or faulty content ids to send as one packed message.
    /// </summary>
    public class Tracking : LEGO.Base.ITracking {

        #region ADOBE STATES

        private enum ONE_TIME_EVENTS {
            BIG_SCREEN_EOP,
            GHOST_VIEW_TOGGLE,
            SOUND_TOGGLE,
            SLIDER_USED,
            EOP_CLICKED,
            INFO_SCREEN,
        }

        private const string STATE_DBIX = "dbix";
        private const string STATE_MODEL_SELECTION = "dbix:modelselection";
        private const string STATE_FIST_STEP = "dbix:stepview";
        private const string STATE_BUILD_FINISHED_PATH = "dbix:buildcompletepath";
        private const string STATE_BUILD_FINISHED_MODEL = "dbix:buildcompletemodel";
        private const string STATE_INFO_SCREEN = "dbix:infoscreen";
        private const string STATE_RESET_MODEL_PATH = "dbix:resetpath";
        private const string STATE_RESET_MODEL = "dbix:resetmodel";
        private const string STATE_CONNECTION_ERROR = "dbix:connectionerror";

        // Keys: "productNumber", "modelName", "pathName", "exitPoint", "stepNumber", "stepsNumber"
        private const string CUSTOM_EXIT_STEP = "dbix:stepviewclosed";
        // Keys: "productNumber", "modelName", "pathName", "stepNumber"
        private const string CUSTOM_RESUME_BUILDING = "dbix:stepviewresume";
        // Keys: "productNumber", "modelName", "pathName", "stepNumber", "state"
        private const string CUSTOM_TOGGLE_EOP_BIGSCREEN = "dbix:eopSet";
        // Keys: "productNumber", "modelName", "pathName", "stepNumber", "state"
        private const string CUSTOM_TOGGLE_SOUNT_EFFECT = "dbix:SoundEffectsSet";
        // Keys: "productNumber", "modelName", "pathName", "stepNumber", "state"
        private const string CUSTOM_TOGGLE_GHOST_VIEW = "dbix:GhostViewSet";
        // Keys: "productNumber", "modelName", "pathName", "stepNumber", "state"
        private const string CUSTOM_SLIDER_USED = "dbix:sliderWasUsed";
        // Keys: "productNumber", "modelName", "pathName", "stepNumber"
        private const string CUSTOM_SMALL_EOP_CLICKED = "dbix:smallEopWasClicked";
        // Keys: "productNumber", "modelName", "pathName", "debugMessage"
        private const string CUSTOM_ASSET_MISSING = "dbix:brickfilemissing";

        // Keys: "productNumber", "modelName", "pathName", "debugMessage"
        private const string CUSTOM_ASSET_WRONG = "dbix:contentfaulty";

        private const string DEBUG_ERROR_TAG = "_errors,";
        /// <summary>
        /// Each id is packed only if it, plus a letter and a comma, keeps the message within this
        /// length.
        /// </summary>
        private const int DICTIONARY_LIMIT = 240; //Limited to 255
        #endregion

        #region Singleton Logic
        /// <summary>
        /// Singleton Instance of Tracking
        /// </summary>
        public static Tracking Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new Tracking();
                }
                return instance;
            }
        }
        private static Tracking instance = null;
        #endregion
        /// <summary>
        /// Constructor. Not used externally.
        /// </summary>
        private Tracking()
        {
        }

        #region Events
        /// <summary>
        /// Nothing is sent when no handler is attached to these events.
        /// </summary>
        public delegate void StateTracked(string state);
        public event StateTracked OnStateTracked;
        /// <summary>
        /// keys and values are parallel arrays; each value belongs to the key at the same index.
        /// </summary>
        public delegate void CustomTracked(string state, string[] keys, string[] values);
        public event CustomTracked OnCustomTracked;
        #endregion

        #region One-Time Events

        /// <summary>
        /// Resets the data for one-time flag tracking
        /// </summary>
        public void ResetOneTimeFlags() {
            // Clears every bit, so each one-time event can be sent once more.
            _one_time_flags = 0;
        }
        /// <summary>
        /// Prevents one-time flags from tracking events
        /// </summary>
        public void BlockOneTimeFlags() {
            // Sets bits 0 to 30, which marks every one-time event as already sent as long as the
            // enum has fewer than 31 members.
            _one_time_flags = int.MaxValue;
        }

        #endregion

        #region Data Issue Tracking

        public enum DATA_ISSUES_TYPE
        {
            BRICK,
            DECORATION,
            STICKERS,
            LXFML_DATA,
            CUSTOM
        }

        //Error Lists to track
        private List<string> missingBricks = new List<string>();
        private List<string> missingDecos = new List<string>();
        private List<string> missingStickers = new List<string>();
        private List<string> missingLXFMLData = new List<string>();
        private List<string> missingCustomMessages = new List<string>();

        private List<string> wrongBricks = new List<string>();
        private List<string> wrongDecos = new List<string>();
        private List<string> wrongStickers = new List<string>();
        private List<string> wrongLXFMLData = new List<string>();
        private List<string> wrongCustomMessages = new List<string>();

        #endregion

        #region Semantics

        private void TrackState(string state)
        {
            if(OnStateTracked != null)
            {
                OnStateTracked(state);
            }
        }

        private void TrackCustom(string state, string[] keys, string[] values)
        {
            if(OnCustomTracked != null)
            {
                OnCustomTracked(state, keys, values);
            }
        }

        #endregion

        #region StateTracking

        public void TrackStateModelSelectionScreen(string productNumber)
        {
            // Parts are joined with colons, so product "60000" gives "dbix:60000".
            TrackState(STATE_DBIX + ":" + productNumber);
        }

        public void TrackStateModelPathSelectionScreen(string productNumber, string modelName)
        {
            TrackState(STATE_MODEL_SELECTION + ":" + productNumber + ":" + modelName);
        }

        public void TrackStateFirstStep(string productNumber, string modelName, string pathName, int stepCount)
        {
            TrackState(STATE_FIST_STEP + ":" + productNumber + ":" + modelName + ":" + pathName + ":" + stepCount);
        }

        public void TrackStateBuildCompletePath(string productNumber, string modelName, string pathName, int stepCount)
        {
            TrackState(STATE_BUILD_FINISHED_PATH + ":" + productNumber + ":" + modelName + ":" + pathName + ":" + stepCount);
        }

        public void TrackStateBuildCompleteModel(string productNumber, string modelName)
        {
            TrackState(STATE_BUILD_FINISHED_MODEL + ":" + productNumber + ":" + modelName);
        }

        public void TrackStateResetModelPathProgression(string productNumber, string modelName, string pathName)
        {
            TrackState(STATE_RESET_MODEL_PATH + ":" + productNumber + ":" + modelName + ":" + pathName);
        }

        public void TrackStateResetModelProgression(string productNumber, string modelName)
        {
            TrackState(STATE_RESET_MODEL + ":" + productNumber + ":" + modelName);
        }

        public void TrackStateInfoScreen()
        {
            if(!HasTriggered(ONE_TIME_EVENTS.INFO_SCREEN))
            {
                TrackState(STATE_INFO_SCREEN);

                FlagTrigger(ONE_TIME_EVENTS.INFO_SCREEN);
            }
        }

        public void TrackStateMissingInternetConnection(string productNumber, string modelName)
        {
            // An empty model name drops that segment from the state string.
            if(modelName != string.Empty)
                TrackState(STATE_CONNECTION_ERROR + ":" + productNumber + ":" + modelName);
            else
                TrackState(STATE_CONNECTION_ERROR + ":" + productNumber);
        }

        #endregion

        #region CustomTracking

        public void TrackCustomExitStep(string productNumber, string modelName, string pathName, int stepNumber, int stepCount)
        {
            TrackCustom(CUSTOM_EXIT_STEP, new string[] { "productNumber", "modelName", "pathName", "stepNumber",  "stepsNumber"},
                new string[] { productNumber, modelName, pathName, stepNumber.ToString(), stepCount.ToString()});
        }

        public void TrackCustomResumeBuilding(string productNumber, string modelName, string pathName, int stepNumber)
        {
            TrackCustom(CUSTOM_RESUME_BUILDING, new string[] { "productNumber", "modelName", "pathName", "stepNumber"},
                new string[] { productNumber, modelName, pathName, stepNumber.ToString() });
        }

        public void TrackCustomBigScreenEOP(string productNumber, string modelName, string pathName, int stepNumber, bool state)
        {
            if(!HasTriggered(ONE_TIME_EVENTS.BIG_SCREEN_EOP))
            {
                // State is sent lower-cased, as "true" or "false".
                TrackCustom(CUSTOM_TOGGLE_EOP_BIGSCREEN, new string[] { "productNumber", "modelName", "pathName", "stepNumber", "state" },
                    new string[] { productNumber, modelName, pathName, stepNumber.ToString(), state.ToString().ToLower() });

                FlagTrigger(ONE_TIME_EVENTS.BIG_SCREEN_EOP);
            }
        }

        public void TrackCustomSoundEffect(string productNumber, string modelName, string pathName, int stepNumber, bool state)
        {
            if (!HasTriggered(ONE_TIME_EVENTS.SOUND_TOGGLE)) {
                TrackCustom(CUSTOM_TOGGLE_SOUNT_EFFECT, new string[] { "productNumber", "modelName", "pathName", "stepNumber", "state" },
                    new string[] { productNumber, modelName, pathName, stepNumber.ToString(), state.ToString().ToLower() });

                FlagTrigger(ONE_TIME_EVENTS.SOUND_TOGGLE);
            }
        }

        public void TrackCustomGhostView(string productNumber, string modelName, string pathName, int stepNumber, bool state)
        {
            if (!HasTriggered(ONE_TIME_EVENTS.GHOST_VIEW_TOGGLE)) {
                TrackCustom(CUSTOM_TOGGLE_GHOST_VIEW, new string[] { "productNumber", "modelName", "pathName", "stepNumber", "state" },
                    new string[] { productNumber, modelName, pathName, stepNumber.ToString(), state.ToString().ToLower() });

                FlagTrigger(ONE_TIME_EVENTS.GHOST_VIEW_TOGGLE);
            }
        }

        public void TrackCustomSliderWasUsed(string productNumber, string modelName, string pathName, int stepNumber)
        {
            if (!HasTriggered(ONE_TIME_EVENTS.SLIDER_USED)) {
                TrackCustom(CUSTOM_SLIDER_USED, new string[] { "productNumber", "modelName", "pathName", "stepNumber" },
                    new string[] { productNumber, modelName, pathName, stepNumber.ToString() });

                FlagTrigger(ONE_TIME_EVENTS.SLIDER_USED);
            }
        }

        public void TrackCustomSmallEopClicked(string productNumber, string modelName, string pathName, int stepNumber)
        {
            if (!HasTriggered(ONE_TIME_EVENTS.EOP_CLICKED)) {
                TrackCustom(CUSTOM_SMALL_EOP_CLICKED, new string[] { "productNumber", "modelName", "pathName", "stepNumber" },
                    new string[] { productNumber, modelName, pathName, stepNumber.ToString() });

                FlagTrigger(ONE_TIME_EVENTS.EOP_CLICKED);
            }
        }

        /// <summary>
        /// Track all the assets that were missing by pathname. The built list is cleared after tracking
        /// </summary>
        /// <param name="productNumber">Product that had the error</param>
        /// <param name="modelName">Model that had the error</param>
        /// <param name="pathName">Path that had the error</param>
        public void TrackCustomMissingAsset(string productNumber, string modelName, string pathName)
        {
            // Only the four asset lists are checked; custom messages alone send nothing and stay
            // stored until a send or clear.
            if (missingBricks.Count == 0 && missingDecos.Count == 0 && missingStickers.Count == 0 && missingLXFMLData.Count == 0) return;

            // Stored errors are cleared only after the event is sent, so they pile up over calls
            // that return early.
            TrackCustom(CUSTOM_ASSET_MISSING, new string[] { "productNumber", "modelName", "pathName", "debugMessage" },
                new string[] { productNumber, modelName, pathName, PackAssetIssues(missingCustomMessages, missingBricks, missingDecos, missingStickers, missingLXFMLData) });

            //Reset stored errors
            ClearMissing();
        }

        /// <summary>
        /// Track all the assets that had issues with their data (consistency issues)
        /// </summary>
        /// <param name="productNumber">Product that had the error</param>
        /// <param name="modelName">Model that had the error</param>
        /// <param name="pathName">Path that had the error</param>
        public void TrackCustomWrongAssetData(string productNumber, string modelName, string pathName)
        {
            if (wrongBricks.Count == 0 && wrongDecos.Count == 0 && wrongStickers.Count == 0 && wrongLXFMLData.Count == 0) return;

            TrackCustom(CUSTOM_ASSET_WRONG, new string[] { "productNumber", "modelName", "pathName", "debugMessage" },
                new string[] { productNumber, modelName, pathName, PackAssetIssues(wrongCustomMessages, wrongBricks, wrongDecos, wrongStickers, wrongLXFMLData) });

            //Reset stored errors
            ClearWrong();
        }

        public void ClearCachedErrors()
        {
            ClearMissing();
            ClearWrong();
        }

        private void ClearMissing()
        {
            missingBricks.Clear();
            missingDecos.Clear();
            missingStickers.Clear();
            missingLXFMLData.Clear();

            missingCustomMessages.Clear();
        }

        private void ClearWrong()
        {
            wrongBricks.Clear();
            wrongDecos.Clear();
            wrongStickers.Clear();
            wrongLXFMLData.Clear();

            wrongCustomMessages.Clear();
        }
        #endregion

        #region Error Collection

        /// <summary>
        /// Track an asset error. A missing file is a type of error when assets cannot be found
        /// </summary>
        /// <param name="errorType">The type of asset trying to be dowloaded</param>
        /// <param name="error">The id of the asset or other identifying information</param>
        public void StoreMissingError(DATA_ISSUES_TYPE errorType, string error)
        {
            switch (errorType)
            {
                case DATA_ISSUES_TYPE.BRICK:
                    missingBricks.Add(error);
                    break;
                case DATA_ISSUES_TYPE.DECORATION:
                    missingDecos.Add(error);
                    break;
                case DATA_ISSUES_TYPE.STICKERS:
                    missingStickers.Add(error);
                    break;
                case DATA_ISSUES_TYPE.LXFML_DATA:
                    missingLXFMLData.Add(error);
                    break;
                case DATA_ISSUES_TYPE.CUSTOM:
                    missingCustomMessages.Add(error);
                    break;
            }
        }

        /// <summary>
        /// Track an asset error. An asset data inconsistency is an error when assets received are not what we expected
        /// </summary>
        /// <param name="errorType">The type of asset we found an inconsistency with</param>
        /// <param name="error">The id of the asset or other identifying information</param>
        public void StoreInconsistencyError(DATA_ISSUES_TYPE errorType, string error)
        {
            switch (errorType)
            {
                case DATA_ISSUES_TYPE.BRICK:
                    wrongBricks.Add(error);
                    break;
                case DATA_ISSUES_TYPE.DECORATION:
                    wrongDecos.Add(error);
                    break;
                case DATA_ISSUES_TYPE.STICKERS:
                    wrongStickers.Add(error);
                    break;
                case DATA_ISSUES_TYPE.LXFML_DATA:
                    wrongLXFMLData.Add(error);
                    break;
                case DATA_ISSUES_TYPE.CUSTOM:
                    wrongCustomMessages.Add(error);
                    break;
            }
        }

        /// <summary>
        /// Records missing bricks, declos, stickers, and lxf asset data. It will not record sub-build data, as it is not recorded externally
        /// If a bundle download failed for all said data, it should be recorded from this method after the bundle download fails.
        /// This method will be used in a callback-method for the RequestOperator
        /// </summary>
        /// <param name="type"> The type of entity that </param>
        /// <param name="args"> The AssetArgs used to schedule the </param>
        public void RecordMissingAssetError(System.Type type, AssetArgs args)
        {
            // With a null args nothing is recorded, since there is no id to record.
            if (args != null) {//Need this because we can't track error if we don't know what asset is asping

                if (type == typeof(BrickGeometryAsset))
                {
                    missingBricks.Add(args.ID);
                }
                else if (type == typeof(DecorationAsset))
                {
                    missingDecos.Add(args.ID);
                }
                else if (type == typeof(StickerSheetAsset))
                {
                    missingStickers.Add(args.ID);
                }
                else if (type == typeof(XmlAsset) && args.queries != null)
                {
                    // For XML data the id is used when it is not empty; otherwise the first query
                    // value enumerated is used. Only one entry is added.
                    foreach(string id in args.queries.Values)
                    {
                        //Incase our ID is empty, we choose the query id.
                        string idToUse = (args.ID != string.Empty) ? args.ID : id;
                        missingLXFMLData.Add(idToUse);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Records bricks, declos, stickers, and lxf asset data that did not pass data consistency tests. It will not record sub-build data, as it is not recorded externally
        /// If, after downloading in a bundle a file we expected is wrong with a datafile being too long or too short or wrong, it should be recorded from this method every time it happens.
        /// This method will be used in a callback-method for the RequestOperator
        /// </summary>
        /// <param name="type"> The type of entity that </param>
        /// <param name="args"> The AssetArgs used to schedule the </param>
        public void RecordWrongAssetError(System.Type type, AssetArgs args)
        {
            //ASSERT ARGS NEVER NULL HERE

                if (type == typeof(BrickGeometryAsset))
                {
                    wrongBricks.Add(args.ID);
                }
                else if (type == typeof(DecorationAsset))
                {
                    wrongDecos.Add(args.ID);
                }
                else if (type == typeof(StickerSheetAsset))
                {
                    wrongStickers.Add(args.ID);
                }
                else if (type == typeof(XmlAsset) && args.queries != null)
                {
                    foreach (string id in args.queries.Values)
                    {
                        //Incase our ID is empty, we choose the query id.
                        string idToUse = (args.ID != string.Empty) ? args.ID : id;
                        wrongLXFMLData.Add(idToUse);
                        break;
                    }
                }
        }

        /// <summary>
        /// Returns the total count, "_errors," and the packed ids without the trailing comma; two
        /// missing bricks "3001" and "3002" give "2_errors,B3001,B3002".
        /// </summary>
        private string PackAssetIssues(List<string> custom, List<string> missingBricks, List<string> missingDecos, List<string> missingStickers, List<string> missingLXFMLData)
        {
            int errors = 0;
            string lootBag = string.Empty;
            // Custom messages go first so they get room before the length limit is reached.
            PackAssetList(ref lootBag, ref errors, custom, 'C'); //Custom First so we prioritize it
            PackAssetList(ref lootBag, ref errors, missingBricks, 'B');
            PackAssetList(ref lootBag, ref errors, missingDecos, 'D');
            PackAssetList(ref lootBag, ref errors, missingStickers, 'S');
            PackAssetList(ref lootBag, ref errors, missingLXFMLData, 'L');

            // The count includes ids left out by the length limit.
            return errors + DEBUG_ERROR_TAG + lootBag.Substring(0, lootBag.Length - 1);
        }

        private void PackAssetList(ref string builder, ref int errors, List<string> list, char assetLabel)
        {
            if (list != null)
            { 
                errors += list.Count;
                foreach (string asset in list)
                {
                    // The first id that would overflow ends this list; later lists are still
                    // tried.
                    if (asset.Length + 2 + builder.Length > DICTIONARY_LIMIT)
                    {//error ID + comma + letter
                        return; //Logically there will be no more room for any other id. No point in continuing the for-each
                    }
                    builder += assetLabel + asset + ','; //Don't end in comma, rather cut off the last comma
                }
            }
        }
        #endregion
        #region One-Time Events
        /// <summary>
        /// Static and starting with bits 0 to 30 set, so no one-time event is sent until
        /// ResetOneTimeFlags is called.
        /// </summary>
        private static int _one_time_flags = int.MaxValue;

        private bool HasTriggered(ONE_TIME_EVENTS evt) {
            // Each enum value is a bit position, from BIG_SCREEN_EOP at bit 0 to INFO_SCREEN at
            // bit 5.
            return ((_one_time_flags & (1 << (int)evt)) != 0);
        }

        private void FlagTrigger(ONE_TIME_EVENTS evt) {
            _one_time_flags |= (1 << (int)evt);
        }
        #endregion
    }

    /// <summary>
    /// Serializable so Unity and the serializers can store the public fields.
    /// </summary>
    [Serializable]
    public class UserSettings
    {
        public bool featureOn;
        public string featurePath;

        public UserSettings()
        { }

        public virtual void SetFeatureOn(bool featureOn)
        {
            this.featureOn = featureOn;
        }

        public virtual bool IsFeatureOn()
        {
            return this.featureOn;
        }
    }
}
