/*
 * Checks the uploader's script members through a host alone: each test starts a host, types calls
 * and dialog answers, and reads the "= " answers, dialog settings and script calls that the host
 * prints. No test here uploads, so nothing listens at Page.
 */
using Xunit;

namespace Silverlight.Tests
{
    public class UploaderTests
    {
        private const string Page = "http://127.0.0.1:9/page.html";

        [Fact]
        public void StartRegistersUploader()
        {
            using (Child host = Child.Host(Page))
            {
                // Answers only if Startup registered "uploader"; a fresh queue holds 0 items.
                Assert.Equal("0", host.Call("uploader.GetItemCount"));
            }
        }

        [Fact]
        public void SettingsShowInTheDialog()
        {
            using (Child host = Child.Host(Page))
            {
                // Each empty line answers the stub dialog with Cancel, so nothing is queued.
                host.Type("uploader.SetMultipleMode true", "uploader.SetExtensions jpg,png", "uploader.Browse", "");
                host.Next("OpenFileDialog Multiselect=True Filter=*.jpg;*.png|*.jpg;*.png");
                host.Type("uploader.SetMultipleMode false", "uploader.SetDialogFilter Images|*.gif", "uploader.Browse", "");
                host.Next("OpenFileDialog Multiselect=False Filter=Images|*.gif");
                // The trailing space gives one empty-string argument, which is expected to leave
                // the filter empty even after SetDialogFilter.
                host.Type("uploader.SetExtensions ", "uploader.Browse", "");
                Assert.EndsWith("Filter=", host.Next("OpenFileDialog"));
            }
        }

        [Fact]
        public void BrowseQueuesChosenFilesOrTellsWhyNot()
        {
            string a = Child.TempFile("a.txt", new byte[3]), b = Child.TempFile("b.txt", new byte[4]);
            using (Child host = Child.Host(Page))
            {
                host.Browse(a, b);
                Assert.Equal("2", host.Call("uploader.GetItemCount"));

                Assert.Equal("True", host.Call("uploader.Browse", ""));
                host.Next("window.page.OnSilverlightSelect(false)");

                // The missing second path makes the dialog's Files throw. The existing a.txt is
                // expected to be dropped too, so the count stays 2.
                Assert.Equal("False", host.Call("uploader.Browse", a + ";" + a + ".gone"));
                host.Next("window.page.OnSilverlightSelect(false)");
                Assert.Contains("a.txt.gone", host.Call("uploader.BrowseExceptionMessage"));
                Assert.Equal("2", host.Call("uploader.GetItemCount"));
            }
        }

        [Fact]
        public void ItemInfoGivesGuidLengthAndName()
        {
            using (Child host = Child.Host(Page))
            {
                string guid = host.Browse(Child.TempFile("a.txt", new byte[3]))[0];
                Assert.Equal(guid + "|3|a.txt", host.Call("uploader.GetItemInfo 0"));
                // An index out of range gives null, which the host prints as "null".
                Assert.Equal("null", host.Call("uploader.GetItemInfo 1"));
                Assert.Equal("null", host.Call("uploader.GetItemInfo -1"));
            }
        }

        [Fact]
        public void UnhandledErrorIsThrownToThePage()
        {
            using (Child host = Child.Host(Page))
            {
                host.Type("uploader.SetScopeName nosuch", "uploader.Browse", "");
                host.Next("window.nosuch.OnSilverlightSelect(false)");
                // Eval prints a script before checking its window names, so this throw line shows
                // even though it names window.nosuch too.
                Assert.StartsWith("throw new Error(\"Unhandled Error in Silverlight 2 Application window.nosuch is undefined", host.Next("throw"));
            }
        }
    }
}
