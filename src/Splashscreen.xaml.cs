/*
 * Startup control whose constructor only loads its XAML markup.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Net.NetworkInformation;

namespace esridemo
{
    public partial class Splashscreen : UserControl
    {
        public Splashscreen()
        {
            InitializeComponent();
        }
    }
}
