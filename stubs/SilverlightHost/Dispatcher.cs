// Stands in for the Silverlight plug-in and the browser page: the one UI thread and its queue.
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace System.Windows.Threading
{
    public class Dispatcher
    {
        private readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();

        public Dispatcher()
        {
            Thread thread = new Thread(Run);
            thread.IsBackground = true;
            thread.Start();
        }

        public void BeginInvoke(Action a)
        {
            _queue.Add(a);
        }

        // Runs the queued work in order. What it throws goes to the application's
        // UnhandledException; when no handler sets Handled, the host ends with it.
        private void Run()
        {
            foreach (Action a in _queue.GetConsumingEnumerable())
            {
                try
                {
                    a();
                }
                catch (Exception e)
                {
                    if (Application.Current == null || !Application.Current.RaiseUnhandledException(e)) throw;
                }
            }
        }
    }
}
