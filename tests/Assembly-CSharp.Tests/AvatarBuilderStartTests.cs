// The avatar builder's jobs from the start: TesterAB's screen in the start's EntryPoint_AB scene
// opens the builder through ABManager, as the tester joins it, on small offline data of the test's
// own (configuration shipped in Assets/, connectome, items and outfits here).
using System;
using System.IO;
using System.Linq;
using LEGO.AB.Model;
using LEGO.AB.Storage;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Tests
{
    public class AvatarBuilderStartTests
    {
        const string Items = @"<Items>
  <Item id='t1' name='Torso1' type='Torso' figureType='Minifigure' externalIP='false' timeStamp='2020-01-01T00:00:00Z' url='t1' thumbnail='t1.png'/>
  <Item id='l1' name='Legs1' type='Legs' figureType='Minifigure' externalIP='false' timeStamp='2020-01-01T00:00:00Z' url='l1' thumbnail='l1.png'/>
  <Item id='h1' name='Head1' type='Head' figureType='Minifigure' externalIP='false' timeStamp='2020-01-01T00:00:00Z' url='h1' thumbnail='h1.png'/>
</Items>";

        static string Outfit(string id, string name, string created) =>
            $"<Outfit><OutfitId>{id}</OutfitId><ImageUrl>{id}.png</ImageUrl><Created>{created}</Created><IsCustom>true</IsCustom><Items><![CDATA[" +
            $"<OutfitDraft name='{name}' theme='Mini Figures' type='Minifigure' skinMaterial='24'><Item slot='Torso' itemID='t1'><Item slot='Legs' itemID='l1'/><Item slot='Head' itemID='h1'/></Item></OutfitDraft>]]></Items></Outfit>";

        /// <summary>
        /// Presses an IMGUI button of the tester once it is drawn, and runs until the run is idle.
        /// </summary>
        static void Click(string label)
        {
            EnginePlayer.QueueClick(label);
            EngineFixture.RunUntil(() => EnginePlayer.IsIdle);
        }

        [Fact]
        public void OfflineShowListsTheUsersOutfitsTellsTheHostAndDoneReturnsToTheTester()
        {
            string data = EngineFixture.NewDataPath();
            EngineFixture.Write(data, "OfflineFiles/Text/AvatarConnectome.xml", "<Connectome><FieldConnectome/><ItemConnectome/></Connectome>");
            EngineFixture.Write(data, "OfflineFiles/Text/PublicItemList_Full.xml", Items);
            EngineFixture.Write(data, "OfflineFiles/Text/PublicOutfitList.xml",
                "<Outfits>" + Outfit("o1", "First", "2020-01-02T00:00:00Z") + Outfit("o2", "Second", "2020-01-01T00:00:00Z") + "</Outfits>");
            EngineFixture.Write(data, "OfflineFiles/Text/UserOutfit.xml", "<Outfit><OutfitId>o2</OutfitId></Outfit>");
            OutfitStorage.ClearStorage();
            // The builder's scene brings its own request operator and event manager; ones kept by
            // earlier runs go first.
            if (LEGO.Base.RequestOperator.Instance) UnityEngine.Object.DestroyImmediate(LEGO.Base.RequestOperator.Instance.gameObject);
            if (LEGO.Base.EventManager.Instance) UnityEngine.Object.DestroyImmediate(LEGO.Base.EventManager.Instance.gameObject);
            var output = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(output);
            // The OFFLINE button is offered off mobile devices only.
            Environment.SetEnvironmentVariable("UNITY_PLATFORM", "LinuxPlayer");
            try
            {
                Example.Scenes.RegisterAll();
                SceneManager.LoadScene(LEGO.AB.Scenes.SCENE_ENTRY_AB);
                Click("OFFLINE");
                Click("Start");
                Click("Show");
                try { EngineFixture.RunUntil(() => output.ToString().Contains("Wardrobe is ready")); }
                catch (TimeoutException) { throw new TimeoutException("No wardrobe; the run printed:\n" + output); }

                // Configuration, connectome and item list were read; the wardrobe lists both
                // outfits, newest first, with the user's own as the profile and active one.
                Assert.NotNull(ItemStorage.GetDraft("h1"));
                var avatars = UnityEngine.Object.FindObjectsOfType<Avatar>().OrderBy(a => a.transform.position.x).ToList();
                Assert.Equal(new[] { "First", "Second" }, avatars.Select(a => a.Outfit.Name));
                Assert.Equal("o2", Avatar.Profile.Outfit.GUID);
                Assert.Same(Avatar.Profile, Avatar.Active);
                Assert.Contains("New Path o2.png", output.ToString());

                // Done in the wardrobe closes the builder, back to the tester's screen.
                EnginePlayer.QueueClickOn("UI/ScreenSpaceUI/DoneButton");
                EngineFixture.RunUntil(() => SceneManager.GetActiveScene().name == LEGO.AB.Scenes.SCENE_ENTRY_AB && EnginePlayer.ButtonsDrawn.Contains("Show"));
                Assert.Empty(UnityEngine.Object.FindObjectsOfType<Avatar>());

                // Back, then back again to the launcher: the tester leaves with its screen.
                Click("<-");
                Click("<-");
                Assert.Equal("EntryPoint_Standalone", SceneManager.GetActiveScene().name);
                Assert.Null(UnityEngine.Object.FindObjectOfType<LEGO.TesterAB>());
            }
            finally
            {
                // The builder's kept objects go too, so later tests start without them.
                if (LEGO.AB.AvatarBuilder.Instance) UnityEngine.Object.DestroyImmediate(LEGO.AB.AvatarBuilder.Instance.gameObject);
                Environment.SetEnvironmentVariable("UNITY_PLATFORM", null);
                Console.SetOut(console);
            }
        }
    }
}
