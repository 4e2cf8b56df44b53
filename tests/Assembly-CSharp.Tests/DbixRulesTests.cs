// Rules of the instructions viewer (src/DBIX) that its jobs rest on.
using System.Collections.Generic;
using LEGO.Base.Assets;
using LEGO.DBIX;
using Xunit;

namespace Tests
{
    public class DbixRulesTests
    {
        [Fact]
        public void MissingAssetsAreReportedAsOnePackedMessageWithinItsLimit()
        {
            var sent = new List<(string state, string[] values)>();
            Tracking.CustomTracked record = (state, keys, values) => sent.Add((state, values));
            // Errors cached earlier in the process would otherwise be sent with this test's first
            // message.
            Tracking.Instance.ClearCachedErrors();
            Tracking.Instance.OnCustomTracked += record;
            try
            {
                // The custom note is packed as "Cnote", ahead of the missing assets that follow
                // it.
                Tracking.Instance.StoreMissingError(Tracking.DATA_ISSUES_TYPE.CUSTOM, "note");
                Tracking.Instance.RecordMissingAssetError(typeof(BrickGeometryAsset), new AssetArgs { ID = "3001" });
                Tracking.Instance.RecordMissingAssetError(typeof(DecorationAsset), new AssetArgs { ID = "77" });
                // This XmlAsset has an empty ID, so it is listed by its ProductNumber query value.
                Tracking.Instance.RecordMissingAssetError(typeof(XmlAsset), new AssetArgs { ID = "", queries = new Dictionary<string, string> { { "ProductNumber", "75253" } } });
                Tracking.Instance.TrackCustomMissingAsset("75253", "Car", "Wheels");

                // ids past the length limit are counted but left out
                for (int i = 0; i < 40; i++)
                    Tracking.Instance.RecordMissingAssetError(typeof(BrickGeometryAsset), new AssetArgs { ID = "300" + i });
                // The first send emptied the cache, so this pack counts only the 40 later ids.
                Tracking.Instance.TrackCustomMissingAsset("75253", "Car", "Wheels");
                // nothing left to send
                Tracking.Instance.TrackCustomMissingAsset("75253", "Car", "Wheels");
            }
            finally
            {
                Tracking.Instance.OnCustomTracked -= record;
            }

            // The third call finds nothing cached and sends no message.
            Assert.Equal(2, sent.Count);
            Assert.Equal("dbix:brickfilemissing", sent[0].state);
            // The three context values come first, then the error count and the entries joined
            // with commas, in the order they were recorded.
            Assert.Equal(new[] { "75253", "Car", "Wheels", "4_errors,Cnote,B3001,D77,L75253" }, sent[0].values);
            string packed = sent[1].values[3];
            Assert.StartsWith("40_errors,B3000,B3001,", packed);
            // The id list after the count prefix stays within 240 characters.
            Assert.True(packed.Length <= 240 + "40_errors,".Length);
            Assert.DoesNotContain("B30039", packed);
        }
    }
}
