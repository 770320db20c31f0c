/*
 * Builds a sales report for one store when the page is opened. It reads the store's population
 * from the query string, and it reads the store list, the chosen store and a map snapshot from the
 * app's shared AppParameters, then fills the page's text blocks. Sales for all stores over thirty
 * daily attributes give a per-person daily spend. Scaled by the store's population, that spend
 * gives a predicted week, which is compared with the store's own last seven days.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using ESRI.ArcGIS.Client;
using System.Windows.Media.Imaging;

namespace esridemo
{
    public partial class AnalysisReport : PhoneApplicationPage
    {
        GraphicCollection _Stores = new GraphicCollection();
        double _TotalPopulation = 4376609;
        double _StorePopulation = 0;
        Graphic _AnalysisStore = null;

        public AnalysisReport()
        {
            InitializeComponent();
        }

        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            string strPopulation = string.Empty;
            // Without a population parameter the store population stays 0, so the weekly
            // prediction below is also 0.
            if (NavigationContext.QueryString.TryGetValue("population", out strPopulation))
                _StorePopulation = double.Parse(strPopulation);

            // AppParameters must already hold these entries; a missing one yields null, and the
            // loop or attribute reads below then throw.
            _Stores = (Application.Current as App).AppParameters["AllStores"] as GraphicCollection;
            _AnalysisStore = (Application.Current as App).AppParameters["AnalysisGraphic"] as Graphic;

            double TotalSales = 0;
            foreach (Graphic graphic in _Stores)
            {
                for (int i = 1; i <= 30; i++)
                {
                    string strDay = string.Empty;
                    // Day keys pad the day to two digits: i = 5 gives "D1105" and i = 12 gives
                    // "D1112". Each value must be a boxed double, or the cast throws.
                    if (i < 10)
                        strDay = "D110" + i.ToString();
                    else
                        strDay = "D11" + i.ToString();

                    TotalSales += (double)graphic.Attributes[strDay];
                }
            }

            tbTotalPopulation.Text = _TotalPopulation.ToString("###,###");
            tbTotalSales.Text = TotalSales.ToString("###,###.0");
            // Per-person daily spend: for example, 3,000,000 total over 1,000,000 people and 30
            // days gives 0.10.
            tbConsumptionPower.Text = (TotalSales / _TotalPopulation / 30).ToString("0.00") + "/天";

            tbStoreName.Text = _AnalysisStore.Attributes["Name"].ToString();
            tbStorePopulation.Text = Math.Round(_StorePopulation).ToString("###,###");
            // Continuing the example, a store population of 200,000 predicts 0.10 × 200,000 × 7 =
            // 140,000 for a week.
            tbSalesPredictWeek.Text = (TotalSales / _TotalPopulation / 30 * _StorePopulation * 7).ToString("###,###.0");

            double sales = 0;
            // Days 24 to 30 inclusive are seven days, matching the seven-day prediction.
            for (int i = 24; i <= 30; i++)
            {
                string strDay = string.Empty;
                if (i < 10)
                    strDay = "D110" + i.ToString();
                else
                    strDay = "D11" + i.ToString();

                sales += (double)_AnalysisStore.Attributes[strDay];
            }
            tbSales7Days.Text = sales.ToString("###,###.0");

            // The two texts formatted above are parsed back. If the prediction exceeds actual
            // sales by more than 500,000, the warning message is shown with that shortfall;
            // otherwise the normal message is shown.
            tbConclusion.Text = (double.Parse(tbSalesPredictWeek.Text) - double.Parse(tbSales7Days.Text)) > 500 * 1000 ?  "营业状况异常!\n预期周收益减少了" + (double.Parse(tbSalesPredictWeek.Text) - double.Parse(tbSales7Days.Text)).ToString("###,###.0") + "\n可能是该店服务区内新增竞争对手或竞争对手进行促销活动\n建议做出营业策略调整": "营业状况正常";
            tbCaptain.Text = _AnalysisStore.Attributes["Captain"].ToString();
            tbTel.Text = _AnalysisStore.Attributes["Tel"].ToString();

            image.Source = (Application.Current as App).AppParameters["MapImage"] as WriteableBitmap;
        }
    }
}
