// Stand-in for the upload server that the uploader posts to. It checks the bearer token, saves each
// file of the multipart body into a folder and replies with a JSON list of the files it saved.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace UploadServer {
    public static class Program {
        private static void Main(string[] args) {
            Start(args[0], args[1], args[2]);
            Console.WriteLine("Listening on " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        // Listens on the prefix and serves requests in the background until the listener is closed.
        public static HttpListener Start(string prefix, string token, string folder) {
            Directory.CreateDirectory(folder);
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Task.Run(() => {
                while (true) {
                    HttpListenerContext context;
                    try {
                        context = listener.GetContext();
                    } catch (Exception) {
                        return;
                    }
                    Serve(context, token, folder);
                }
            });
            return listener;
        }

        private static void Serve(HttpListenerContext context, string token, string folder) {
            MemoryStream body = new MemoryStream();
            context.Request.InputStream.CopyTo(body);

            if (context.Request.Headers["Authorization"] != "bearer " + token) {
                Reply(context, 401, "The token is refused.");
                return;
            }

            // The uploader writes "\r\n--<boundary>\r\n" before every file and "\r\n--<boundary>--\r\n"
            // after the last; a body without that closing line, or with an empty part, is refused.
            string boundary = context.Request.ContentType.Split("boundary=")[1];
            byte[] separator = Encoding.ASCII.GetBytes("\r\n--" + boundary + "\r\n");
            byte[] closing = Encoding.ASCII.GetBytes("\r\n--" + boundary + "--\r\n");
            byte[] headerEnd = Encoding.ASCII.GetBytes("\r\n\r\n");
            byte[] all = body.ToArray();
            int end = IndexOf(all, closing, 0);
            if (end < 0) {
                Reply(context, 400, "The body has no closing boundary.");
                return;
            }
            List<object> saved = new List<object>();
            foreach (byte[] piece in Split(all[..end], separator)) {
                int headersLength = IndexOf(piece, headerEnd, 0);
                if (headersLength < 0) {
                    Reply(context, 400, "A part has no headers.");
                    return;
                }
                int dataStart = headersLength + headerEnd.Length;
                string headers = Encoding.UTF8.GetString(piece, 0, dataStart);
                string field = Quoted(headers, "; name=\"");
                string fileName = Quoted(headers, "; filename=\"");
                byte[] data = piece[dataStart..];
                File.WriteAllBytes(Path.Combine(folder, fileName), data);
                Console.WriteLine("Saved " + fileName + " (" + data.Length + " bytes)");
                saved.Add(new { field, fileName, size = data.Length });
            }
            Reply(context, 200, JsonSerializer.Serialize(saved));
        }

        // The pieces of the body between separators, less the empty preamble before the first.
        private static List<byte[]> Split(byte[] body, byte[] separator) {
            List<byte[]> pieces = new List<byte[]>();
            int start = 0;
            while (start < body.Length) {
                int end = IndexOf(body, separator, start);
                if (end < 0) {
                    end = body.Length;
                }
                if (end > start || start > 0) {
                    pieces.Add(body[start..end]);
                }
                start = end + separator.Length;
            }
            return pieces;
        }

        private static int IndexOf(byte[] data, byte[] value, int start) {
            int found = data.AsSpan(start).IndexOf(value);
            return found < 0 ? -1 : start + found;
        }

        private static string Quoted(string headers, string opening) {
            int start = headers.IndexOf(opening) + opening.Length;
            return headers.Substring(start, headers.IndexOf('"', start) - start);
        }

        private static void Reply(HttpListenerContext context, int status, string text) {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            context.Response.StatusCode = status;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }
}
