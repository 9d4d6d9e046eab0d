// Stand-in for the servers the code names (https://downloads.example/...) on
// this machine: serves one folder over HTTP on 127.0.0.1 and a given port. GET gives a file, 404 a
// missing one, and a Range header of the forms bytes=a-b and bytes=a- gives 206 with Content-Range.
using System;
using System.IO;
using System.Net;
using System.Threading;

namespace FileServer
{
    public sealed class FileServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string root;

        public FileServer(string root, int port)
        {
            this.root = Path.GetFullPath(root);
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public static void Main(string[] args)
        {
            new FileServer(args[0], int.Parse(args[1]));
            Console.WriteLine("Serving " + args[0] + " on http://127.0.0.1:" + args[1] + "/ until Ctrl+C.");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Dispose()
        {
            listener.Close();
        }

        private void Listen()
        {
            try
            {
                while (true)
                {
                    var context = listener.GetContext();
                    ThreadPool.QueueUserWorkItem(state => Serve(context));
                }
            }
            catch (Exception)
            {
                // The listener was closed.
            }
        }

        private void Serve(HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                var path = Path.GetFullPath(Path.Combine(root, Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimStart('/')));
                if (!File.Exists(path))
                {
                    response.StatusCode = 404;
                    return;
                }

                using (var file = File.OpenRead(path))
                {
                    long start = 0;
                    var end = file.Length - 1;
                    var range = context.Request.Headers["Range"];
                    if (range != null && range.StartsWith("bytes="))
                    {
                        var bounds = range.Substring(6).Split('-');
                        start = long.Parse(bounds[0]);
                        end = bounds[1].Length > 0 ? Math.Min(end, long.Parse(bounds[1])) : end;
                        if (start > end)
                        {
                            response.StatusCode = 416;
                            response.AddHeader("Content-Range", "bytes */" + file.Length);
                            return;
                        }

                        response.StatusCode = 206;
                        response.AddHeader("Content-Range", "bytes " + start + "-" + end + "/" + file.Length);
                    }

                    response.ContentLength64 = end - start + 1;
                    file.Position = start;
                    var buffer = new byte[81920];
                    var remaining = end - start + 1;
                    int read;
                    while (remaining > 0 && (read = file.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining))) > 0)
                    {
                        response.OutputStream.Write(buffer, 0, read);
                        remaining -= read;
                    }
                }
            }
            catch (Exception exception)
            {
                Console.WriteLine("FileServer: " + exception.Message);
            }
            finally
            {
                try
                {
                    response.Close();
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
