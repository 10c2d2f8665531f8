// Stand-in for SkyDrive's web pages, a service that is gone. It serves one account's public
// folders, the subfolders of a folder on disk, reading that folder anew on each request. It
// listens on loopback and is reached as the HTTP proxy, so links keep their
// http://cid-<cid>.skydrive.live.com/ form.
// Usage: SkyDrive PORT CID "DISPLAY NAME" FOLDER
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web;

namespace SkyDrive
{
    public class SkyDriveServer
    {
        private TcpListener listener;
        private string cid, name, folder;

        public SkyDriveServer(int port, string cid, string name, string folder)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            this.cid = cid;
            this.name = name;
            this.folder = folder;
        }

        static void Main(string[] args)
        {
            new SkyDriveServer(int.Parse(args[0]), args[1], args[2], args[3]).Start();
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        using (TcpClient client = listener.AcceptTcpClient())
                        {
                            Answer(client.GetStream());
                        }
                    }
                }
                catch (SocketException)
                {
                    // Stop closes the listener.
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Stop();
        }

        /// <summary>Reads a proxy-form request, "GET http://host/path HTTP/1.1", and answers its page or 404.</summary>
        private void Answer(NetworkStream stream)
        {
            StreamReader reader = new StreamReader(stream);
            Uri url = new Uri(reader.ReadLine().Split(' ')[1]);
            while (reader.ReadLine() != "")
            {
            }
            string page = url.Host == "cid-" + cid + ".skydrive.live.com" ? Page(Uri.UnescapeDataString(url.AbsolutePath)) : null;
            byte[] body = Encoding.UTF8.GetBytes(page ?? "Not found");
            byte[] head = Encoding.ASCII.GetBytes((page == null ? "HTTP/1.1 404 Not Found" : "HTTP/1.1 200 OK")
                + "\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
            stream.Write(head, 0, head.Length);
            stream.Write(body, 0, body.Length);
        }

        private string Page(string path)
        {
            StringBuilder html = new StringBuilder();
            if (path == "/home.aspx")
            {
                html.AppendFormat("<span id=\"sdx_crd_name\">{0}</span>\n", HttpUtility.HtmlEncode(name));
                foreach (string sub in Directory.GetDirectories(folder).OrderBy(d => d, StringComparer.Ordinal))
                {
                    html.Append(Link("browse.aspx", Path.GetFileName(sub)));
                }
            }
            else if (path.StartsWith("/browse.aspx/") && Directory.Exists(Local(path)))
            {
                string relative = path.Substring("/browse.aspx/".Length);
                string[] files = Directory.GetFiles(Local(path)).OrderBy(f => f, StringComparer.Ordinal).ToArray();
                if (files.Length > 0)
                {
                    html.Append(Download(relative + ".zip"));
                }
                foreach (string sub in Directory.GetDirectories(Local(path)).OrderBy(d => d, StringComparer.Ordinal))
                {
                    html.Append(Link("browse.aspx", relative + "/" + Path.GetFileName(sub)));
                }
                foreach (string file in files)
                {
                    html.Append(Link("self.aspx", relative + "/" + Path.GetFileName(file)));
                }
            }
            else if (path.StartsWith("/self.aspx/") && File.Exists(Local(path)))
            {
                html.Append(Download(path.Substring("/self.aspx/".Length)));
            }
            else
            {
                return null;
            }
            return html.ToString();
        }

        /// <summary>The file or folder on disk that a path such as /browse.aspx/My Docs/Sub names.</summary>
        private string Local(string path)
        {
            return Path.Combine(folder, path.Substring(path.IndexOf('/', 1) + 1));
        }

        private string Link(string page, string relative)
        {
            return string.Format("<a href=\"http://cid-{0}.skydrive.live.com/{1}/{2}\">{3}</a>\n", cid, page, Escape(relative), HttpUtility.HtmlEncode(relative));
        }

        private string Download(string relative)
        {
            return string.Format("<a href=\"http://public.livefilestore.com/{0}/{1}?download\">Download</a>\n", cid, Escape(relative));
        }

        private static string Escape(string relative)
        {
            return string.Join("/", relative.Split('/').Select(Uri.EscapeDataString));
        }
    }
}
