// Shared asset loading (src/Base) through AssetFactory, the providers and RequestOperator, on the
// engine stand-in's player loop.
using System;
using System.Collections.Generic;
using System.Linq;
using LEGO.Base;
using LEGO.Base.Assets;
using LEGO.Base.Storage;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Each test starts from a fresh data folder and request operator, loads assets through the
    /// factory or a provider, and runs the player loop until the callback it waits on has fired;
    /// only then are contents and statuses checked.
    /// </summary>
    public class AssetLoadingTests
    {
        /// <summary>
        /// Its two lines are the child paths the tests later look up under the loaded geometry
        /// (Shell and Knobs/3001_1), so changing them means changing those Find calls.
        /// </summary>
        const string BrickPrefab = "Shell\nKnobs/3001_1\n";

        /// <summary>
        /// One XML asset from a folder or URL plus a file id, loaded by the given method; the tests
        /// use it for offline, streamed, web and plain-path loads.
        /// </summary>
        static Asset Xml(string baseUrl, string id, LoadMethod method) =>
            AssetFactory<XmlLoader>.Create(new AssetArgs { baseUrl = baseUrl, ID = id }, method);

        [Fact]
        public void XmlTextureAndBundleLoadFromOfflineFilesAndStreamingAssets()
        {
            string data = EngineFixture.NewDataPath();
            EngineFixture.NewOperator();
            // The streamed bundle is written under an android folder and the web query expects
            // Platform=android, so the platform tag must be set before any provider builds a path.
            LEGOApplication.SetupPlatformTag();
            byte[] bundle = EngineFixture.Bundle(("3001.prefab", BrickPrefab), ("3001_meta.xml", "<meta/>"));
            // Both conf.xml files exist with different contents, so the texts read back show which
            // source each load method used.
            EngineFixture.Write(data, "OfflineFiles/Text/conf.xml", "<configuration/>");
            EngineFixture.Write(data, "OfflineFiles/Covers/c.png", new Texture2D(3, 2).EncodeToPNG());
            EngineFixture.Write(data, "OfflineFiles/DBIXBrickBundles/3001", bundle);
            EngineFixture.Write(data, "StreamingAssets/Text/conf.xml", "<streamed/>");
            EngineFixture.Write(data, "StreamingAssets/AssetBundles/BrickGeometryAsset/android/3001", bundle);

            // Offline files are asserted complete straight after Create, with no frame run; the
            // streamed bundle further down needs the operator and frames instead.
            var xml = (XmlAsset)Xml("Text", "conf.xml", LoadMethod.FILESYSTEM);
            Assert.True(xml.IsComplete());
            Assert.Equal("<configuration/>", xml.XmlText);
            Assert.Equal("<streamed/>", ((XmlAsset)Xml("Text", "conf.xml", LoadMethod.STREAMING_ASSETS)).XmlText);

            var texture = (TextureAsset)AssetFactory<TextureLoader>.Create(new AssetArgs { baseUrl = "Covers", ID = "c.png" }, LoadMethod.FILESYSTEM);
            Assert.True(texture.IsComplete());
            Assert.Equal((3, 2), (texture.Texture.width, texture.Texture.height));

            // The tuple is id and revision; the geometry comes from the 3001.prefab entry of the
            // bundle and MetaXml from its 3001_meta.xml entry.
            var offline = (BrickGeometryAsset)new BaseAssetProvider(LoadMethod.FILESYSTEM, "DBIX", null).BundleAsset<BrickGeometryAsset>(Tuple.Create("3001", "1"));
            Assert.True(offline.IsComplete());
            Assert.NotNull(offline.FbxGeom.transform.Find("Knobs/3001_1"));
            Assert.Equal("<meta/>", offline.MetaXml);

            // from StreamingAssets a bundle is requested like a web one, so it goes through the operator
            var streamed = (BrickGeometryAsset)new BaseAssetProvider(LoadMethod.STREAMING_ASSETS, "DBIX", null).BundleAsset<BrickGeometryAsset>(Tuple.Create("3001", "1"));
            // None means the callback has not fired yet; RunUntil keeps running frames until it
            // has.
            EntityStatus reported = EntityStatus.None;
            RequestOperator.Instance.ScheduleSingle(streamed, (status, entity) => reported = status);
            EngineFixture.RunUntil(() => reported != EntityStatus.None);
            Assert.Equal(EntityStatus.Complete, reported);
            Assert.NotNull(streamed.FbxGeom.transform.Find("Shell"));
        }

        [Fact]
        public void WebAssetsAskTheServiceWithTheirUrlQueryAndHeaders()
        {
            EngineFixture.NewDataPath();
            EngineFixture.NewOperator();
            LEGOApplication.SetupPlatformTag();
            using var server = new TestServer();
            // Web requests go to the local test server, which keys its files by host plus path, so
            // the service host becomes the first path segment; the finally block clears this and
            // the token so later tests are unaffected.
            Environment.SetEnvironmentVariable("UNITY_WEB_BASE", server.Base);
            try
            {
                // The provider builds brick and manifest URLs from this endpoint, as the asserted
                // paths bricks/3001 and assetbundles/manifest show.
                BaseEndpoints.AddEndpoint("dbixservice", "https://dbix.example/v1");
                LEGOApplication.AuthToken = "secret";
                server.Files["/dbix.example/v1/bricks/3001"] = EngineFixture.Bundle(("3001.prefab", BrickPrefab));
                server.Files["/dbix.example/v1/assetbundles/manifest"] = System.Text.Encoding.UTF8.GetBytes("<LEGOAssetBundleManifest/>");
                server.Files["/img.example/covers/c.png"] = new Texture2D(4, 4).EncodeToPNG();
                var provider = new BaseAssetProvider(LoadMethod.WEB, "DBIX", new BundleManifest("DBIX"));
                var brick = (BrickGeometryAsset)provider.BundleAsset<BrickGeometryAsset>(Tuple.Create("3001", "2"));
                var manifest = (XmlAsset)provider.BundleManifestAsset();
                var cover = (TextureAsset)AssetFactory<TextureLoader>.Create(new AssetArgs { baseUrl = "https://img.example/covers", ID = "c.png" }, LoadMethod.WEB);

                EntityStatus all = EntityStatus.None;
                // No per-entity callback, tier 1, and one status for the whole group once all
                // three are done.
                RequestOperator.Instance.ScheduleMany(new Entity[] { brick, manifest, cover }, null, 1, status => all = status);
                EngineFixture.RunUntil(() => all != EntityStatus.None);

                Assert.Equal(EntityStatus.Complete, all);
                Assert.NotNull(brick.FbxGeom.transform.Find("Knobs/3001_1"));
                Assert.Equal("<LEGOAssetBundleManifest/>", manifest.XmlText);
                Assert.Equal(4, cover.Texture.width);
                var requests = server.Requests.ToDictionary(r => r.Url.AbsolutePath);
                var brickRequest = requests["/dbix.example/v1/bricks/3001"];
                // The revision comes from the tuple's second item (2) and the platform from the
                // tag set above.
                Assert.Equal("?Revision=2&Platform=android", brickRequest.Url.Query);
                Assert.Equal("secret", brickRequest.Headers["x-api-key"]);
                Assert.Equal("application/octet-stream", brickRequest.Headers["Accept"]);
                Assert.Equal("application/xml", requests["/dbix.example/v1/assetbundles/manifest"].Headers["Accept"]);
                // The cover lives on another host, so the token sent to the service is not
                // attached to its request.
                Assert.Null(requests["/img.example/covers/c.png"].Headers["x-api-key"]);
            }
            finally
            {
                Environment.SetEnvironmentVariable("UNITY_WEB_BASE", null);
                LEGOApplication.AuthToken = null;
            }
        }

        [Fact]
        public void OperatorRunsTiersInOrderWithinTheLimitAndStopsATier()
        {
            EngineFixture.NewDataPath();
            // Three tiers, with at most two requests in progress at a time.
            EngineFixture.NewOperator(queues: 3, maxInProgress: 2);
            using var server = new TestServer();
            // With the gate closed the server does not answer, so requests stay in progress until
            // the gate is set further down.
            server.Gate.Reset();
            Asset Slow(string id)
            {
                server.Files["/x/" + id] = System.Text.Encoding.UTF8.GetBytes("<" + id + "/>");
                return Xml(server.Base + "/x", id, LoadMethod.WEB);
            }
            var first = new[] { Slow("a"), Slow("b"), Slow("c") };
            Asset second = Slow("d"), stopped = Slow("e");
            var results = new List<string>();
            EntityStatus firstTier = EntityStatus.None;
            // Three assets in tier 1 reporting per asset, d alone in tier 2, e alone in tier 3.
            RequestOperator.Instance.ScheduleMany(first, (status, e) => results.Add(((XmlAsset)e).Args.ID + ":" + status), 1, status => firstTier = status);
            RequestOperator.Instance.ScheduleSingle(second, (status, e) => results.Add("d:" + status), 2);
            RequestOperator.Instance.ScheduleSingle(stopped, (status, e) => results.Add("e:" + status), 3);

            int most = 0;
            // Records the highest number of assets in progress seen after any frame, so the limit
            // of two is checked across the whole run.
            void Count() => most = Math.Max(most, first.Concat(new[] { second, stopped }).Count(a => a.IsInProgress()));
            for (int i = 0; i < 10; i++) { EnginePlayer.RunFrame(); Count(); }
            // After ten frames with no answers, two of a, b and c are in progress (the limit), and
            // d is still only scheduled because tier 2 waits for tier 1.
            Assert.Equal(2, first.Count(a => a.IsInProgress()));
            Assert.True(second.IsScheduled());

            RequestOperator.Instance.StopDownloads(3);
            // Stopping tier 3 reports e as Cancelled at once, before any further frame is run.
            Assert.Equal(new[] { "e:Cancelled" }, results.Where(r => r.StartsWith("e")));
            server.Gate.Set();
            // Count runs after each frame here too, so the peak covers the part where answers
            // arrive.
            EngineFixture.RunUntil(() => second.IsComplete() && firstTier != EntityStatus.None, Count);

            Assert.Equal(2, most);
            Assert.Equal(EntityStatus.Complete, firstTier);
            // Tier 1 entries may finish in any order, so they are sorted before comparing.
            Assert.Equal(new[] { "a:Complete", "b:Complete", "c:Complete" }, results.Where(r => "abc".Contains(r[0])).OrderBy(r => r));
            Assert.True(stopped.IsCancelled());
            // d finishes last because its tier starts only after tier 1 has completed.
            Assert.Equal("d:Complete", results.Last());
        }

        /// <summary>
        /// Its base XML names the data files to load after it.
        /// </summary>
        class Recipe : CompoundEntity
        {
            /// <summary>
            /// Records the order in which the loading hooks were called.
            /// </summary>
            public readonly List<string> Stages = new List<string>();
            readonly string _folder;
            string[] _names;

            public Recipe(string folder) : base(null) { _folder = folder; }

            protected override void PopulateBaseEntities()
            {
                Stages.Add("base");
                // A folder path with the WEB method loads the file from disk, as the plain-path
                // case in the last test also relies on.
                baseEntities = new Entity[] { Xml(_folder, "recipe.xml", LoadMethod.WEB) };
            }

            protected override void ReadRecipe()
            {
                Stages.Add("recipe");
                // For example, <r><part>p1.xml</part><part>p2.xml</part></r> gives the names
                // p1.xml and p2.xml, in document order.
                _names = ((XmlAsset)baseEntities[0]).XmlText.GetXmlDocument().SelectNodes("//part").Cast<System.Xml.XmlNode>().Select(n => n.InnerText).ToArray();
            }

            protected override void PopulateDataEntities()
            {
                Stages.Add("data");
                // One data asset per name, in the same order, so Texts lines up with the part
                // list.
                dataEntities = _names.Select(n => Xml(_folder, n, LoadMethod.WEB)).ToArray();
            }

            /// <summary>
            /// Once everything has loaded this is 1, as the test asserts.
            /// </summary>
            public override float Progress() => RequestOperator.GetNormalizedEntityProgress(GetAllSubEntities().ToArray());

            public string[] Texts => dataEntities.Select(e => ((XmlAsset)e).XmlText).ToArray();
        }

        [Fact]
        public void CompoundEntityLoadsBaseThenRecipeThenData()
        {
            string data = EngineFixture.NewDataPath();
            EngineFixture.NewOperator();
            EngineFixture.Write(data, "r/recipe.xml", "<r><part>p1.xml</part><part>p2.xml</part></r>");
            EngineFixture.Write(data, "r/p1.xml", "<one/>");
            EngineFixture.Write(data, "r/p2.xml", "<two/>");
            EngineFixture.Write(data, "broken/recipe.xml", "<r><part>gone.xml</part></r>");

            var recipe = new Recipe(data + "/r");
            EntityStatus reported = EntityStatus.None;
            RequestOperator.Instance.ScheduleSingle(recipe, (status, e) => reported = status);
            EngineFixture.RunUntil(() => reported != EntityStatus.None);

            Assert.Equal(EntityStatus.Complete, reported);
            Assert.Equal(new[] { "base", "recipe", "data" }, recipe.Stages);
            Assert.Equal(new[] { "<one/>", "<two/>" }, recipe.Texts);
            Assert.Equal(1f, recipe.Progress());

            // a data file that fails keeps the loaded base, so only the data stage is tried again
            var broken = new Recipe(data + "/broken");
            // Reset so the wait below is for the broken recipe's callback and not the earlier one.
            reported = EntityStatus.None;
            RequestOperator.Instance.ScheduleSingle(broken, (status, e) => reported = status);
            EngineFixture.RunUntil(() => reported != EntityStatus.None);
            // The base and recipe loaded, but gone.xml is missing, and a missing web file ends as
            // a network failure, so the entity is partial.
            Assert.True(broken.IsPartial() && broken.IsFailedNetwork());
        }

        [Fact]
        public void ManifestGivesEachBundleItsHashForThisPlatform()
        {
            EngineFixture.NewDataPath();
            LEGOApplication.SetupPlatformTag();
            var manifest = new BundleManifest("DBIX");
            // The manifest is read from an XmlAsset built straight from text, without loading
            // anything.
            manifest.LoadFromAsset(new XmlAsset(new AssetArgs(), @"<LEGOAssetBundleManifest><Bricks>
                <Brick id='3001' revision='2'><Platform name='ios' checksum='aaaa'/><Platform name='android' checksum='0123abcd'/></Brick>
              </Bricks></LEGOAssetBundleManifest>"));

            // The name joins prefix, asset type, id and revision; the hash is the android
            // checksum, so the ios entry of the same brick is skipped.
            CachedAssetBundle entry = manifest.GetBundleEntry(new BrickGeometryAsset(new AssetArgs { ID = "3001", revision = "2" }));
            Assert.Equal("DBIX_BrickGeometryAsset_3001_2", entry.name);
            Assert.Equal(Hash128.Parse("0123abcd"), entry.hash);

            // a revision the manifest lacks gets a fresh hash each time, so it is never taken from the cache
            var unknown = new BrickGeometryAsset(new AssetArgs { ID = "3001", revision = "9" });
            // Two calls for the same unknown revision must give different hashes.
            Assert.NotEqual(manifest.GetBundleEntry(unknown).hash, manifest.GetBundleEntry(unknown).hash);
        }

        [Fact]
        public void MissingFilesEndWithAnErrorStatus()
        {
            string data = EngineFixture.NewDataPath();
            EngineFixture.NewOperator();
            var results = new Dictionary<string, EntityStatus>();
            var offline = Xml("Text", "none.xml", LoadMethod.FILESYSTEM);
            var streamed = Xml("Text", "none.xml", LoadMethod.STREAMING_ASSETS);
            var fromPath = Xml(data, "none.xml", LoadMethod.WEB);
            RequestOperator.Instance.ScheduleSingle(offline, (s, e) => results["offline"] = s);
            RequestOperator.Instance.ScheduleSingle(streamed, (s, e) => results["streamed"] = s);
            RequestOperator.Instance.ScheduleSingle(fromPath, (s, e) => results["path"] = s);
            // Waits until all three callbacks have reported, whatever order they come in.
            EngineFixture.RunUntil(() => results.Count == 3);

            Assert.Equal(EntityStatus.FailedData, results["offline"]);
            Assert.Equal(EntityStatus.FailedData, results["streamed"]);
            // A missing offline or streamed file is a data failure, while a missing file requested
            // the web way is a network failure.
            Assert.Equal(EntityStatus.FailedNetwork, results["path"]);
        }
    }
}
