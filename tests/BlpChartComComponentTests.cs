/*
 * Tests BlpChartComComponent over a BlpCompCtrl given by property, along with the ChartGuid it
 * tags the chart with. Unlike the Ax wrapper, this chart passes the create array on whole and
 * reads properties by the control's own names. It reports the control's callbacks, even for calls
 * made on the control directly, through the chartSignalEvent delegate.
 */
using System;
using System.Collections.Concurrent;
using BlpCompXLib;
using Xunit;

namespace Talrotro.OfficeTools.BChartLib.Tests
{
    public class BlpChartComComponentTests
    {
        private const int Wait = 5000;
        private readonly BlpCompCtrl _ctrl = new BlpCompCtrl();
        private readonly BlpChartComComponent _chart;

        public BlpChartComComponentTests()
        {
            _chart = new BlpChartComComponent { blpCompCtrl = _ctrl, ChartGuid = "guid-1" };
        }

        private static object[] Pairs()
        {
            return new object[] { "PrimarySecurity", "IBM US Equity", "Title", "Daily", "Lines", "L1" };
        }

        [Fact]
        public void CreateCreatesTheChartAndTagsItWithChartGuid()
        {
            Assert.Null(_chart.GetUserData());
            Assert.True(_chart.Create(Pairs(), Wait));
            Assert.Equal("BCHART", _ctrl.Mnemonic);
            Assert.Equal("guid-1", _chart.GetUserData());
        }

        /// <summary>
        /// ChartId's value becomes the mnemonic only when more entries follow. With that pair
        /// alone, or after another first name, BCHART is used, and in each row the first pair is
        /// stored.
        /// </summary>
        [Theory]
        [InlineData(new object[] { "ChartId", "TalrotroGCChart", "Title", "Daily" }, "TalrotroGCChart")]
        [InlineData(new object[] { "NewChart", "TalrotroGCChart", "Title", "Daily" }, "BCHART")]
        [InlineData(new object[] { "ChartId", "TalrotroGCChart" }, "BCHART")]
        public void CreatePicksTheMnemonicAndPassesTheArrayOnWhole(object[] props, string mnemonic)
        {
            Assert.True(_chart.Create(props, Wait));
            Assert.Equal(mnemonic, _ctrl.Mnemonic);
            Assert.Equal("TalrotroGCChart", _chart.GetProperty((string)props[0]));
        }

        [Fact]
        public void UserDataIsNotSetWhenTheCreateIsNotConfirmed()
        {
            // The int 3 sits in a name slot, so the control's cast throws before it marks itself
            // created or raises ComponentCreated. Create must then return false rather than throw,
            // leaving user data unset.
            Assert.False(_chart.Create(new object[] { "Title", "Daily", 3, "not a name" }, Wait));
            Assert.Null(_chart.GetUserData());
        }

        [Fact]
        public void ReadsTheChartAndItsUserData()
        {
            // This is the control's int flag: 0 before creation, 1 after.
            Assert.Equal(0, _chart.IsComponentCreated);
            Assert.True(_chart.Create(Pairs(), Wait));
            Assert.Equal(1, _chart.IsComponentCreated);
            Assert.Equal("L1", _chart.GetProperty("Lines"));
            _chart.SetUserData("other");
            Assert.Equal("other", _chart.GetUserData());
        }

        [Fact]
        public void SetCallsChangeThePropertiesAndSyncCallsWaitForTheirConfirmation()
        {
            Assert.True(_chart.Create(Pairs(), Wait));
            _chart.SetProperty("Shortcut", "S1");
            _chart.SetProperties(new object[] { "ChartType", "Line" });
            Assert.True(_chart.SetPropertySync("Title", "Weekly", Wait));
            Assert.True(_chart.SetPropertieSync(new object[] { "EndDate", "20261231" }, Wait));

            Assert.Equal("S1", _chart.GetProperty("Shortcut"));
            Assert.Equal("Line", _chart.GetProperty("ChartType"));
            Assert.Equal("Weekly", _chart.GetProperty("Title"));
            // No name translation happens here: EndDate reads back as EndDate.
            Assert.Equal("20261231", _chart.GetProperty("EndDate"));
        }

        [Fact]
        public void RefreshCallsReachTheControl()
        {
            Assert.True(_chart.Create(Pairs(), Wait));
            Assert.True(_chart.PulledPropertySync(new[] { "Title" }, Wait));
            _chart.UpdateState();
            _chart.UpdateState(new[] { "Title" });
            _chart.Freeze = 1;
            _chart.UpdateComponent();
            Assert.Equal(1, _ctrl.FreezeComponent);
        }

        [Fact]
        public void UnsolicitedCallbacksReachChartSignalEvent()
        {
            var signals = new BlockingCollection<Tuple<string, string, int>>();
            // Set with =, replacing any earlier handler. Each signal records the action, the guid
            // and the control's created flag at that moment, and the empty handler added next must
            // not stop this one receiving.
            _chart.chartSignalEvent = (action, guid) => signals.Add(Tuple.Create(action, guid, _ctrl.IsComponentCreated()));
            _chart.chartSignalEvent += (action, guid) => { };

            // These calls go to the control directly, not through the chart. Each signal is taken
            // before the next call, so the signals arrive in order.
            _ctrl.CreateComponentWithProperties("BCHART", Pairs());
            Assert.Equal(Tuple.Create("ChartCreated", "guid-1", 1), Next(signals));
            _ctrl.PullProperties(new[] { "Title" });
            Assert.Equal(Tuple.Create("PropertiesPulled", "guid-1", 1), Next(signals));
            _chart.SetProperty("Title", "Weekly");
            Assert.Equal(Tuple.Create("PropertiesPushed", "guid-1", 1), Next(signals));
            // Delete leaves the control's created flag set and only Disconnect clears it, so the 0
            // expected here means the control is disconnected before ChartDeleted is signalled.
            _ctrl.Delete();
            Assert.Equal(Tuple.Create("ChartDeleted", "guid-1", 0), Next(signals));
        }

        [Fact]
        public void SyncCallsReturnFalseWithoutAControl()
        {
            // No control is assigned, so every sync call must give false.
            var chart = new BlpChartComComponent();
            Assert.False(chart.Create(Pairs(), Wait));
            Assert.False(chart.SetPropertySync("Title", "Weekly", Wait));
            Assert.False(chart.SetPropertieSync(Pairs(), Wait));
            Assert.False(chart.PulledPropertySync(new[] { "Title" }, Wait));
        }

        /// <summary>
        /// Fails the test if no signal arrives within Wait.
        /// </summary>
        private static Tuple<string, string, int> Next(BlockingCollection<Tuple<string, string, int>> signals)
        {
            Tuple<string, string, int> signal;
            Assert.True(signals.TryTake(out signal, Wait));
            return signal;
        }
    }
}
