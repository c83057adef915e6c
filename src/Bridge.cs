/*
 * Runs as a browser native-messaging host that reads one length-prefixed JSON request from
 * standard input and answers with one length-prefixed JSON reply on standard output. A "ping"
 * request records which browser checked in and replies true. Any other request is written to a
 * temporary file and handed to a separate engine process, whose line-by-line JSON output decides
 * the reply. Any exception becomes a reply with value false and its message, and the temporary
 * file is deleted on every path.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

public class Bridge
{
    /// <summary>
    /// The limit is raised so that requests of up to the 60 MB allowed below can be deserialized.
    /// </summary>
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 64 * 1024 * 1024 };

    /// <summary>
    /// Stream.Read may return fewer bytes than asked for, so this loops until the buffer is full; a
    /// zero return means the input ended early, and it throws rather than leave the buffer partly
    /// filled.
    /// </summary>
    static void ReadAll(Stream input, byte[] buffer)
    {
        int n = 0;
        while (n < buffer.Length)
        {
            int read = input.Read(buffer, n, buffer.Length - n);
            if (read == 0) throw new EndOfStreamException();
            n += read;
        }
    }

    /// <summary>
    /// The 4-byte prefix uses the machine's byte order and counts UTF-8 bytes, not characters, so
    /// "é" counts as 2.
    /// </summary>
    static void Reply(object value)
    {
        byte[] body = Encoding.UTF8.GetBytes(Json.Serialize(value));
        using (Stream output = Console.OpenStandardOutput())
        {
            output.Write(BitConverter.GetBytes(body.Length), 0, 4);
            output.Write(body, 0, body.Length);
        }
    }

    public static void Main(string[] args)
    {
        string payload = null;
        try
        {
            // The browser passes the caller's origin as the first argument, and any other origin
            // is rejected before input is read.
            if (args.Length == 0 || args[0] != "chrome-extension://ddblgbnnjnglimlannpjjkehikebmjlo/")
                throw new InvalidDataException("浏览器扩展来源不匹配。");

            Stream input = Console.OpenStandardInput();
            byte[] sizeBytes = new byte[4];
            ReadAll(input, sizeBytes);
            int size = BitConverter.ToInt32(sizeBytes, 0);
            // Zero, negative or oversized prefixes are rejected before the buffer is allocated.
            if (size < 1 || size > 60 * 1024 * 1024) throw new InvalidDataException("传入的图书数据过大。");
            byte[] data = new byte[size];
            ReadAll(input, data);
            Dictionary<string, object> request = Json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(data));
            string root = Environment.GetEnvironmentVariable("LAKESIDE_DATA_DIR") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lakeside");
            Directory.CreateDirectory(root);
            // A request with no "type" key throws here and is answered as a failure.
            if ((string)request["type"] == "ping")
            {
                object browser;
                // Only "edge" or "chrome" reach the file name; the file holds the current UTC time
                // in round-trip "O" format.
                if (request.TryGetValue("browser", out browser) && ((string)browser == "edge" || (string)browser == "chrome"))
                    File.WriteAllText(Path.Combine(root, "extension-" + browser + ".txt"), DateTime.UtcNow.ToString("O"));
                Reply(new { value = true });
                return;
            }

            // The parent of this executable's folder; the engine's folder sits in it beside this one,
            // and the desktop app one level above it.
            string appRoot = Directory.GetParent(AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)).FullName;
            string directory = Path.Combine(root, "engine");
            Directory.CreateDirectory(directory);
            // A dashless GUID name keeps concurrent runs from sharing a payload file.
            payload = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".json");
            File.WriteAllBytes(payload, data);
            ProcessStartInfo start = new ProcessStartInfo(Path.Combine(appRoot, "engine", "LakesideEngine.exe"), "\"" + directory + "\"");
            start.UseShellExecute = false;
            start.CreateNoWindow = true;
            start.RedirectStandardInput = true;
            start.RedirectStandardOutput = true;
            start.StandardOutputEncoding = Encoding.UTF8;
            // These variables make the engine emit UTF-8, matching StandardOutputEncoding.
            start.EnvironmentVariables["PYTHONUTF8"] = "1";
            start.EnvironmentVariables["PYTHONIOENCODING"] = "utf-8";
            string epubPath = null;
            using (Process process = Process.Start(start))
            {
                var command = new { value = "extension", method = "receive", data = new { value = payload, store = Path.Combine(root, "materials", "extension") } };
                byte[] body = Encoding.UTF8.GetBytes(Json.Serialize(command) + "\n");
                process.StandardInput.BaseStream.Write(body, 0, body.Length);
                // Closing stdin marks the end of the command; output is then read until the engine
                // closes stdout.
                process.StandardInput.Close();
                string line;
                while ((line = process.StandardOutput.ReadLine()) != null)
                {
                    var response = Json.Deserialize<Dictionary<string, object>>(line);
                    // An "error" line aborts at once, while several "done" lines leave the last
                    // one's path.
                    if ((string)response["kind"] == "error") throw new InvalidDataException((string)response["value"]);
                    if ((string)response["kind"] == "done") epubPath = (string)response["value"];
                }
                process.WaitForExit();
            }
            // The engine's exit code is not checked, so a missing "done" line alone marks failure.
            if (epubPath == null) throw new IOException("本机未能保存文字 EPUB。");
            string app = Path.Combine(Directory.GetParent(appRoot).FullName, "Lakeside.exe");
            if (File.Exists(app)) Process.Start(new ProcessStartInfo(app) { UseShellExecute = false });
            Reply(new { value = true, data = epubPath });
        }
        catch (Exception error)
        {
            Reply(new { value = false, message = error.Message });
        }
        finally
        {
            // The payload is still null for pings and for failures before it was named, so nothing
            // is deleted then.
            if (payload != null && File.Exists(payload)) File.Delete(payload);
        }
    }
}
