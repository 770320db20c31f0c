/*
 * Drives the app through newline-separated Device scripts and checks store selection, polygon
 * drawing, query failure, chart width, business analysis and crash handling against the map,
 * layers, output log and screen text. Every test begins with Device.Start. Tests that need a
 * failing service point a resource at Nowhere, either inside the Start callback or after the app
 * has started.
 */
using System;
using System.Linq;
using ESRI.ArcGIS.Client.Geometry;
using Xunit;

namespace esridemo.Tests
{
    /// <summary>The rules, branches and error paths that the jobs rest on.</summary>
    public class RuleTests
    {
        /// <summary>
        /// Endpoint the failure tests swap in for a layer or service; every test that uses it
        /// expects the call to fail.
        /// </summary>
        private const string Nowhere = "http://localhost:8399/ArcGIS/rest/services/Nowhere/MapServer/0";

        [Fact]
        public void StoreInfo_APlainMapTapClearsTheSelectionOnlyHalfASecondAfterAStoreTap()
        {
            Device.Start();
            // The plain map tap comes right after the store tap, so the selection is expected to
            // survive it.
            Device.Do("bar 店面信息\ntap 西单\ntapmap");
            Assert.Single(Device.Stores.SelectedGraphics);
            // After 500 ms a second store tap selects that store and centres the map on it at a
            // fixed resolution.
            Device.Do("wait 500\ntap 回龙观");
            MapPoint store = Device.Stores.SelectedGraphics.Single().Geometry as MapPoint;
            Assert.Equal(store.X, Device.Map.Extent.GetCenter().X, 3);
            Assert.Equal(19.1092570712683, Device.Map.Resolution, 6);
            // A plain map tap 500 ms after the store tap now clears both the selection and that
            // store's text.
            Device.Do("wait 500\ntapmap");
            Assert.Empty(Device.Stores.SelectedGraphics);
            Assert.DoesNotContain("text 超市回龙观店", Device.Screen());
        }

        [Fact]
        public void SalesTotal_PolygonDrawingAndAnOutlineWithNoStore()
        {
            Device.Start();
            Device.Do("bar 销售总额\npress 自由手势？");
            // The drawn outline holds no store, and the freehand checkbox is expected to be
            // unchecked again afterwards.
            Device.Do("draw 116.40,40.02 116.42,40.02 116.42,40.04\nwait 1500");
            Assert.Contains("[message] 未选中任何店面", Device.Output);
            Assert.Contains("checkbox 自由手势？ [ ]", Device.Screen());
        }

        [Fact]
        public void SalesTotal_AFailedQueryShowsItsMessageAndHidesTheBusyIndicator()
        {
            Device.Start();
            // The resource is changed after Start, so only the sales query, not the initial load,
            // goes to Nowhere.
            Device.App.Resources["BusinessLayer"] = Nowhere;
            Device.Do("bar 销售总额\ndraw 116.30,39.97 116.34,39.97 116.34,40.09\nwait 1500");
            Assert.Contains("[message] 查询失败:SDS暂不提供空间查询功能", Device.Output);
            Assert.DoesNotContain("查询中......", Device.Screen());
        }

        [Fact]
        public void SalesTotal_TheChartWidensInLandscapeAndNarrowsBackInPortrait()
        {
            Device.Start();
            Device.Do("bar 销售总额\ndraw 116.30,39.97 116.34,39.97 116.34,40.09 116.30,40.09\nwait 1500\nturn landscape", "ok\n");
            Assert.Contains("scrollviewer width 650", Device.Screen());
            Device.Do("turn portrait");
            Assert.Contains("scrollviewer width 420", Device.Screen());
        }

        [Fact]
        public void BusinessAnalysis_ASecondTapReportsOnlyThatStore_AbnormalWhenItsWeekFallsShortByOver500000()
        {
            Device.Start();
            // The second tap comes 5 s after the first. At 4.5 s after it no report has opened; 6
            // s later exactly one has, so the first tap's analysis never navigates.
            Device.Do("bar 营业分析\ntap 中关村\nwait 5000\ntap 回龙观\nwait 4500");
            Assert.DoesNotContain("AnalysisReport", Device.Output);
            Device.Do("wait 6000");
            Assert.Single(Device.Output.Split('\n'), line => line == "[navigated] esridemo.AnalysisReport");
            Assert.Contains("text 营业状况异常!\n预期周收益减少了", Device.Screen());
        }

        [Fact]
        public void BusinessAnalysis_AFailedServiceShowsItsMessageAndRestoresTheMap()
        {
            // The resource is set inside the Start callback, so the service points at Nowhere from
            // the first analysis request.
            Device.Start(app => app.Resources["GPDriveTime"] = Nowhere);
            Device.Do("bar 营业分析\ntap 中关村\nwait 1000");
            Assert.Contains("[message] ServiceArea", Device.Output);
            // Layer 1 back at opacity 1.0 shows the map was restored after the failure.
            Assert.Equal(1.0, Device.Map.Layers[1].Opacity);
            Assert.DoesNotContain("查询服务区", Device.Screen());
        }

        [Fact]
        public void UnhandledError_IsShownWithTheNetworkHintAndEndsTheApp()
        {
            Device.Start(app => app.Resources["BusinessLayer"] = Nowhere);
            Assert.Empty(Device.Stores.Graphics);
            // With the layer unreachable no store graphics load, and opening the store bar throws.
            Assert.Throws<NullReferenceException>(() => Device.Do("bar 店面信息"));
            Assert.EndsWith("\n请检查网络环境", Device.Output.Trim());
        }
    }
}
