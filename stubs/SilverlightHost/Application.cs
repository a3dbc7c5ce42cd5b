// Stands in for the Silverlight plug-in and the browser page: the application model of System.Windows.
using System;
using System.Windows.Controls;
using System.Windows.Threading;

namespace System.Windows
{
    public class Application
    {
        public Application()
        {
            Current = this;
        }

        public static Application Current { get; private set; }

        public event EventHandler<StartupEventArgs> Startup;
        public event EventHandler Exit;
        public event EventHandler<ApplicationUnhandledExceptionEventArgs> UnhandledException;

        public UserControl RootVisual { get; set; }

        // The plug-in draws the XAML; nothing is drawn here.
        public static void LoadComponent(object component, Uri resourceLocator)
        {
        }

        internal void RaiseStartup()
        {
            Startup?.Invoke(this, new StartupEventArgs());
        }

        internal void RaiseExit()
        {
            Exit?.Invoke(this, EventArgs.Empty);
        }

        internal bool RaiseUnhandledException(Exception e)
        {
            ApplicationUnhandledExceptionEventArgs args = new ApplicationUnhandledExceptionEventArgs(e);
            UnhandledException?.Invoke(this, args);
            return args.Handled;
        }
    }

    /// <summary>
    /// This stub's StartupEventArgs carries nothing, unlike Silverlight's, which holds the page's
    /// InitParams.
    /// </summary>
    public class StartupEventArgs : EventArgs
    {
    }

    public class ApplicationUnhandledExceptionEventArgs : EventArgs
    {
        public ApplicationUnhandledExceptionEventArgs(Exception ex)
        {
            ExceptionObject = ex;
        }

        public Exception ExceptionObject { get; private set; }
        public bool Handled { get; set; }
    }

    public class Deployment
    {
        public static readonly Deployment Current = new Deployment();

        public Dispatcher Dispatcher { get; } = new Dispatcher();
    }
}
