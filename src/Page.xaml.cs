/*
 * Lets a web page pick local files through a Silverlight file dialog and post each one to a server
 * URL as multipart form data, splitting large files into a series of separate POST requests. The
 * page's script drives the Uploader object: it configures the dialog, browses, reads the list of
 * selected items, and starts or cancels uploads by GUID. Each selected file becomes a FileItem,
 * which runs its upload as a chain of callbacks. SendNextPart opens a request, _OnGetRequestStream
 * writes one chunk between the multipart prefix and suffix, and _OnGetResponse either finishes or
 * starts the next chunk. Progress, replies and errors go back to the page through a script
 * function on the window object named by the scope name, so that name must be set before any
 * upload starts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Browser;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Threading;

namespace Silverlight
{
    public partial class Page : UserControl
    {
        public Page()
        {
            InitializeComponent();
        }
    }

    /// <summary>
    /// Upload state for one file. sendlen counts the bytes already written and drives both the next
    /// chunk size and the partial-upload header. Once isdisposed is set, every pending callback
    /// returns without doing anything.
    /// </summary>
    public class FileItem
    {
        /// <summary>
        /// Identifies the item in every script callback and in the Upload, Cancel and GetItemInfo
        /// calls.
        /// </summary>
        public Guid guid = Guid.NewGuid();
        public FileInfo info;
        private Uploader uploader;
        private HttpWebRequest req;
        private HttpWebResponse res;
        private Stream reqstream;
        private FileStream stream;
        /// <summary>
        /// The prefix and suffix are built once per Upload and reused for every part, so all parts
        /// share one boundary.
        /// </summary>
        private byte[] prefix;
        private byte[] suffix;
        private DateTime dtstart; // realtime
        private string boundary;
        private Uri uri;
        private bool isdisposed = false;
        private int filelen = 0;
        private int sendlen = 0;
        private int partlen = 0;
        /// <summary>
        /// 256 KB read buffer shared by the disk pre-read and the request writer; a part larger
        /// than this is copied in several reads.
        /// </summary>
        private byte[] buffer = new byte[1024 * 256];
        private DateTime _lastreporttime = DateTime.MinValue;
        public FileItem(Uploader theuploader, FileInfo theinfo)
        {
            uploader = theuploader;
            info = theinfo;
        }

        /// <summary>
        /// Wraps an async callback so that it runs on the captured synchronization context,
        /// or on the deployment dispatcher when there is none.
        /// </summary>
        private static AsyncCallback WrapCallback(AsyncCallback callback)
        {
            // Captured when WrapCallback is called, on the thread that starts the request, so the
            // completion is posted back to that context.
            SynchronizationContext context = SynchronizationContext.Current;
            return delegate(IAsyncResult result)
            {
                if (context != null)
                {
                    context.Post(delegate(object e) { callback(result); }, null);
                }
                else
                {
                    Deployment.Current.Dispatcher.BeginInvoke(delegate { callback(result); });
                }
            };
        }

        /// <summary>
        /// If the file cannot be opened, an "open" error is fired and nothing is sent.
        /// </summary>
        public void Upload(string url)
        {
            dtstart = DateTime.Now;
            // A relative url is resolved against the address of the hosting page.
            uri = new Uri(HtmlPage.Document.DocumentUri, url);
            boundary = "--------" + Guid.NewGuid().ToString();
            filelen = (int)info.Length; // file length should be below 2 GB.
            StringBuilder form = new StringBuilder();
            form.Append("--");
            form.Append(boundary);
            form.Append("\r\n");
            // Only the file's name is sent, behind a fixed drive prefix, never its real path.
            form.Append("Content-Disposition: form-data; name=\"UploaderFile\"; filename=\"C:\\");
            form.Append(info.Name);
            form.Append("\"");
            form.Append("\r\n");
            form.Append("\r\n");
            prefix = System.Text.Encoding.UTF8.GetBytes(form.ToString());

            form = new StringBuilder();
            form.Append("\r\n");
            form.Append("--");
            form.Append(boundary);
            form.Append("\r\n");
            suffix = System.Text.Encoding.UTF8.GetBytes(form.ToString());

            try
            {
                stream = info.OpenRead();
            }
            catch (Exception e)
            {
                FireEvent("error", "open", e.Message);
                return;
            }

            // Reports 0 of filelen before the first part goes out.
            ReportProgress();
            SendNextPart();
        }

        /// <summary>
        /// Picks the size of the next part. Once bytes have been sent, it uses the average rate
        /// since the start: 1 MB in 2 s gives 512 KB. After 5 s that rate is doubled and after 10 s
        /// quadrupled, so a part covers about two or four seconds of transfer. The result is
        /// clamped to between 64 KB and 3 MB.
        /// </summary>
        private int CalcPartLen()
        {
            if (sendlen != 0)
            {
                System.TimeSpan ts = DateTime.Now - dtstart;
                if (ts.TotalSeconds > 0)
                {
                    double bytespsec = sendlen / ts.TotalSeconds;
                    if (ts.TotalSeconds > 5) bytespsec = bytespsec * 2;
                    if (ts.TotalSeconds > 10) bytespsec = bytespsec * 2;
                    if (bytespsec > 1024 * 1024 * 3) return 1024 * 1024 * 3; // 3MB/s
                    if (bytespsec < 1024 * 64) return 1024 * 64; // 64KB/s
                    return (int)bytespsec;
                }
            }
            // Before anything is sent, the file length alone picks the size, growing from 64 KB
            // for files under 1 MB upward in steps.
            if (filelen < 1024 * 1024) return 1024 * 64;
            if (filelen < 1024 * 1024 * 8) return 1024 * 128;
            if (filelen < 1024 * 1024 * 32) return 1024 * 256;
            if (filelen < 1024 * 1024 * 128) return 1024 * 512;
            if (filelen < 1024 * 1024 * 256) return 1024 * 1024;
            return 1024 * 1024 * 1;
        }

        private void SendNextPart()
        {
            // A cancel may have disposed the item between parts.
            if (isdisposed) return;
            // Releases the previous part's request and response before creating new ones; the file
            // stream stays open and keeps its position.
            DisposePart();
            partlen = CalcPartLen();
            // Reads this part's bytes once and seeks back, so the file position is unchanged when
            // _OnGetRequestStream reads them again.
            MakeDiskCache();
            try
            {
                req = (HttpWebRequest)WebRequest.Create(uri);
                req.Method = "POST";
                req.ContentType = "multipart/form-data; boundary=" + boundary;
                req.Headers["CuteWebUI.AjaxUploader.Silverlight"] = "1";
                // A file that fits in one part gets no partial header. Otherwise the first part is
                // "Start", a part that leaves bytes after it is "Part", and the one reaching the
                // end is "Last". For example, with filelen 100 KB and partlen 64 KB, the first
                // request is Start; the second has sendlen 64 KB, and 64 + 64 is not below 100, so
                // it is Last.
                if (filelen > partlen || sendlen > 0)
                {
                    if (sendlen == 0)
                    {
                        req.Headers["CuteWebUI.AjaxUploader.Partial"] = "Start";
                    }
                    else if (filelen > sendlen + partlen)
                    {
                        req.Headers["CuteWebUI.AjaxUploader.Partial"] = "Part";
                    }
                    else
                    {
                        req.Headers["CuteWebUI.AjaxUploader.Partial"] = "Last";
                    }
                }
                try
                {
                    // The completion is routed through WrapCallback, so _OnGetRequestStream runs
                    // on the captured context.
                    req.BeginGetRequestStream(WrapCallback(new AsyncCallback(_OnGetRequestStream)), null);
                }
                catch
                {
                    // async request irregular close issue.
                    if (isdisposed) return;
                    // An exception after a cancel has disposed the item is swallowed; any other
                    // exception reaches the outer handler.
                    throw;
                }
            }
            catch (Exception e)
            {
                // Any failure while creating the request ends the whole upload, not just this
                // part.
                Dispose();
                FireEvent("error", "io", "Unable to create web request." + e.ToString());
            }
        }

        /// <summary>
        /// Read errors and an early end of file are ignored here. The finally restores the saved
        /// position in every case, so the real read starts at the same offset.
        /// </summary>
        private void MakeDiskCache()
        {
            long curpos = stream.Position;
            try
            {
                int len = Math.Min(filelen - sendlen, partlen);
                // IO Pre cache
                int pos = 0;
                while (pos < len)
                {
                    int iRead;
                    try
                    {
                        iRead = stream.Read(buffer, 0, Math.Min(len - pos, buffer.Length));
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    if (iRead == 0)
                    {
                        // file end
                        return;
                    }
                    pos += iRead;
                }
            }
            finally
            {
                stream.Seek(curpos, SeekOrigin.Begin);
            }
        }
        /// <summary>
        /// Writes the prefix, exactly len file bytes and then the suffix, so each request body is a
        /// complete single-field multipart message.
        /// </summary>
        private void _OnGetRequestStream(IAsyncResult ar)
        {
            try
            {
                reqstream = req.EndGetRequestStream(ar);
            }
            catch (Exception e)
            {
                if (isdisposed) return;
                Dispose();
                FireEvent("error", "io", "Unable to open request stream." + e.ToString());
                return;
            }
            // A cancel may land while the stream is being obtained.
            if (isdisposed) return;
            try
            {
                reqstream.Write(prefix, 0, prefix.Length);
                int len = Math.Min(filelen - sendlen, partlen);
                int pos = 0;
                while (pos < len)
                {
                    // Checked on every read so a cancel can stop a part halfway.
                    if (isdisposed) return;
                    int iRead;
                    try
                    {
                        iRead = stream.Read(buffer, 0, Math.Min(len - pos, buffer.Length));
                    }
                    catch (Exception)
                    {
                        Dispose();
                        FireEvent("error", "io", "Unable to read file data.");
                        return;
                    }
                    // A zero read before len bytes means the file is shorter than the length taken
                    // at start; the upload stops and reports the counters.
                    if (iRead == 0)
                    {
                        // file end
                        Dispose();
                        FireEvent("error", "io", "File end." + filelen + ":" + sendlen + ":" + len);
                        return;
                    }
                    pos += iRead;
                    reqstream.Write(buffer, 0, iRead);
                }
                // sendlen advances only after the whole part is written, so it counts bytes handed
                // to the request, not bytes the server has confirmed.
                sendlen += len;
                reqstream.Write(suffix, 0, suffix.Length);
                reqstream.Close();
            }
            catch (Exception e)
            {
                Dispose();
                FireEvent("error", "io", "Unable to write request stream." + e.ToString());
                return;
            }
            try
            {
                // The response callback is also routed through WrapCallback; exceptions follow the
                // same rule as the request-stream call.
                req.BeginGetResponse(WrapCallback(new AsyncCallback(_OnGetResponse)), null);
            }
            catch
            {
                // async request irregular close issue.
                if (isdisposed) return;
                throw;
            }
        }
        /// <summary>
        /// The server's reply text decides the next step. A reply starting with "Error:" stops the
        /// upload and goes to the page. If every byte is sent, the final reply goes to the page.
        /// Otherwise progress is reported and the next part starts, and the intermediate reply is
        /// dropped.
        /// </summary>
        private void _OnGetResponse(IAsyncResult ar)
        {
            try
            {
                res = (HttpWebResponse)req.EndGetResponse(ar);
            }
            catch (Exception e)
            {
                if (isdisposed) return;
                Dispose();
                FireEvent("error", "io", "Unable to get web http response." + e.ToString());
                return;
            }
            if (isdisposed) return;
            string returns;
            try
            {
                using (Stream str = res.GetResponseStream())
                {
                    using (StreamReader sr = new StreamReader(str, Encoding.UTF8, true))
                    {
                        returns = sr.ReadToEnd();
                    }
                }
            }
            catch (Exception e)
            {
                Dispose();
                FireEvent("error", "io", "Unable to get web http response data." + e.ToString());
                return;
            }
            // An error reply ends the upload even in the middle of the file.
            if (returns.StartsWith("Error:"))
            {
                FireEvent("response", returns, "");
                Dispose();
            }
            else if (sendlen >= filelen)
            {
                // Disposing before firing the event means the page sees the upload as finished.
                Dispose();
                FireEvent("response", returns, "");
            }
            else
            {
                ReportProgress();
                SendNextPart();
            }
        }

        /// <summary>
        /// Sends the sent and total byte counts to the page as decimal strings.
        /// </summary>
        private void ReportProgress()
        {
            _lastreporttime = DateTime.Now;
            FireEvent("progress", sendlen.ToString(), filelen.ToString());
        }

        /// <summary>
        /// All three values are encoded as quoted script literals before being joined into the
        /// call. The call is queued on the dispatcher, and the page function receives the guid,
        /// event name and two details.
        /// </summary>
        private void FireEvent(string evt, string info1, string info2)
        {
            evt = JSEncode(evt);
            info1 = JSEncode(info1);
            info2 = JSEncode(info2);
            Deployment.Current.Dispatcher.BeginInvoke(
                delegate()
            {
                // The guid goes in single quotes, but the scope name is inserted as it stands, as
                // a property name of window.
                HtmlPage.Window.Eval("window." + uploader._scopename + ".OnSilverlightEvent('" + guid + "'," + evt + "," + info1 + "," + info2 + ")");
            });
        }

        /// <summary>
        /// Releases only the per-part objects. Each release has its own empty catch, so one failure
        /// does not skip the rest, and nulling the fields makes repeat calls do nothing.
        /// </summary>
        private void DisposePart()
        {
            if (reqstream != null)
            {
                try { reqstream.Dispose(); }
                catch { }
                reqstream = null;
            }
            if (res != null)
            {
                try { res.Close(); }
                catch { }
                res = null;
            }
            if (req != null)
            {
                try { req.Abort(); }
                catch { }
                req = null;
            }
        }

        /// <summary>
        /// isdisposed is set first so callbacks already in flight see it and return. SendNextPart
        /// also returns at once afterwards, so the item cannot be restarted.
        /// </summary>
        public void Dispose()
        {
            isdisposed = true;
            if (stream != null)
            {
                try { stream.Dispose(); }
                catch { }
                stream = null;
            }
            DisposePart();
        }

        /// <summary>
        /// Encode a string to be used as a string literal inside javascript.
        /// It adds single quotes around the input and hex-encodes backslashes, quotes, '\n', '\r', '&lt;', '&gt;' and '&amp;'.
        /// </summary>
        public static string JSEncode(string input)
        {
            // Null becomes the unquoted script literal null, not an empty string.
            if (input == null) return "null";
            return "'" + JSEncodeString(input) + "'";
        }

        private static string JSEncodeString(string str)
        {
            if (str == null) return "";
            // Matches backslash, double quote, CR, LF, single quote, less-than, greater-than and
            // ampersand.
            Regex ex = new Regex("\\\\|\\\"|\\r|\\n|\\'|\\<|\\>|\\&", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            return ex.Replace(str, JSEncodeReplace);
        }
        /// <summary>
        /// Turns the matched character's code into two hex digits. For example, '&amp;' is 38, so
        /// n2 = 2 and n1 = 6, giving \x26; every matched character is ASCII, so two digits are
        /// enough.
        /// </summary>
        private static string JSEncodeReplace(Match m)
        {
            const string Digits = "0123456789ABCDEF";
            int c = m.Value[0];
            int n1 = c % 16;
            int n2 = (c & 0xF0) / 16;
            return "\\x" + Digits[n2] + Digits[n1];
        }

    }

    /// <summary>
    /// Script-facing object. _items holds selected files not yet started, and an item leaves the
    /// list when its upload begins.
    /// </summary>
    [ScriptableType]
    public class Uploader
    {
        /// <summary>
        /// Multiple files are selected.
        /// </summary>
        private bool _multiple = false;
        /// <summary>
        /// File dialog filter
        /// </summary>
        private string _filter = null;
        /// <summary>
        /// Current FileItems
        /// </summary>
        private List<FileItem> _items = new List<FileItem>();
        /// <summary>
        /// Current FileItem
        /// </summary>
        private FileItem _current = null;
        /// <summary>
        /// Scopename that is used by javascript for calling back.
        /// </summary>
        internal string _scopename = null;
        /// <summary>
        /// The last exception from Browse, read through BrowseExceptionMessage; it is kept until a
        /// later failure replaces it.
        /// </summary>
        private Exception _browseError;

        [ScriptableMember]
        public void SetScopeName(string scopename)
        {
            _scopename = scopename;
        }
        [ScriptableMember]
        public void SetMultipleMode(bool multiple)
        {
            _multiple = multiple;
        }
        [ScriptableMember]
        public void SetDialogFilter(string filter)
        {
            _filter = filter;
        }
        /// <summary>
        /// Turns a comma list into a dialog filter: "jpg,png" becomes "*.jpg;*.png|*.jpg;*.png".
        /// Entries are not trimmed, so a space after a comma stays in its pattern.
        /// </summary>
        [ScriptableMember]
        public void SetExtensions(string extstr)
        {
            if (string.IsNullOrEmpty(extstr))
            {
                _filter = null;
            }
            else
            {
                string[] exts = extstr.Split(new char[]{','});
                for (int i = 0; i < exts.Length; i++) exts[i] = "*." + exts[i];
                _filter = string.Join(";", exts);
                _filter = _filter + "|" + _filter; // first part is title (any), second part is extensions includes.
            }
        }
        [ScriptableMember]
        public string BrowseExceptionMessage
        {
            get
            {
                if (_browseError == null) return null;
                else return _browseError.Message;
            }
        }
        /// <summary>
        /// Returns false only when showing the dialog or reading the chosen files throws; a
        /// cancelled dialog returns true. The page learns the outcome through OnSilverlightSelect,
        /// queued so it runs after this call returns.
        /// </summary>
        [ScriptableMember]
        public bool Browse()
        {
            OpenFileDialog fileDialog = new OpenFileDialog();
            fileDialog.Multiselect = this._multiple;
            if (!string.IsNullOrEmpty(this._filter))
                fileDialog.Filter = this._filter;
            try
            {
                // ShowDialog returns a nullable bool; null counts as a cancel.
                if (!(fileDialog.ShowDialog() ?? false))
                {
                    HtmlPage.Plugin.Dispatcher.BeginInvoke(delegate()
                    {
                        HtmlPage.Window.Eval("window." + _scopename + ".OnSilverlightSelect(false)");
                    });
                    return true;
                }
            }
            catch (Exception ex)
            {
                _browseError = ex;
                HtmlPage.Plugin.Dispatcher.BeginInvoke(delegate()
                {
                    HtmlPage.Window.Eval("window." + _scopename + ".OnSilverlightSelect(false)");
                });
                return false;
            }
            // Remembers the list length so that, if reading the selection throws, only the newly
            // added items are removed.
            int oldcount = _items.Count;
            try
            {
                if (_multiple)
                {
                    foreach (FileInfo info in fileDialog.Files)
                    {
                        FileItem fileitem = new FileItem(this, info);
                        _items.Add(fileitem);
                    }
                }
                else
                {
                    FileItem fileitem = new FileItem(this, fileDialog.File);
                    _items.Add(fileitem);
                }
            }
            catch (Exception ex)
            {
                if (_items.Count > oldcount)
                {
                    _items.RemoveRange(oldcount, _items.Count - oldcount);
                }
                _browseError = ex;
                HtmlPage.Plugin.Dispatcher.BeginInvoke(delegate()
                {
                    HtmlPage.Window.Eval("window." + _scopename + ".OnSilverlightSelect(false)");
                });
                return false;
            }
            HtmlPage.Plugin.Dispatcher.BeginInvoke(delegate()
            {
                HtmlPage.Window.Eval("window." + _scopename + ".OnSilverlightSelect('OK')");
            });
            return true;
        }

        /// <summary>
        /// An unknown guid does nothing, and a malformed guid string throws from the Guid
        /// constructor. The loop breaks right after Remove so enumeration does not continue over
        /// the changed list.
        /// </summary>
        [ScriptableMember]
        public void Upload(string guidstr, string url)
        {
            Guid g = new Guid(guidstr);
            foreach (FileItem item in _items)
            {
                if (item.guid == g)
                {
                    _items.Remove(item);
                    item.Upload(url);
                    // _current holds only the most recently started item, so Cancel can stop only
                    // that one.
                    _current = item;
                    break;
                }
            }
        }
        /// <summary>
        /// Disposal of the current item is queued on the dispatcher, but _current is cleared at
        /// once. A pending item with the same guid is also dropped from the list.
        /// </summary>
        [ScriptableMember]
        public void Cancel(string guidstr)
        {
            Guid g = new Guid(guidstr);
            if (_current != null && _current.guid == g)
            {
                FileItem item = _current;
                Deployment.Current.Dispatcher.BeginInvoke(delegate()
                {
                    item.Dispose();
                });
                _current = null;
            }
            foreach (FileItem item in _items)
            {
                if (item.guid == g)
                {
                    _items.Remove(item);
                    break;
                }
            }
        }
        /// <summary>
        /// Returns "guid|length|name" for a pending item, or null for an index out of range; items
        /// already started are not listed.
        /// </summary>
        [ScriptableMember]
        public string GetItemInfo(int index)
        {
            if (index < 0 || index >= _items.Count) return null;
            FileItem item = _items[index];
            return item.guid + "|" + item.info.Length + "|" + item.info.Name;
        }
        [ScriptableMember]
        public int GetItemCount()
        {
            return _items.Count;
        }

    }
}
