/*
 * Starts the program once per test collection through the start script with the chosen SQL files,
 * blocks until the login page answers, and stops it on Dispose. Browser plays one user against
 * that server and keeps the session cookie. Every Post rebuilds the form from the last page's
 * HTML, so calls must follow a user's order, beginning with Get or SignIn. Rows, Docs, Pick and
 * Download also read grids and controls out of the last page.
 */
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The program as the README starts it, with ./start and the SQL files under tests/, for one collection of tests.
public abstract class App : IDisposable
{
    readonly Process start;
    readonly StringBuilder output = new StringBuilder();

    /// <summary>
    /// Walks up from the test binaries until a folder holds the start script and runs it there, so
    /// base("data.sql") becomes bash start tests/data.sql.
    /// </summary>
    protected App(params string[] files)
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "start"))) root = Path.GetDirectoryName(root);
        var info = new ProcessStartInfo("bash", "start " + string.Join(" ", files.Select(f => "tests/" + f)))
        {
            WorkingDirectory = root,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        start = Process.Start(info);
        // These handlers run on pool threads, so output is locked for each append.
        start.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        start.ErrorDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        start.BeginOutputReadLine();
        start.BeginErrorReadLine();
        using var http = new HttpClient();
        // Polls every half second for up to five minutes. A refused connection shows up as
        // AggregateException and is retried, while an exited script or a passed deadline throws
        // with the collected output.
        for (var until = DateTime.Now.AddMinutes(5); ; Thread.Sleep(500))
        {
            if (start.HasExited || DateTime.Now > until)
                throw new Exception("./start did not serve Login.aspx:\n" + output);
            try
            {
                if (http.GetAsync("http://127.0.0.1:8080/Login.aspx").Result.IsSuccessStatusCode) return;
            }
            catch (AggregateException) { }
        }
    }

    public void Dispose()
    {
        // Sends SIGTERM first and waits up to 20 seconds before killing the process and its
        // children.
        Process.Start("kill", "-TERM " + start.Id).WaitForExit();
        if (!start.WaitForExit(20000)) start.Kill(true);
    }
}

public class Fotos : App { public Fotos() : base("data.sql") { } }

public class FileTable : App { public FileTable() : base("data.sql", "fstream.sql") { } }

[CollectionDefinition("fotos")]
public class FotosCollection : ICollectionFixture<Fotos> { }

[CollectionDefinition("file table")]
public class FileTableCollection : ICollectionFixture<FileTable> { }

// A browser's side of the pages: the session cookie, and each form posted back with its hidden fields.
public class Browser
{
    readonly HttpClient http = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() })
    {
        BaseAddress = new Uri("http://127.0.0.1:8080/"),
    };

    public HttpResponseMessage Response;
    public byte[] Body;
    public string Page => Encoding.UTF8.GetString(Body);

    public Browser Get(string path) => Send(new HttpRequestMessage(HttpMethod.Get, path));

    // Posts the page's form: its hidden fields and the chosen item of each list, then the given fields,
    // with __EVENTTARGET naming the control that raised the postback.
    public Browser Post(string target, params (string Name, string Value)[] fields)
    {
        var form = Regex.Matches(Page, "<input type=\"hidden\" name=\"([^\"]+)\"[^>]*value=\"([^\"]*)\"")
            .ToDictionary(m => m.Groups[1].Value, m => WebUtility.HtmlDecode(m.Groups[2].Value));
        foreach (Match list in Regex.Matches(Page, "<select name=\"([^\"]+)\".*?</select>", RegexOptions.Singleline))
            form[list.Groups[1].Value] = WebUtility.HtmlDecode(Regex.Match(list.Value, "selected=\"selected\" value=\"([^\"]*)\"").Groups[1].Value);
        form["__EVENTTARGET"] = target;
        foreach (var (name, value) in fields) form[name] = value;
        // Posts back to the address of the last response, which after a redirect is the final
        // page.
        return Send(new HttpRequestMessage(HttpMethod.Post, Response.RequestMessage.RequestUri) { Content = new FormUrlEncodedContent(form) });
    }

    Browser Send(HttpRequestMessage request)
    {
        Response = http.Send(request);
        Body = Response.Content.ReadAsByteArrayAsync().Result;
        return this;
    }

    public Browser SignIn(string user) => Get("Login.aspx").Post("", ("UserName", user), ("SignInButton", "Войти"));

    public Browser Choose(string list, string item) => Post(list, (list, item));

    public string[] Items(string list) =>
        Regex.Matches(Regex.Match(Page, "<select name=\"" + list + "\".*?</select>", RegexOptions.Singleline).Value, ">([^<]*)</option>")
            .Select(m => m.Groups[1].Value).ToArray();

    // The rows of a grid as the page shows them, each by column name; none where the grid is not shown.
    public List<Dictionary<string, string>> Rows(string grid)
    {
        var table = Regex.Match(Page, "<table[^>]*id=\"" + grid + "\".*?</table>", RegexOptions.Singleline).Value;
        var rows = Regex.Matches(table, "<tr.*?</tr>", RegexOptions.Singleline).Select(row =>
            Regex.Matches(row.Value, "<t[hd][^>]*>(.*?)</t[hd]>", RegexOptions.Singleline)
                .Select(c => WebUtility.HtmlDecode(Regex.Replace(c.Groups[1].Value, "<[^>]+>", "")).Trim()).ToList()
                .Append(row.Value).ToList()).ToList();
        // Each row becomes its cells' text, with tags stripped, followed by the row's own markup.
        // The header row's names, with its markup replaced by the key html, are zipped onto each
        // later row. So headers nom and datt over cells 3 and 01.04.2024 give nom=3,
        // datt=01.04.2024 and html set to the row's markup. A missing table gives no rows.
        return rows.Skip(1).Select(r => rows[0].SkipLast(1).Append("html").Zip(r).ToDictionary(p => p.First, p => p.Second)).ToList();
    }

    static string Doc(Dictionary<string, string> row) => row.GetValueOrDefault("nom") ?? row["nomis"];

    public string[] Docs(string grid) => Rows(grid).Select(Doc).ToArray();

    /// <summary>
    /// Finds the row by its number and posts the Pick control named in that row's markup; First
    /// throws if no row has that number.
    /// </summary>
    public Browser Pick(string grid, string doc) =>
        Post(Regex.Match(Rows(grid).First(r => Doc(r) == doc)["html"], grid + @"\$\w+\$Pick").Value);

    /// <summary>
    /// Download is a submit button, so its name and caption are sent as a field with an empty event
    /// target.
    /// </summary>
    public Browser Download(string grid) =>
        Post("", (Regex.Match(Page, "name=\"(" + grid + @"\$\w+\$Download)""").Groups[1].Value, "Скачать скан"));
}
