using Xunit;

// With nast.fstream = 1 a scan is the file-table row (phvx, phis, phvn) named by put.
[Collection("file table")]
public class FileTableTests
{
    public FileTableTests(FileTable app) { }

    [Theory]
    [InlineData("Входящие", "GridView1", "1", "vx1.pdf", "FS01")]
    [InlineData("Исходящие", "GridView2", "11", "is11.pdf", "FS11")]
    [InlineData("Внутренние", "GridView3", "21", "vnu21.pdf", "FS21")]
    public void DownloadFromTheFileTable(string kind, string grid, string doc, string name, string bytes)
    {
        new PageTests(null).DownloadThePickedScan(kind, grid, doc, name, bytes);
    }
}
