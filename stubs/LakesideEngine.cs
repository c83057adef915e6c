// Stands in for the desktop app's engine, another program that is not in this repository. It takes
// the bridge's one "receive" request line and saves the book it names as a text EPUB.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using System.Text;
using System.Web.Script.Serialization;
using ICSharpCode.SharpZipLib.Zip;

/// <summary>
/// Reads one JSON request line from standard input, loads the book JSON from the file path in
/// data.value, and writes it to a new randomly named EPUB in data.store. Each text line becomes an
/// escaped paragraph on one page, and the mimetype entry goes first and uncompressed. It answers
/// with one JSON line: kind "done" with the file path, or kind "error" when the request or book
/// cannot be read or the title is empty.
/// </summary>
public class LakesideEngine
{
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 64 * 1024 * 1024 };

    static void Send(Stream output, string kind, string value)
    {
        byte[] line = Encoding.UTF8.GetBytes(Json.Serialize(new { kind = kind, value = value }) + "\n");
        output.Write(line, 0, line.Length);
    }

    static void Add(ZipOutputStream zip, string name, string content, CompressionMethod method)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(content);
        zip.PutNextEntry(new ZipEntry(name) { CompressionMethod = method, Size = bytes.Length });
        zip.Write(bytes, 0, bytes.Length);
    }

    public static void Main(string[] args)
    {
        using (Stream output = Console.OpenStandardOutput())
        {
            Dictionary<string, object> book;
            string store;
            try
            {
                var request = Json.Deserialize<Dictionary<string, object>>(new StreamReader(Console.OpenStandardInput(), Encoding.UTF8).ReadLine());
                var data = (Dictionary<string, object>)request["data"];
                store = (string)data["store"];
                book = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText((string)data["value"], Encoding.UTF8));
            }
            catch (Exception)
            {
                Send(output, "error", "无法读取图书数据。");
                return;
            }
            object title, text;
            if (!book.TryGetValue("title", out title) || string.IsNullOrEmpty(title as string))
            {
                Send(output, "error", "图书没有标题。");
                return;
            }
            book.TryGetValue("text", out text);
            string name = SecurityElement.Escape((string)title);
            var page = new StringBuilder();
            foreach (string line in Convert.ToString(text).Split('\n'))
                page.Append("<p>").Append(SecurityElement.Escape(line.TrimEnd('\r'))).Append("</p>\n");
            Directory.CreateDirectory(store);
            string path = Path.Combine(store, Guid.NewGuid().ToString("N") + ".epub");
            using (var zip = new ZipOutputStream(File.Create(path)))
            {
                Add(zip, "mimetype", "application/epub+zip", CompressionMethod.Stored);
                Add(zip, "META-INF/container.xml", "<?xml version=\"1.0\"?>\n<container version=\"1.0\" xmlns=\"urn:oasis:names:tc:opendocument:xmlns:container\"><rootfiles><rootfile full-path=\"book.opf\" media-type=\"application/oebps-package+xml\"/></rootfiles></container>", CompressionMethod.Deflated);
                Add(zip, "book.opf", "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<package xmlns=\"http://www.idpf.org/2007/opf\" version=\"3.0\" unique-identifier=\"id\"><metadata xmlns:dc=\"http://purl.org/dc/elements/1.1/\"><dc:identifier id=\"id\">urn:uuid:" + Guid.NewGuid() + "</dc:identifier><dc:title>" + name + "</dc:title><dc:language>und</dc:language><meta property=\"dcterms:modified\">" + DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ") + "</meta></metadata><manifest><item id=\"page\" href=\"page.xhtml\" media-type=\"application/xhtml+xml\" properties=\"nav\"/></manifest><spine><itemref idref=\"page\"/></spine></package>", CompressionMethod.Deflated);
                Add(zip, "page.xhtml", "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<html xmlns=\"http://www.w3.org/1999/xhtml\" xmlns:epub=\"http://www.idpf.org/2007/ops\"><head><title>" + name + "</title></head><body><nav epub:type=\"toc\"><ol><li><a href=\"page.xhtml\">" + name + "</a></li></ol></nav>\n" + page + "</body></html>", CompressionMethod.Deflated);
            }
            Send(output, "done", path);
        }
    }
}
