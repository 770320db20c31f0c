/*
 * Drives the whole app one job at a time: each test calls Device.Start, then feeds scripted input
 * commands to Device.Do and checks the printed output, the text from Device.Screen and the map's
 * layers, symbols and extent. Expected figures are worked out from the store graphics' own D11 day
 * attributes rather than written in, so sums, percentages and symbol sizes follow whatever data
 * the app loads. Device.Start must come first in every test, because the later commands and the
 * checks on Device.Stores, Device.Map and Device.App rely on the state it sets up.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows.Controls.Primitives;
using ESRI.ArcGIS.Client;
using ESRI.ArcGIS.Client.Geometry;
using ESRI.ArcGIS.Client.Symbols;
using Xunit;

namespace esridemo.Tests
{
    /// <summary>One test a job, each driving the app as the phone does.</summary>
    public class JobTests
    {
        [Fact]
        public void Start_LoadsTheStoresAndShowsTheBarAfterTheSplash()
        {
            var clock = Stopwatch.StartNew();
            Device.Start();
            // Wall-clock bounds: Start must take at least 4 s and at most 7.5 s, so this test
            // depends on real timing.
            Assert.InRange(clock.ElapsedMilliseconds, 4000, 7500);
            Assert.Contains("[navigated] esridemo.MainPage", Device.Output);
            Assert.Equal(8, Device.Stores.Graphics.Count);
            // Assert.Same checks identity: every store must share the one SuperMarket resource
            // instance, and AppParameters must hold the very page and graphics collection, not
            // copies.
            Assert.All(Device.Stores.Graphics, g => Assert.Same(Device.App.Resources["SuperMarket"], g.Symbol));
            Assert.Same(Emulator.Phone.Page, Device.App.AppParameters["MainPage"]);
            Assert.Same(Device.Stores.Graphics, Device.App.AppParameters["AllStores"]);
            Assert.Empty(Popup.Opened);
            Assert.Contains("appbar [店面信息] [销售总额] [时间查询] [营业分析] [Bing Maps] [清空操作]", Device.Screen());
        }

        [Fact]
        public void BaseMapSwitch_CrossFadesTheTwoMapsAndFlipsTheMenuText()
        {
            Device.Start();
            Device.Do("menu Bing Maps\nwait 600");
            Assert.True(Device.Map.Layers[0].Visible);
            // After the fade to Bing Maps, layer 0 must be visible at full opacity and layer 1
            // fully transparent; switching back hides layer 0 and returns layer 1 to 1.0.
            Assert.Equal(new[] { 1.0, 0.0 }, new[] { Device.Map.Layers[0].Opacity, Device.Map.Layers[1].Opacity });
            // The menu item now names the other base map, so the same command text is not reused
            // for the way back.
            Assert.Contains("[ArcGIS EMapZone]", Device.Screen());
            Device.Do("menu ArcGIS EMapZone\nwait 600");
            Assert.False(Device.Map.Layers[0].Visible);
            Assert.Equal(1.0, Device.Map.Layers[1].Opacity);
            Assert.Contains("[Bing Maps]", Device.Screen());
        }

        [Fact]
        public void StoreInfo_CentresTheStoreAndOpensItsAttributes()
        {
            Device.Start();
            Device.Do("bar 店面信息\ntap 中关村");
            Graphic store = Device.Stores.SelectedGraphics.Single();
            Assert.Equal("超市中关村店", store.Attributes["Name"]);
            MapPoint centre = Device.Map.Extent.GetCenter();
            // The map centre must match the store to three decimals and the resolution to six.
            Assert.Equal((store.Geometry as MapPoint).X, centre.X, 3);
            Assert.Equal((store.Geometry as MapPoint).Y, centre.Y, 3);
            Assert.Equal(19.1092570712683, Device.Map.Resolution, 6);
            Device.Do("press 超市中关村店");
            Assert.Contains("[navigated] esridemo.Attributes", Device.Output);
            string attributes = Device.Screen();
            Assert.Contains("text 王芳", attributes);
            Assert.Contains("text 633,795.00", attributes);
            // "back" leaves the attributes page; pressing btn must then clear the selection and
            // remove the store's text from the screen.
            Device.Do("back\npress btn");
            Assert.Empty(Device.Stores.SelectedGraphics);
            Assert.DoesNotContain("text 超市中关村店", Device.Screen());
        }

        [Fact]
        public void SalesTotal_SumsThePastWeekOfTheOutlinedStoresAndChartsThem()
        {
            Device.Start();
            Assert.Contains("checkbox 自由手势？", Device.Do("bar 销售总额\nscreen"));
            // The stores are picked by name, and the drawn rectangle from 116.30 to 116.34 and
            // 39.97 to 40.09 is expected to enclose exactly these two, as the "2" in the message
            // requires.
            var chosen = Device.Stores.Graphics.Where(g => g.Attributes["Name"].ToString().Contains("回龙观") || g.Attributes["Name"].ToString().Contains("中关村")).ToList();
            double sum = Week(chosen.ToArray());
            double total = Week(Device.Stores.Graphics.ToArray());
            Device.Do("draw 116.30,39.97 116.34,39.97 116.34,40.09 116.30,40.09\nwait 1500", "ok\n");
            // "###,###.0" groups thousands and keeps one decimal, e.g. 1234567.89 gives
            // "1,234,567.9".
            Assert.Contains(string.Format("选中了2个店面\n\n过去一周营业额之和：{0}", sum.ToString("###,###.0")), Device.Output);
            Assert.Contains("[navigated] esridemo.Tools.SpatialQueryChart", Device.Output);
            string chart = Device.Screen();
            Assert.Contains("chart Column: " + string.Join("; ", chosen.Select(g => g.Attributes["Name"] + "=" + Week(g))), chart);
            // The pie has two slices, the chosen stores' week and the rest of the total; a sum of
            // 250 against a total of 1000 would show "25.00%".
            Assert.Contains("chart Pie: =" + sum + "; =" + (total - sum), chart);
            Assert.Contains("所选店面近一周营业额之和占总营业额 " + (sum / total * 100).ToString("0.00") + "%", chart);
        }

        [Fact]
        public void TimeQuery_SizesEachStoreByTheChosenDaysSales()
        {
            Device.Start();
            Device.Do("bar 时间查询\nwait 400");
            AssertSizesAndLabels(1);
            Device.Do("press 连续查看\nwait 450");
            Assert.Contains("text 时间:11月2日", Device.Screen());
            Device.Do("press 连续查看\nslide 15");
            Assert.False(Device.Stores.Visible);
            Assert.Contains("text 时间:11月15日", Device.Screen());
            AssertSizesAndLabels(15);
            var symbols = (Device.Map.Layers[3] as GraphicsLayer).Graphics;
            var labels = Device.Map.Layers[4] as GraphicsLayer;
            // Three distinct widths mean day 15's sales fall into all three size classes.
            Assert.Equal(3, symbols.Select(g => (g.Symbol as PictureMarkerSymbol).Width).Distinct().Count());
            Assert.False(labels.Visible);
            Device.Map.Zoom(3);
            Assert.True(labels.Visible);
            // From day 15, playing for 1050 ms is expected to advance two days to the 17th.
            Device.Do("press 连续查看\nwait 1050");
            Assert.Contains("text 时间:11月17日", Device.Screen());
            // Playing on from day 30 is expected to wrap round to day 1.
            Device.Do("press 连续查看\nslide 30\npress 连续查看\nwait 450");
            Assert.Contains("text 时间:11月1日", Device.Screen());
            // Clearing and choosing the tool again must restart at day 1.
            Device.Do("press 连续查看\nslide 30\nmenu 清空操作\nwait 400\nbar 时间查询\nwait 400");
            Assert.Contains("text 时间:11月1日", Device.Screen());
            AssertSizesAndLabels(1);
        }

        /// <summary>Each store's symbol is small, middle or large by the day's sales against thirds of the
        /// sales range over all days, and its label shows the sales.</summary>
        private static void AssertSizesAndLabels(int day)
        {
            var symbols = (Device.Map.Layers[3] as GraphicsLayer).Graphics;
            var labels = Device.Map.Layers[4] as GraphicsLayer;
            // Sales of every store over days 1 to 30; Math.Min with 0 measures the range from zero
            // unless a value is negative, so a maximum of 90000 gives a third of 30000, and sales
            // of 25000, 45000 and 70000 give widths 20, 40 and 60.
            double[] all = Device.Stores.Graphics.SelectMany(g => Enumerable.Range(1, 30).Select(d => (double)g.Attributes["D11" + d.ToString("00")])).ToArray();
            double third = (all.Max() - Math.Min(0, all.Min())) / 3;
            foreach (Graphic store in Device.Stores.Graphics)
            {
                double sales = (double)store.Attributes["D11" + day.ToString("00")];
                var symbol = symbols.Single(g => g.Geometry == store.Geometry).Symbol as PictureMarkerSymbol;
                Assert.Equal(sales <= third ? 20 : sales <= 2 * third ? 40 : 60, symbol.Width);
                // "###,###" rounds to whole units with thousands separators, e.g. 12345.6 gives
                // "12,346".
                Assert.Contains(labels.Graphics, g => (g.Symbol as TextSymbol).Text == sales.ToString("###,###"));
            }
        }

        [Fact]
        public void BusinessAnalysis_DrawsTheServiceAreasThenReportsTheStore()
        {
            Device.Start();
            Device.Do("bar 营业分析\ntap 中关村\nwait 1000");
            // During the analysis layer 1 is dimmed to 0.3 while the two service-area polygons are
            // drawn on layer 3.
            Assert.Equal(0.3, Device.Map.Layers[1].Opacity, 6);
            Assert.Equal(2, (Device.Map.Layers[3] as GraphicsLayer).Graphics.Count(g => g.Geometry is Polygon));
            Assert.Contains("text 查询服务区内人口数......", Device.Screen());
            Device.Do("wait 9000");
            Assert.Contains("[navigated] esridemo.AnalysisReport", Device.Output);
            string report = Device.Screen();
            foreach (string line in new[] { "text 4,376,609", "text 超市中关村店", "text 633,795", "text 营业状况正常", "text 王芳" })
                Assert.Contains(line, report);
        }

        [Fact]
        public void BatchAnalysis_PutsTheAlarmSymbolOnTheHuilongguanStore()
        {
            Device.Start();
            Device.Do("bar 营业分析\npress 批量分析\nwait 3000");
            foreach (Graphic store in Device.Stores.Graphics)
                Assert.Same(Device.App.Resources[store.Attributes["Name"].ToString().Contains("回龙观") ? "SuperMarketAlarm" : "SuperMarket"], store.Symbol);
            // Batch analysis must leave layer 1 at full opacity and must not open the report page.
            Assert.Equal(1.0, Device.Map.Layers[1].Opacity);
            Assert.DoesNotContain("AnalysisReport", Device.Output);
        }

        [Fact]
        public void Clear_SwitchesTheActiveToolOffAndChoosingItAgainDoesNothing()
        {
            Device.Start();
            // Choosing the tool a second time must change nothing, leaving five layers; clearing
            // must remove the two added layers and show the stores again.
            Device.Do("bar 时间查询\nbar 时间查询");
            Assert.Equal(5, Device.Map.Layers.Count);
            Device.Do("menu 清空操作\nwait 400");
            Assert.Equal(3, Device.Map.Layers.Count);
            Assert.True(Device.Stores.Visible);
        }

        [Fact]
        public void KeyZ_ZoomsTheMapOut()
        {
            Device.Start();
            double resolution = Device.Map.Resolution;
            Device.Do("key Z");
            // One Z key press must exactly double the resolution, i.e. zoom out by a factor of
            // two.
            Assert.Equal(2 * resolution, Device.Map.Resolution, 6);
        }

        [Fact]
        public void Closing_ClearsTheSharedParameters()
        {
            Device.Start();
            Device.Do("back");
            // Going back from the main page closes the app, which must set AppParameters to null.
            Assert.Null(Device.App.AppParameters);
        }

        /// <summary>The past week's sales of the stores, added in the app's order.</summary>
        private static double Week(params Graphic[] stores)
        {
            // Sums keys D1124 to D1130 one after another from 0.0, so the double matches a sum
            // done in the same order exactly, which the string comparisons of sums and percentages
            // need.
            return stores.SelectMany(g => Enumerable.Range(24, 7).Select(d => (double)g.Attributes["D11" + d])).Aggregate(0.0, (a, b) => a + b);
        }
    }
}
