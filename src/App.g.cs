// What Silverlight's build generates from App.xaml.
using System;
using System.Windows;

namespace Silverlight
{
    public partial class App
    {
        public void InitializeComponent()
        {
            Application.LoadComponent(this, new Uri("/Silverlight;component/App.xaml", UriKind.Relative));
        }
    }
}
