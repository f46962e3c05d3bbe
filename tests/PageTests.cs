/*
 * Drives the page through Browser against the program that the Fotos fixture starts. Most tests
 * sign in, choose an organisation and then a kind of document, each choice a postback. They then
 * assert the numbers, dates and order shown in that kind's grid.
 */
using Xunit;

// One test for each thing a user does on the page, then the rules they rest on; tests/data.sql holds
// what they read, with nast.fstream = 0: scans come from foto0.
[Collection("fotos")]
public class PageTests
{
    /// <summary>
    /// The fixture only needs to exist, so that xUnit starts the app before the collection's first
    /// test. It is not kept, which is why the file-table tests can pass null.
    /// </summary>
    public PageTests(Fotos app) { }

    /// <summary>
    /// The organisation is chosen before the kind, and each Choose posts the whole form back, so
    /// earlier choices carry over.
    /// </summary>
    static Browser Kind(string user, string kind) =>
        new Browser().SignIn(user).Choose("DropDownList2", "Ромашка").Choose("DropDownList1", kind);

    static Browser Incoming(string user) => Kind(user, "Входящие");

    [Fact]
    public void OpenThePage()
    {
        var page = new Browser().Get("Default.aspx");
        Assert.Equal(new[] { "", "Лютик", "Ромашка" }, page.Items("DropDownList2"));
        Assert.Equal(new[] { "", "Входящие", "Исходящие", "Внутренние" }, page.Items("DropDownList1"));
        // The status list is not rendered until a kind is chosen.
        Assert.DoesNotContain("DropDownList3", page.Page);
    }

    [Fact]
    public void SignInGivesTheUserToEveryLookup()
    {
        var browser = new Browser().Get("");
        // An anonymous request ends on the login page, and signing in redirects to Default.aspx.
        Assert.EndsWith("/Login.aspx", browser.Response.RequestMessage.RequestUri.AbsolutePath);
        browser.Post("", ("UserName", "all"), ("SignInButton", "Войти"));
        Assert.EndsWith("/Default.aspx", browser.Response.RequestMessage.RequestUri.AbsolutePath);
        browser.Choose("DropDownList2", "Ромашка").Choose("DropDownList1", "Входящие");
        Assert.Equal(new[] { "3", "2", "1" }, browser.Docs("GridView1"));
    }

    [Theory]
    [InlineData("Входящие", "GridView1", new[] { "3", "2", "1" }, "dkk", "01.04.2024")]
    [InlineData("Исходящие", "GridView2", new[] { "13", "12", "11" }, "dsk", "20.04.2024")]
    [InlineData("Внутренние", "GridView3", new[] { "23", "22", "21" }, "dsk", "20.05.2024")]
    public void ChooseAKindShowsItsGrid(string kind, string grid, string[] docs, string date, string first)
    {
        var page = Kind("all", kind);
        Assert.Contains("DropDownList3", page.Page);
        Assert.Equal(docs, page.Docs(grid));
        // The last row shown, document 1, 11 or 21, is read through its kind's date column, dkk or
        // dsk, formatted dd.mm.yyyy.
        Assert.Equal(first, page.Rows(grid).Last()[date]);
        Assert.Matches(@"^\d\d\.\d\d\.2024$", page.Rows(grid).Last()["datt"]);
        // Only the chosen kind's grid is in the page.
        foreach (var other in new[] { "GridView1", "GridView2", "GridView3" }.Where(g => g != grid))
            Assert.DoesNotContain("id=\"" + other + "\"", page.Page);
    }

    [Fact]
    public void ChooseAnOrganisationListsOnlyItsDocuments()
    {
        var page = Incoming("all").Choose("DropDownList2", "Лютик");
        Assert.Equal(new[] { "4" }, page.Docs("GridView1"));
        Assert.Equal(new[] { "3", "2", "1" }, page.Choose("DropDownList2", "Ромашка").Docs("GridView1"));
    }

    [Theory]
    [InlineData("Входящие", "GridView1", "Не исполненные", new[] { "3", "1" })]
    [InlineData("Входящие", "GridView1", "На контроле", new[] { "1" })]
    [InlineData("Входящие", "GridView1", "Исполненные", new[] { "2" })]
    [InlineData("Исходящие", "GridView2", "Не исполненные", new[] { "13", "11" })]
    [InlineData("Исходящие", "GridView2", "На контроле", new[] { "11" })]
    [InlineData("Исходящие", "GridView2", "Исполненные", new[] { "12" })]
    [InlineData("Внутренние", "GridView3", "Не исполненные", new[] { "23", "21" })]
    [InlineData("Внутренние", "GridView3", "На контроле", new[] { "22" })]
    [InlineData("Внутренние", "GridView3", "Исполненные", new[] { "22" })]
    public void FilterByStatusOnEachTablesOwnColumns(string kind, string grid, string status, string[] docs)
    {
        // The same status names select different documents for each kind, because each table keeps
        // its status in its own columns; for internal documents both На контроле and Исполненные
        // give 22.
        var page = Kind("all", kind).Choose("DropDownList3", status);
        Assert.Equal(docs, page.Docs(grid));
    }

    [Theory]
    [InlineData("Входящие", "GridView1", new[] { "3", "2", "1" })]
    [InlineData("Исходящие", "GridView2", new[] { "13", "12", "11" })]
    [InlineData("Внутренние", "GridView3", new[] { "23", "22", "21" })]
    public void AllAfterAFilterListsEveryStatus(string kind, string grid, string[] docs)
    {
        // Choosing Все after a filter lists every document again.
        var page = Kind("all", kind).Choose("DropDownList3", "Исполненные").Choose("DropDownList3", "Все");
        Assert.Equal(docs, page.Docs(grid));
    }

    [Theory]
    [InlineData("Входящие", "GridView1", "1", "vx1.pdf", "%PDF-1")]
    [InlineData("Исходящие", "GridView2", "11", "is11.pdf", "%PDF-11")]
    [InlineData("Внутренние", "GridView3", "21", "vnu21.pdf", "%PDF-21")]
    public void DownloadThePickedScan(string kind, string grid, string doc, string name, string bytes)
    {
        var page = Kind("all", kind).Pick(grid, doc).Download(grid);
        // The file name comes from Content-Disposition, and the body is the stored bytes read as
        // ASCII.
        Assert.Equal(name, page.Response.Content.Headers.ContentDisposition.FileName);
        Assert.Equal(bytes, System.Text.Encoding.ASCII.GetString(page.Body));
    }

    [Theory]
    [InlineData("2")] // its foto0 is NULL
    [InlineData(null)] // no row picked yet
    public void NoFileIsSentForANullScanOrBeforeAnyPick(string doc)
    {
        var page = doc == null ? Incoming("all") : Incoming("all").Pick("GridView1", doc);
        page.Download("GridView1");
        // No Content-Disposition means no file was sent; the page comes back with the grid
        // unchanged.
        Assert.False(page.Response.Content.Headers.Contains("Content-Disposition"));
        Assert.Equal(new[] { "3", "2", "1" }, page.Docs("GridView1"));
    }

    [Fact]
    public void APickKeepsTheFilteredListTheUserSaw()
    {
        var page = Incoming("all").Choose("DropDownList3", "На контроле").Pick("GridView1", "1");
        Assert.Equal(new[] { "1" }, page.Docs("GridView1"));
        // The picked row is the first one shown and is highlighted with an inline background
        // colour.
        Assert.Contains("background-color", page.Rows("GridView1")[0]["html"]);
    }

    [Theory]
    [InlineData("petrov", new[] { "2", "1" })] // viv = 1: his own (pop1) and his department's (pop2)
    [InlineData("nobody", new[] { "3" })] // no login9 row: only what names the user
    public void NarrowedUsersSeeWhatNamesThemOrTheirDepartment(string user, string[] docs)
    {
        Assert.Equal(docs, Incoming(user).Docs("GridView1"));
    }

    [Fact]
    public void AKindWithNoOrganisationListsOrganisationOne()
    {
        // No organisation is chosen here, and only document 5 is listed, unlike the three listed
        // under Ромашка.
        Assert.Equal(new[] { "5" }, new Browser().SignIn("all").Choose("DropDownList1", "Входящие").Docs("GridView1"));
    }

    [Fact]
    public void NmmIsTheNumberOnlyForDigitsAndSigns()
    {
        // The nmm values of documents 3, 2 and 1, in page order, are 0, 0 and 42.
        Assert.Equal(new[] { "0", "0", "42" }, Incoming("all").Rows("GridView1").Select(r => r["nmm"]).ToArray());
    }
}
