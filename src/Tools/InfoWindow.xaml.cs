/*
 * A small control placed in an element layer that shows a graphic's Name attribute. Its button
 * unselects the graphic and removes the control from the layer. Tapping its canvas stores the
 * graphic in the app parameters and navigates the cached main page to the attributes page.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using Microsoft.Phone.Controls;
using ESRI.ArcGIS.Client;
using ESRI.ArcGIS.Client.Geometry;

namespace esridemo.Tools
{
    public partial class InfoWindow : UserControl
    {
        private ElementLayer _eLayer;
        private Graphic _graphic;

        public Graphic Graphic
        {
            get { return _graphic; }
            set { _graphic = value; }
        }

        public ElementLayer ELayer
        {
            get { return _eLayer; }
            set { _eLayer = value; }
        }

        public InfoWindow(ElementLayer eLayer, Graphic g)
        {
            InitializeComponent();
            ELayer = eLayer;
            Graphic = g;
            // A Name value that is not a string gives null text.
            this.tbName.Text = g.Attributes["Name"] as string;
        }

        private void btn_Click(object sender, RoutedEventArgs e)
        {
            // Unselects the graphic before the control removes itself, so the map no longer shows
            // it as selected.
            this.Graphic.UnSelect();
            ELayer.Children.Remove(this);
        }

        private void Canvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // An existing entry is overwritten because Add would throw on a duplicate key. The
            // "MainPage" entry is cached by the main page's layer handler, and navigation goes
            // through that page's NavigationService.
            App mainapp = Application.Current as App;
            //判断事先是否已经有了IdentifyGraphic被选择，若没有则添加
            if (mainapp.AppParameters.ContainsKey("IdentifyGraphic"))
                mainapp.AppParameters["IdentifyGraphic"] = this.Graphic;
            else
                mainapp.AppParameters.Add("IdentifyGraphic", this.Graphic);
            (mainapp.AppParameters["MainPage"] as PhoneApplicationPage).NavigationService.Navigate(new Uri("/Tools/Attributes.xaml", UriKind.Relative));
        }
    }
}
