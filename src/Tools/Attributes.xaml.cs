/*
 * Shows one graphic as the only item of the list box. The graphic is taken from the
 * "IdentifyGraphic" app parameter, which the info window stores before navigating here.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;
using ESRI.ArcGIS.Client;
using ESRI.ArcGIS.Client.Geometry;

namespace esridemo
{
    public partial class Attributes : PhoneApplicationPage
    {
        private Graphic _graphic;
        public Attributes()
        {
            InitializeComponent();
            this._graphic = (Application.Current as App).AppParameters["IdentifyGraphic"] as Graphic;
            var collection = new GraphicCollection();
            collection.Add(_graphic);
            listbox.ItemsSource = collection;
        }


    }
}
