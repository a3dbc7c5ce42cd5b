using System;
using System.IO;
using System.Threading;
using Xunit;

namespace Silverlight.Tests
{
    public class UploadTests : IDisposable
    {
        private readonly string _folder = Directory.CreateTempSubdirectory().FullName;
        private readonly string _prefix = Child.FreePrefix();
        private readonly Child _host;

        public UploadTests()
        {
            // The page lies under the server's prefix, so the relative target "upload" that the
            // tests pass is expected to reach the server started on that prefix.
            _host = Child.Host(_prefix + "page.html");
        }

        public void Dispose()
        {
            _host.Dispose();
        }

        private static byte[] Data(int length)
        {
            byte[] data = new byte[length];
            // Seeded with the length, so a given size always yields the same bytes.
            new Random(length).NextBytes(data);
            return data;
        }

        /// <summary>Browses a new file with data and uploads it; gives its guid.</summary>
        private string Upload(string name, byte[] data)
        {
            string guid = _host.Browse(Child.TempFile(name, data))[0];
            // Typed, not called, so nothing waits for an "= " answer here.
            _host.Type("uploader.Upload " + guid + " upload");
            return guid;
        }

        [Fact]
        public void SmallFileGoesInOneRequestWithItsNameJSEncoded()
        {
            byte[] data = Data(5);
            using (Child server = Child.Server(_prefix, _folder))
            {
                string guid = Upload("it's.txt", data);
                // The apostrophe is expected as the script escape \x27; "whole" in the server log
                // means the post carried no .Partial header.
                Assert.Equal("window.page.OnSilverlightEvent('" + guid + "','response','Saved it\\x27s.txt, 5 bytes.','')", _host.Next("'response'"));
                Assert.StartsWith("whole 5 it's.txt", server.Next("it's.txt"));
                Assert.Equal(data, File.ReadAllBytes(Path.Combine(_folder, "it's.txt")));
            }
        }

        [Fact]
        public void LargerFileGoesInParts()
        {
            byte[] data = Data(300000);
            using (Child server = Child.Server(_prefix, _folder))
            {
                string guid = Upload("big.bin", data);
                _host.Next("'" + guid + "','progress','0','300000'");
                _host.Next("'" + guid + "','progress','65536','300000'");
                _host.Next("'" + guid + "','response','Saved big.bin, 300000 bytes.'");
                // Parts are expected to be 65536 bytes each, so 300000 splits into four full parts
                // and a last one of 37856 (300000 - 262144).
                Assert.StartsWith("Start 65536 big.bin", server.Next("big.bin"));
                Assert.StartsWith("Last ", server.Next("Saved big.bin"));
                Assert.Equal(data, File.ReadAllBytes(Path.Combine(_folder, "big.bin")));
            }
        }

        [Fact]
        public void CancelStopsTheRunningUploadOrDropsAQueuedFile()
        {
            using (Child server = Child.Server(_prefix, _folder))
            {
                string[] guids = _host.Browse(Child.TempFile("huge.bin", Data(4000000)), Child.TempFile("a.txt", Data(5)));
                // The 4000000 bytes keep the first upload running when the Cancel lines arrive.
                // The host runs typed lines in order and waits on each, so the count already
                // reflects both Cancels.
                _host.Type("uploader.Upload " + guids[0] + " upload", "uploader.Cancel " + guids[0], "uploader.Cancel " + guids[1]);
                Assert.Equal("0", _host.Call("uploader.GetItemCount"));
                // Gives a late reply time to show up before checking that none did.
                Thread.Sleep(1500);
                Assert.DoesNotContain(_host.Lines, line => line.Contains("'response'"));
                Assert.False(File.Exists(Path.Combine(_folder, "huge.bin")));
            }
        }

        [Fact]
        public void ErrorReplyEndsTheUpload()
        {
            // With a 1000-byte limit, the first 65536-byte part fails on the server, which logs
            // one line naming big.bin. Any further part would log another line with the same name.
            using (Child server = Child.Server(_prefix, _folder, "1000"))
            {
                string guid = Upload("big.bin", Data(300000));
                _host.Next("'" + guid + "','response','Error:");
                Thread.Sleep(1000);
                Assert.Single(server.Lines, line => line.Contains("big.bin"));
            }
        }

        [Fact]
        public void FileThatCannotBeOpenedOrSentGivesAnErrorEvent()
        {
            string gone = Child.TempFile("gone.txt", Data(5));
            string[] guids = _host.Browse(gone, Child.TempFile("a.txt", Data(5)));
            File.Delete(gone);
            _host.Type("uploader.Upload " + guids[0] + " upload");
            _host.Next("'" + guids[0] + "','error','open'");
            // No server is started in this test, so a.txt opens but cannot be sent to the free
            // port.
            _host.Type("uploader.Upload " + guids[1] + " upload");
            _host.Next("'" + guids[1] + "','error','io'");
        }
    }
}
