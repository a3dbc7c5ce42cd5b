// Stands in for the Silverlight plug-in and the browser page: the page, its script and the bridge to it.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows.Threading;

namespace System.Windows.Browser
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ScriptableTypeAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property)]
    public class ScriptableMemberAttribute : Attribute
    {
    }

    public static class HtmlPage
    {
        internal static readonly Dictionary<string, object> ScriptableObjects = new Dictionary<string, object>();

        public static HtmlDocument Document { get; } = new HtmlDocument();
        public static HtmlWindow Window { get; } = new HtmlWindow();
        public static HtmlElement Plugin { get; } = new HtmlElement();

        public static void RegisterScriptableObject(string scriptKey, object instance)
        {
            ScriptableObjects[scriptKey] = instance;
        }
    }

    public class HtmlDocument
    {
        public Uri DocumentUri { get; internal set; }
    }

    public class HtmlElement
    {
        public Dispatcher Dispatcher
        {
            get { return Deployment.Current.Dispatcher; }
        }
    }

    public class HtmlWindow
    {
        // The one object that the page's script defines, window.<name>.
        internal string PageObject;

        // Prints the script; one that calls into any other window.X fails as in a browser.
        public object Eval(string code)
        {
            Console.WriteLine(code);
            foreach (Match m in Regex.Matches(code, @"window\.(\w+)"))
            {
                if (m.Groups[1].Value != PageObject)
                    throw new InvalidOperationException("window." + m.Groups[1].Value + " is undefined");
            }
            return null;
        }
    }
}
