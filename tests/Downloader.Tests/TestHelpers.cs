/*
 * LocalServer is an in-process HttpListener on a free loopback port. It records each request and
 * answers from a route table that tests may change at any time. Helpers picks ports, creates
 * per-test temp working folders, writes shell scripts, polls conditions and builds Basic auth
 * headers. Tests share the current directory and MainCode's statics, so parallel test runs are
 * turned off.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;

// Testene deler arbeidskatalog og MainCode sine statiske felt.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Downloader.Tests;

// Lokal HTTP-server: svarer fra Routes (sti -> status og tekst) og husker hver forespørsel.
public sealed class LocalServer : IDisposable
{
    public sealed class Request
    {
        public string Method = "", PathAndQuery = "", Authorization = "", Body = "";
    }

    private readonly HttpListener listener = new();
    /// <summary>
    /// HttpListener prefixes need the trailing slash.
    /// </summary>
    public readonly string Url = "http://127.0.0.1:" + Helpers.FreePort() + "/";
    public readonly ConcurrentDictionary<string, (int Status, string Body)> Routes = new();
    public readonly ConcurrentQueue<Request> Requests = new();

    public LocalServer()
    {
        listener.Prefixes.Add(Url);
        listener.Start();
        // Serve runs in the background until Dispose closes the listener.
        _ = Task.Run(Serve);
    }

    /// <summary>
    /// Prefix match on path and query, so "/generer?x" also counts toward "/generer".
    /// </summary>
    public int Count(string path) => Requests.Count(r => r.PathAndQuery.StartsWith(path, StringComparison.Ordinal));

    private async Task Serve()
    {
        while (true)
        {
            HttpListenerContext ctx;
            // Fails once Dispose closes the listener, which ends the loop.
            try { ctx = await listener.GetContextAsync(); }
            catch { return; }

            // The request is recorded before the response is sent, so a client that has its answer
            // will find the request in Requests.
            Requests.Enqueue(new Request
            {
                Method = ctx.Request.HttpMethod,
                PathAndQuery = ctx.Request.Url.PathAndQuery,
                Authorization = ctx.Request.Headers["Authorization"] ?? "",
                Body = new StreamReader(ctx.Request.InputStream).ReadToEnd()
            });
            // Looked up by path without the query string. Unknown paths get 404 with an empty
            // body.
            var (status, text) = Routes.TryGetValue(ctx.Request.Url.AbsolutePath, out var route) ? route : (404, "");
            byte[] data = Encoding.UTF8.GetBytes(text);
            ctx.Response.StatusCode = status;
            ctx.Response.OutputStream.Write(data, 0, data.Length);
            ctx.Response.Close();
        }
    }

    public void Dispose() => listener.Close();
}

public static class Helpers
{
    public static int FreePort()
    {
        // Port 0 lets the system choose a free port, which is released again before returning.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    // Ny tom arbeidskatalog (uten punktum i navnet), satt som gjeldende katalog.
    public static string NewWorkingFolder()
    {
        string dir = Path.Combine(Path.GetTempPath(), "dltest_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        Environment.CurrentDirectory = dir;
        return dir;
    }

    public static string Script(string path, string body)
    {
        File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
        // Uses chmod, so this needs a Unix-like system.
        Process.Start("chmod", "+x \"" + path + "\"")!.WaitForExit();
        return path;
    }

    public static void WaitFor(Func<bool> condition, int seconds = 20)
    {
        var sw = Stopwatch.StartNew();
        while (!condition())
        {
            // Fails with "Tidsavbrudd" once the limit passes, checking every 50 ms.
            Assert.True(sw.Elapsed.TotalSeconds < seconds, "Tidsavbrudd");
            Thread.Sleep(50);
        }
    }

    /// <summary>
    /// Base64 of the ASCII bytes of "user:password".
    /// </summary>
    public static string Basic(string user, string password) =>
        "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes(user + ":" + password));
}
