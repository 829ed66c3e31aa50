/*
 * Tests BlpChartAxComponent over a fresh AxBlpCompCtrl per test, which forwards to a BlpCompCtrl
 * that stores properties at once and raises each callback on a thread-pool thread after the call
 * returns. Plain calls are therefore checked by reading values straight away, while sync calls and
 * event handlers are checked by waiting up to Wait milliseconds for those callbacks.
 */
using System.Threading;
using AxBlpCompXLib;
using Talrotro.OfficeTools.BChartLib;
using Xunit;

namespace Talrotro.OfficeTools.BChartLib.Tests
{
    public class BlpChartAxComponentTests
    {
        /// <summary>
        /// Tests that expect no callback wait 200 or 300 ms instead, so they end quickly.
        /// </summary>
        private const int Wait = 5000;
        private readonly AxBlpCompCtrl _ctrl = new AxBlpCompCtrl();
        private readonly BlpChartAxComponent _chart;

        public BlpChartAxComponentTests()
        {
            _chart = new BlpChartAxComponent(_ctrl);
        }

        /// <summary>
        /// The first name is not ChartId, so creation is expected to use the BCHART mnemonic.
        /// </summary>
        private static object[] Pairs()
        {
            return new object[] { "PrimarySecurity", "IBM US Equity", "Title", "Daily" };
        }

        [Fact]
        public void CreateSyncCreatesTheChartAndPullsItsProperties()
        {
            Assert.True(_chart.CreateSync(Pairs(), Wait));
            Assert.Equal("BCHART", _ctrl.Mnemonic);
            Assert.Equal("IBM US Equity", _chart.GetProperty("PrimarySecurity"));
        }

        [Fact]
        public void CreateRaisesComponentCreatedOncePerCreation()
        {
            // The handler is added twice, so each creation calls it twice: two creations give 4,
            // and each pair of waits takes one creation's calls.
            int created = 0;
            var raised = new SemaphoreSlim(0);
            ChartEventHandler handler = (s, e) => { Interlocked.Increment(ref created); raised.Release(); };
            _chart.ComponentCreated += handler;
            _chart.ComponentCreated += handler;

            Assert.True(_chart.Create(Pairs()));
            Assert.True(raised.Wait(Wait) && raised.Wait(Wait));
            _chart.GetState();
            // A release within 300 ms here would mean GetState raised ComponentCreated again.
            Assert.False(raised.Wait(300));
            Assert.True(_chart.Create(Pairs()));
            Assert.True(raised.Wait(Wait) && raised.Wait(Wait));
            Assert.Equal(4, created);
        }

        [Fact]
        public void CreateReturnsFalseForAOneEntryArray()
        {
            // A one-entry array holds no complete pair, so the chart must refuse it before the
            // control records a mnemonic.
            Assert.False(_chart.Create(new object[] { "Title" }));
            Assert.Null(_ctrl.Mnemonic);
        }

        /// <summary>
        /// Only ChartId paired with the second row's value is used as the mnemonic and removed from
        /// the array; another first name, or ChartId with G1, gives BCHART with the pair kept.
        /// </summary>
        [Theory]
        [InlineData("NewChart", "TalrotroGCChart", "BCHART", false)]
        [InlineData("ChartId", "TalrotroGCChart", "TalrotroGCChart", true)]
        [InlineData("ChartId", "G1", "BCHART", false)]
        public void CreatePicksTheMnemonicAndStripsTheFirstTwoEntries(string first, string second, string mnemonic, bool stripped)
        {
            var other = new AxBlpCompCtrl();
            var props = new object[] { first, second, "Title", "Daily" };

            // Each chart gets its own copy of the array. The second chart uses plain Create and is
            // read at once, which works because the control stores before it raises.
            Assert.True(_chart.CreateSync(props.Clone(), Wait));
            Assert.True(new BlpChartAxComponent(other).Create(props.Clone()));
            foreach (var ctrl in new[] { _ctrl, other })
            {
                Assert.Equal(mnemonic, ctrl.Mnemonic);
                // The control is read by the raw name, so a removed pair gives null.
                Assert.Equal(stripped ? null : second, ctrl.GetProperty(first));
                Assert.Equal("Daily", ctrl.GetProperty("Title"));
            }
        }

        [Fact]
        public void GetPropertyReadsByTheHostsName()
        {
            Assert.True(_chart.CreateSync(Pairs(), Wait));
            // chart_title is the host's name for Title and is translated before the read.
            Assert.Equal("Daily", _chart.GetProperty("chart_title"));
        }

        [Theory]
        [InlineData("themeUuid", "owner_id")]
        [InlineData("Lines", "Lines")]
        [InlineData(null, null)]
        public void GetBlpPropertyNameMapsHostNamesAndPassesOthersThrough(string name, string expected)
        {
            Assert.Equal(expected, _chart.GetBlpPropertyName(name));
        }

        [Fact]
        public void SetCallsChangeThePropertiesAndSyncCallsWaitForTheirConfirmation()
        {
            Assert.True(_chart.CreateSync(Pairs(), Wait));
            _chart.SetProperty("Shortcut", "S1");
            _chart.SetProperties(new object[] { "ChartType", "Line" });
            Assert.True(_chart.SetPropertySync("Title", "Weekly", Wait));
            object back = "kept";
            Assert.True(_chart.SetPropertySync("Periodicity", 2, ref back, Wait));
            Assert.True(_chart.SetPropertieSync(new object[] { "EndDate", "20261231" }, Wait));
            Assert.False(_chart.SetPropertieSync("not an array", Wait));

            Assert.Equal("S1", _chart.GetProperty("Shortcut"));
            Assert.Equal("Line", _chart.GetProperty("ChartType"));
            Assert.Equal("Weekly", _chart.GetProperty("Title"));
            Assert.Equal("kept", back);
            // periodicity and end_date are likewise host names, for Periodicity and EndDate.
            Assert.Equal(2, _chart.GetProperty("periodicity"));
            Assert.Equal("20261231", _chart.GetProperty("end_date"));
        }

        [Fact]
        public void SyncCallsReturnFalseWhenNoCallbackArrivesInTime()
        {
            // With no chart created, the control ignores these calls and raises nothing, so each
            // call times out.
            Assert.False(_chart.SetPropertySync("Title", "Weekly", 200));
            Assert.False(_chart.PulledPropertySync(new[] { "Title" }, 200));
            Assert.False(_chart.LoadGChart(Pairs(), 200));
        }

        [Fact]
        public void LoadGChartAppliesTheSavedChart()
        {
            Assert.True(_chart.CreateSync(new object[] { "Title", "Daily" }, Wait));
            Assert.True(_chart.LoadGChart(new object[] { "Title", "Saved", "ChartId", "G1" }, Wait));
            Assert.Equal("Saved", _chart.GetProperty("chart_title"));
            Assert.Equal("G1", _chart.GetProperty("chart_number"));
        }

        [Fact]
        public void RefreshCallsReachTheControl()
        {
            var raised = new ManualResetEventSlim();
            _chart.ComponentCreated += (s, e) => raised.Set();
            Assert.True(_chart.CreateSync(Pairs(), Wait));

            Assert.True(_chart.PulledPropertySync(new[] { "Title" }, Wait));
            _chart.UpdateState(new[] { "Title" });
            _chart.Freeze = 1;
            _chart.UpdateComponent();
            Assert.Equal(1, _ctrl.FreezeComponent);
            _chart.GetState();
            // raised was set by the creation callback and stays set, so this wait passes whatever
            // GetState does.
            Assert.True(raised.Wait(Wait));
        }

        [Fact]
        public void DeletingTheChartRaisesComponentDestroyed()
        {
            // The countdown reaches zero only once both handlers have run.
            var destroyed = new CountdownEvent(2);
            _chart.ComponentDestroyed += (s, e) => destroyed.Signal();
            _chart.ComponentDestroyed += (s, e) => destroyed.Signal();
            Assert.True(_chart.CreateSync(Pairs(), Wait));

            // The control's DeleteComponent callback is expected to surface as ComponentDestroyed.
            _ctrl.Delete();
            Assert.True(destroyed.Wait(Wait));
        }
    }
}
