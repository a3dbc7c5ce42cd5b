// What Silverlight's build generates from Page.xaml.
using System;
using System.Windows;

namespace Silverlight
{
    public partial class Page
    {
        public void InitializeComponent()
        {
            Application.LoadComponent(this, new Uri("/Silverlight;component/Page.xaml", UriKind.Relative));
        }
    }
}
