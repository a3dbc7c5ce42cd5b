// Stands in for the upload handler on the page's web server: takes the multipart posts of the
// uploader, whole or in parts, and saves each finished file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace UploadServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: UploadServer <prefix-url> <folder> [max-bytes]");
                return 2;
            }
            long max = args.Length > 2 ? long.Parse(args[2]) : long.MaxValue;
            Directory.CreateDirectory(args[1]);
            // Files begun with Start and not yet ended, by the boundary that all their parts share.
            Dictionary<string, MemoryStream> open = new Dictionary<string, MemoryStream>();
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(args[0]);
            listener.Start();
            Console.WriteLine("listening on " + args[0]);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try
                {
                    Receive(context, open, args[1], max);
                }
                catch (Exception e)
                {
                    Console.WriteLine("failed: " + e.Message);
                    context.Response.Abort();
                }
            }
        }

        private static void Receive(HttpListenerContext context, Dictionary<string, MemoryStream> open, string folder, long max)
        {
            HttpListenerRequest request = context.Request;
            byte[] body;
            using (MemoryStream ms = new MemoryStream())
            {
                request.InputStream.CopyTo(ms);
                body = ms.ToArray();
            }
            string boundary = request.ContentType.Substring(request.ContentType.IndexOf("boundary=") + 9);
            string partial = request.Headers.AllKeys.Where(k => k.EndsWith(".Partial")).Select(k => request.Headers[k]).FirstOrDefault();
            int headerEnd = body.AsSpan().IndexOf(Encoding.ASCII.GetBytes("\r\n\r\n")) + 4;
            string header = Encoding.UTF8.GetString(body, 0, headerEnd);
            string name = header.Substring(header.IndexOf("filename=\"") + 10);
            name = name.Substring(0, name.IndexOf('"'));
            name = name.Substring(name.LastIndexOf('\\') + 1);
            int length = body.AsSpan().LastIndexOf(Encoding.ASCII.GetBytes("\r\n--" + boundary)) - headerEnd;

            MemoryStream file = null;
            string reply;
            if (partial == null || partial == "Start") file = new MemoryStream();
            else open.TryGetValue(boundary, out file);
            if (partial == "Start") open[boundary] = file;
            if (file == null)
            {
                reply = "Error: no upload was started for this part.";
            }
            else if (file.Length + length > max)
            {
                open.Remove(boundary);
                reply = "Error: " + name + " is larger than " + max + " bytes.";
            }
            else
            {
                file.Write(body, headerEnd, length);
                if (partial == "Start" || partial == "Part")
                {
                    reply = "Received " + file.Length + " bytes.";
                }
                else
                {
                    open.Remove(boundary);
                    File.WriteAllBytes(Path.Combine(folder, name), file.ToArray());
                    reply = "Saved " + name + ", " + file.Length + " bytes.";
                }
            }
            Console.WriteLine((partial ?? "whole") + " " + length + " " + name + " " + reply);
            byte[] bytes = Encoding.UTF8.GetBytes(reply);
            context.Response.ContentType = "text/plain; charset=utf-8";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }
}
