/*
 * Lets a user enter a brick id and revision, downloads that brick's geometry from the selected
 * backend, and shows it for inspection. Go removes any brick already shown and calls LoadBrick,
 * which stops running downloads, builds the request and schedules it. On success the callback
 * counts the brick's material slots, and CreateSingleBrickBI fills an LXFML template with that
 * many random colours. Init parses the template into a building instruction, places the first
 * brick under a new root, and hands that root to the ValidatorCamera. On failure the callback
 * shows a message and releases the asset and cache.
 */
using LEGO.Base;
using LEGO.Base.Assets;
using LEGO.Base.Model;
using LEGO.DBILib;
using LEGO.DBIX.Model;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using static LEGO.Base.RequestOperator;

namespace LEGO.DBIX.Validator {

    public class BrickValidator : LEGOApplication {

        public WebBackend Environment;
        public ValidatorCamera validatorCamera;

        public Button backButton;
        public Button goButton;
        public TMP_InputField brickId;
        public TMP_InputField brickRevision;
        public TextMeshProUGUI errorLabel;
        private BuildingInstruction _bi;
        private PathDraft _path;
        private GameObject root;

        protected override void Awake() {
            AppName = "DBIX";
            base.Awake();
        }
        void Start() {
            InputManager.Instance.Init();
            validatorCamera.RegisterGestures();
            // RemoveAllListeners clears listeners added in code before each handler is added, so
            // neither handler is attached twice.
            backButton.onClick.RemoveAllListeners();
            backButton.onClick.AddListener(GoBack);
            goButton.onClick.RemoveAllListeners();
            goButton.onClick.AddListener(Go);
        }
        void GoBack() {
            // Single mode replaces this scene; once loading completes, autorotation is re-enabled
            // for all four orientations.
            var loadOperation = SceneManager.LoadSceneAsync("EntryPoint_Standalone", LoadSceneMode.Single);
            loadOperation.completed += (op => {
                Screen.autorotateToPortrait = true;
                Screen.autorotateToPortraitUpsideDown = true;
                Screen.autorotateToLandscapeRight = true;
                Screen.autorotateToLandscapeLeft = true;
                Screen.orientation = ScreenOrientation.AutoRotation;
            });
        }
        void Go() {
            // The previous root is destroyed first, so only one brick is in the scene at a time.
            if (root != null) {
                Destroy(root);
            }
            errorLabel.text = string.Empty;
            LoadBrick(brickId.text, brickRevision.text);
        }
        private void LoadBrick(string brickId, string brickRevision) {
            // A null or empty id does nothing; the revision is not checked.
            if (!String.IsNullOrEmpty(brickId)) {
                // Any downloads still running are stopped before the new request is scheduled.
                RequestOperator.Instance.StopDownloads();
                string url = String.Empty;
                // Each backend selects its own bricks endpoint; any other value leaves the url
                // empty.
                switch (this.Environment) {
                    case WebBackend.DEV:

                        url = "https://bricks-dev.example/api/v1/bricks";
                        break;
                    case WebBackend.WEBQA:
                        url = "https://bricks-qa.example/api/v1/bricks";
                        break;
                    case WebBackend.LIVE:
                        url = "https://bricks.example/api/v1/bricks";
                        break;
                    default:
                        break;
                }
                // The revision goes both in the revision field and in the query, along with the
                // platform tag and the auth headers.
                var args = new AssetArgs() {
                    baseUrl = url,
                    ID = brickId,
                    revision = brickRevision,
                    queries = new Dictionary<string, string> {
                        { "Revision", brickRevision},
                        { "Platform", PlatformTag},
                    },
                    customHeaders = AssetProvider.GetAuthHeader(),
                };
                BrickGeometryAsset brickAsset = new BrickGeometryAsset(args);

                // Only a Complete status counts as success; every other status takes the else
                // branch.
                RequestOperator.Instance.ScheduleSingle(brickAsset, (EntityStatus status, Entity caller) => {
                    if (status == EntityStatus.Complete) {
                        GameObject obj = brickAsset.FbxGeom;
                        obj.name = brickId;
                        var ccs = obj.transform.Find("ColourChangeSurfaces");
                        // The material count is one plus the number of children under
                        // ColourChangeSurfaces, or one when that node is absent; e.g. three
                        // children give four materials, so four colours are picked.
                        int materialCount = ccs != null ? ccs.childCount + 1 : 1;
                        var lxfml = CreateSingleBrickBI(brickId, brickRevision, materialCount);
                        Init(lxfml, brickAsset);
                    } else {
                        // The message appears only when the caller has failed, but on every
                        // non-complete status the asset is unloaded and the whole asset cache is
                        // cleared.
                        if (caller.IsFailed()) {
                            if (LEGOApplication.HasInternetConnection()) {
                                errorLabel.text = "Something weird happened.";
                            }
                            else {
                                errorLabel.text = "The internet just vanished… can you check?";
                            }
                        }
                        brickAsset.UnloadResources();
                        AssetCache.ClearCache();
                    }
                }, priority: 1);
            }
        }
        void Init(string lxfml, BrickGeometryAsset brickGeometryAsset) {

            // The stream is disposed once the building instruction has been parsed.
            using (Stream memStream = Utils.GenerateStreamFromString(lxfml)) {
                _bi = BuildingInstructionFactory.Create(memStream);
            }
            root = new GameObject("Root");
            SubBuild subBuild = _bi.RootSubBuild;
            var brickList = subBuild.GetSubBuildBricks();
            // Only the first brick of the root sub-build is shown, so the list must not be empty.
            Brick brick = brickList[0];
            // The draft gets no provider and takes the downloaded geometry asset as its only
            // entity.
            var brickDraft = new BrickDraft(null, brick, new Entity[] { brickGeometryAsset });
            var obj = new GameObject(brick.Design.Id.ToString());
            var sceneBrick = obj.AddComponent<SceneBrick>();
            sceneBrick.Setup(brickDraft, brick, true);
            sceneBrick.transform.SetParent(root.transform, false);
            sceneBrick.CalculateBounds();
            // The root is placed ahead of the camera at the length of the bounds' diagonal; e.g.
            // bounds of size (2,2,1) put it 3 units away. The brick is then shifted by the negated
            // bounds centre, so it sits centred on the root.
            root.transform.position = validatorCamera.transform.position + validatorCamera.transform.forward * sceneBrick.BrickBounds.size.magnitude;
            sceneBrick.transform.localPosition = -sceneBrick.BrickBounds.center;
            validatorCamera.SetObjectToView(root);
        }
        string CreateSingleBrickBI(string brickId, string revisionId, int materialCount) {
            string lxfml = null;
            // The template is loaded from Resources and round-tripped through XmlDocument, then
            // the {ID}, {VERSION} and {MATERIALS} placeholders are replaced in the text.
            TextAsset textAsset = Resources.Load("LXFMLTemplate") as TextAsset;
            XmlDocument xmlDocument = new XmlDocument();
            xmlDocument.LoadXml(textAsset.text);
            lxfml = xmlDocument.OuterXml;
            lxfml = lxfml.Replace("{ID}", brickId);
            lxfml = lxfml.Replace("{VERSION}", revisionId);
            List<string> allSolidColors = new List<string> { "1", "5", "18", "21", "23", "24", "26", "28", "37", "38", "40", "41", "42", "43", "44", "47", "48", "49", "102", "106", "107", "109", "111", "113", "114", "117", "119", "120", "124", "126", "129", "131", "135", "136", "138", "139", "140", "141", "143", "148", "151", "154", "155", "173", "182", "191", "192", "194", "199", "208", "212", "221", "222", "226", "268", "283", "294", "297", "298", "302", "308", "309", "310", "311", "312", "315", "316", "321", "322", "323", "324", "325", "326", "329", "330", "334", "335", "336", "337", "339", "340", "341", "342", "343", "346", "348", "349", "351", "352" };
            // The seed is the current millisecond, so it is 0 to 999. Ordering by random keys
            // shuffles the list, and Take returns at most materialCount ids.
            var rnd = new System.Random(DateTime.Now.Millisecond);
            var selectedMats = allSolidColors.OrderBy(x => rnd.Next()).Take(materialCount);
            string materialstring = string.Empty;
            foreach (var material in selectedMats) {
                // Each id gets ":0" and a comma.
                materialstring += material + ":0,";
            }
            // The trailing comma is dropped, e.g. two picks give "a:0,b:0". materialCount is at
            // least one, so the string is never empty here.
            materialstring = materialstring.Remove(materialstring.Length - 1);
            lxfml = lxfml.Replace("{MATERIALS}", materialstring);
            return lxfml;

        }
    }
}
