using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace Silverlight.Tests
{
    /// <summary>
    /// A program of this repository started as the README starts it, as a child process that is
    /// typed to and read from.
    /// </summary>
    public sealed class Child : IDisposable
    {
        public static readonly string Bin = AppContext.BaseDirectory;
        private readonly Process _process;
        private readonly List<string> _lines = new List<string>();
        private int _read;

        public Child(string dll, params string[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
            info.ArgumentList.Add(Path.Combine(Bin, dll));
            foreach (string arg in args) info.ArgumentList.Add(arg);
            _process = Process.Start(info);
            _process.OutputDataReceived += delegate(object sender, DataReceivedEventArgs e)
            {
                if (e.Data == null) return;
                lock (_lines)
                {
                    _lines.Add(e.Data);
                    Monitor.PulseAll(_lines);
                }
            };
            _process.BeginOutputReadLine();
        }

        /// <summary>The host on a page at url, its script object window.page named as the scope.</summary>
        public static Child Host(string url)
        {
            Child host = new Child("SilverlightHost.dll", Path.Combine(Bin, "Silverlight.dll"), url, "page");
            host.Type("uploader.SetScopeName page");
            return host;
        }

        /// <summary>A loopback address on a port that nothing listens on yet.</summary>
        public static string FreePrefix()
        {
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            return "http://127.0.0.1:" + port + "/";
        }

        /// <summary>The upload server stand-in, listening on prefix and saving into folder.</summary>
        public static Child Server(string prefix, string folder, params string[] max)
        {
            Child server = new Child("UploadServer.dll", new[] { prefix, folder }.Concat(max).ToArray());
            server.Next("listening");
            return server;
        }

        public static string TempFile(string name, byte[] data)
        {
            string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, name);
            File.WriteAllBytes(path, data);
            return path;
        }

        public string[] Lines
        {
            get { lock (_lines) return _lines.ToArray(); }
        }

        public void Type(params string[] lines)
        {
            foreach (string line in lines) _process.StandardInput.WriteLine(line);
        }

        /// <summary>The next line, after those already taken, that holds text.</summary>
        public string Next(string text)
        {
            DateTime end = DateTime.Now.AddSeconds(30);
            lock (_lines)
            {
                while (true)
                {
                    for (; _read < _lines.Count; _read++)
                    {
                        if (_lines[_read].Contains(text)) return _lines[_read++];
                    }
                    TimeSpan left = end - DateTime.Now;
                    Assert.True(left > TimeSpan.Zero && Monitor.Wait(_lines, left), "no \"" + text + "\" in:\n" + string.Join("\n", _lines));
                }
            }
        }

        /// <summary>Types a call, and any lines it reads, and gives its answer without the "= ".</summary>
        public string Call(params string[] lines)
        {
            Type(lines);
            return Next("= ").Substring(2);
        }

        /// <summary>Browses the paths and gives the guids of the files queued once the page is told 'OK'.</summary>
        public string[] Browse(params string[] paths)
        {
            Type("uploader.SetMultipleMode true");
            Assert.Equal("True", Call("uploader.Browse", string.Join(";", paths)));
            Next("window.page.OnSilverlightSelect('OK')");
            int count = int.Parse(Call("uploader.GetItemCount"));
            string[] guids = new string[paths.Length];
            for (int i = 0; i < paths.Length; i++) guids[i] = Call("uploader.GetItemInfo " + (count - paths.Length + i)).Split('|')[0];
            return guids;
        }

        public void Dispose()
        {
            if (!_process.HasExited) _process.Kill();
            _process.Dispose();
        }
    }
}
