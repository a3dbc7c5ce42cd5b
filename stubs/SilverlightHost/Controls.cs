// Stands in for the Silverlight plug-in and the browser page: controls, and the file dialog read
// from standard input.
using System;
using System.Collections.Generic;
using System.IO;

namespace System.Windows.Controls
{
    public class UserControl
    {
    }

    public class OpenFileDialog
    {
        private string[] _paths;

        public bool Multiselect { get; set; }
        public string Filter { get; set; }

        // Shows the dialog's settings, then reads the chosen paths, ';' between several; an empty
        // line is the user's Cancel.
        public bool? ShowDialog()
        {
            Console.WriteLine("OpenFileDialog Multiselect=" + Multiselect + " Filter=" + Filter);
            string line = Console.ReadLine();
            if (string.IsNullOrEmpty(line)) return false;
            _paths = Multiselect ? line.Split(';') : new string[] { line };
            return true;
        }

        public FileInfo File
        {
            get { return Open(_paths[0]); }
        }

        public IEnumerable<FileInfo> Files
        {
            get
            {
                foreach (string path in _paths) yield return Open(path);
            }
        }

        private static FileInfo Open(string path)
        {
            FileInfo info = new FileInfo(path);
            if (!info.Exists) throw new FileNotFoundException("File not found: " + path, path);
            return info;
        }
    }
}
