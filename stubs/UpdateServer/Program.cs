// Stand-in for the update server, a separate service not in this repository. On 127.0.0.1:18019,
// the address in esignbox_config.xml, it serves from the folder www beside it:
//   Version       the file www/Version (<add key=... value=.../> entries, as CheckVersion reads them);
//   DownloadList  <Files><file name="..." hash="..."/></Files> of the files under www/Java at the
//                 time of the request, names relative to it, hash the base64 SHA-256 of the file;
//   any other     that file under www, 404 when there is none.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Text;

class Program
{
    static void Main(string[] args)
    {
        string root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "www");
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:18019/");
        listener.Start();
        Console.WriteLine("Update server on http://127.0.0.1:18019/ serving " + root);
        while (true)
        {
            HttpListenerContext context = listener.GetContext();
            string name = Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimStart('/');
            string file = Path.Combine(root, name);
            byte[] body = name == "DownloadList" ? DownloadList(Path.Combine(root, "Java")) : File.Exists(file) ? File.ReadAllBytes(file) : null;
            Console.WriteLine(name + (body == null ? " 404" : " 200"));
            if (body == null)
                context.Response.StatusCode = 404;
            else
                context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }

    static byte[] DownloadList(string javaFolder)
    {
        StringBuilder list = new StringBuilder("<Files>");
        foreach (string file in Directory.GetFiles(javaFolder, "*", SearchOption.AllDirectories).OrderBy(file => file, StringComparer.Ordinal))
        {
            using (SHA256 sha256 = SHA256.Create())
            using (FileStream stream = File.OpenRead(file))
            {
                string name = file.Substring(javaFolder.Length + 1).Replace('\\', '/');
                list.Append("<file name=\"" + SecurityElement.Escape(name) + "\" hash=\"" + Convert.ToBase64String(sha256.ComputeHash(stream)) + "\" />");
            }
        }
        return Encoding.UTF8.GetBytes(list.Append("</Files>").ToString());
    }
}
