/*
 * Checks the shared helpers through their results: reading the size and suffix out of a converter
 * package, mapping file suffixes to weights, convert types and import categories, converting sizes
 * between units, the licence and argument encryption, number handling in HTTP response data, and
 * that a failed download reaches the caller who awaits it.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using ModularEngineer.Common;
using Xunit;

namespace ModularEngineer.Tests;

public class CommonToolsTests
{
    [Fact]
    public void ExtractZip_ReadsConvertInfoOfAPackage_AndFailsWithoutIt()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        string package = Path.Combine(dir, "model.glzip");
        using (ZipArchive archive = ZipFile.Open(package, ZipArchiveMode.Create))
        {
            using var writer = new StreamWriter(archive.CreateEntry("out/convertInfo.json").Open());
            // The converter writes convertInfo.json with every character shifted up by one.
            string json = "{\"size\": 12.5, \"software\": \"Revit\", \"suffix\": \"rvt\"}";
            // ExtractZip is expected to undo this shift before it reads the size and suffix.
            writer.Write(new string(json.Select(c => (char)(c + 1)).ToArray()));
        }

        ExtractZipResult result = Tools.ExtractZip(package);

        Assert.Equal(1, result.code);
        Assert.Equal(12.5, result.fileSize);
        Assert.Equal("rvt", result.suffix);
        // ExtractZip must not leave the JSON it extracted in the package's folder.
        Assert.False(File.Exists(Path.Combine(dir, "model_temp.json")));

        string empty = Path.Combine(dir, "empty.glzip");
        ZipFile.Open(empty, ZipArchiveMode.Create).Dispose();
        // A package without convertInfo.json gives code -1 instead of throwing.
        Assert.Equal(-1, Tools.ExtractZip(empty).code);
    }

    /// <summary>
    /// Matching ignores case, while a dotted suffix or null gets the weight 1.
    /// </summary>
    [Theory]
    [InlineData("RVT", 1)]
    [InlineData("nwd", 10)]
    [InlineData("dgn", 3)]
    [InlineData("db1", 2)]
    [InlineData("gim", 20)]
    [InlineData("dwg", 5)]
    [InlineData(".dwg", 1)]
    [InlineData(null, 1)]
    public void GetOptCapacityMultiplier_WeighsTheSuffixWithoutDot(string suffix, double multiplier)
    {
        Assert.Equal(multiplier, Tools.GetOptCapacityMultiplier(suffix));
    }

    /// <summary>
    /// Here the suffix must carry its dot; the undotted "rvt" gives eGlzip.
    /// </summary>
    [Theory]
    [InlineData(".RVT", ConvertType.eRvt)]
    [InlineData(".e57", ConvertType.eLas)]
    [InlineData("rvt", ConvertType.eGlzip)]
    public void FileSuffixToConvertType_MapsTheDottedSuffix(string suffix, ConvertType type)
    {
        Assert.Equal(type, Tools.FileSuffixToConvertType(suffix));
    }

    /// <summary>
    /// metadata.xml inside a folder counts as GIS, and a name with no extension counts as BIM.
    /// </summary>
    [Theory]
    [InlineData("dir/metadata.xml", "GIS")]
    [InlineData("a.DWG", "CAD")]
    [InlineData("a.e57", "GIS")]
    [InlineData("a", "BIM")]
    public void FileSuffixToDistinguishCategories_SortsImportsIntoBimCadGis(string path, string category)
    {
        Assert.Equal(category, Tools.FileSuffixToDistinguishCategories(path));
    }

    [Fact]
    public void FileSizeConvert_ConvertsThroughBinaryUnits_AndRejectsNegativeSizes()
    {
        // 1536 KB divided by 1024 is 1.5 MB, and the unit names ignore case.
        Assert.Equal(1.5, Tools.FileSizeConvert(1536, "kb", "MB"));
        Assert.Throws<ArgumentOutOfRangeException>(() => Tools.FileSizeConvert(-1, "B", "MB"));
    }

    [Fact]
    public void Des_LicenceRoundTrips_AndConverterArgumentsNeedNoQuotes()
    {
        string licence = "{\"Zbt3C7\":\"硬件 code\",\"Gy4rF9\":1}";
        // The licence holds non-ASCII text, so the round trip covers more than ASCII.
        Assert.Equal(licence, DES.LisenceDecrypt_A(DES.LisenceEncrypt_A(licence)));

        string argument = DES.EncryptDES("--input||a b.rvt||--output||C:\\out \"x\"");
        // The encrypted form has no blanks or quotes, so it can be passed to the converter as one
        // unquoted argument.
        Assert.DoesNotContain(argument, c => char.IsWhiteSpace(c) || c == '"');
    }

    [Fact]
    public void HttpResponseData_KeepsIntegersAsLong()
    {
        // 9007199254740993 is 2^53 + 1, which a double cannot hold exactly, so getting it back
        // exactly shows that integers are read as long while fractions stay double.
        HttpResponse response = new HttpResponse { Json = JsonDocument.Parse("{\"id\": 9007199254740993, \"rate\": 0.5}").RootElement };
        dynamic data = response.Data;
        Assert.Equal((object)9007199254740993L, (object)data.id);
        Assert.Equal((object)0.5, (object)data.rate);
    }

    [Fact]
    public async Task DownloadAndCopy_LetsTheCallerAwaitAFailedDownload()
    {
        // Binding port 0 yields a free port, and stopping the listener leaves nothing there, so
        // the request is refused.
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        string dir = Directory.CreateTempSubdirectory().FullName;

        // The failure must surface as a faulted task that the caller awaits, not be swallowed
        // inside DownloadAndCopy.
        await Assert.ThrowsAsync<HttpRequestException>(() =>
            Tools.DownloadAndCopy($"http://127.0.0.1:{port}/update.zip", Path.Combine(dir, "update.zip"), dir));
    }
}
