// Stands in for the Silverlight plug-in and the browser page: loads the application, as the plug-in
// does, and takes the page's script calls from standard input.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Browser;

namespace SilverlightHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.Error.WriteLine("usage: SilverlightHost <app.dll> <page-url> <page-object>");
                return 2;
            }
            Assembly assembly = Assembly.LoadFrom(Path.GetFullPath(args[0]));
            Type appType = assembly.GetTypes().First(t => t.IsSubclassOf(typeof(Application)));
            HtmlPage.Document.DocumentUri = new Uri(args[1]);
            HtmlPage.Window.PageObject = args[2];
            OnUIThread(delegate { ((Application)Activator.CreateInstance(appType)).RaiseStartup(); });
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                OnUIThread(delegate { Call(line); });
            }
            OnUIThread(delegate { Application.Current.RaiseExit(); });
            return 0;
        }

        // Runs the work on the UI thread and returns once it has.
        private static void OnUIThread(Action a)
        {
            using (ManualResetEventSlim done = new ManualResetEventSlim())
            {
                Deployment.Current.Dispatcher.BeginInvoke(delegate
                {
                    try { a(); }
                    finally { done.Set(); }
                });
                done.Wait();
            }
        }

        // "<registered name>.<member> [arg ...]"; only [ScriptableMember] members answer.
        private static void Call(string line)
        {
            string[] words = line.Split(' ');
            string[] args = words.Skip(1).ToArray();
            int dot = words[0].LastIndexOf('.');
            try
            {
                object target = HtmlPage.ScriptableObjects[words[0].Substring(0, dot)];
                string name = words[0].Substring(dot + 1);
                MemberInfo member = target.GetType().GetMembers()
                    .FirstOrDefault(m => m.Name == name && m.IsDefined(typeof(ScriptableMemberAttribute)));
                object result;
                if (member == null) throw new MissingMemberException(words[0] + " is not a scriptable member");
                // Properties can only be read here, while the browser bridge also lets script set
                // a scriptable property.
                if (member is PropertyInfo property)
                {
                    result = property.GetValue(target);
                }
                else
                {
                    MethodInfo method = (MethodInfo)member;
                    ParameterInfo[] parameters = method.GetParameters();
                    if (parameters.Length != args.Length)
                        throw new TargetParameterCountException(words[0] + " takes " + parameters.Length + " arguments");
                    object[] values = new object[args.Length];
                    for (int i = 0; i < args.Length; i++)
                        values[i] = Convert.ChangeType(args[i], parameters[i].ParameterType, CultureInfo.InvariantCulture);
                    result = method.Invoke(target, values);
                    if (method.ReturnType == typeof(void)) return;
                }
                Console.WriteLine("= " + (result ?? "null"));
            }
            catch (Exception e)
            {
                if (e is TargetInvocationException) e = e.InnerException;
                Console.WriteLine("error: " + e.Message);
            }
        }
    }
}
