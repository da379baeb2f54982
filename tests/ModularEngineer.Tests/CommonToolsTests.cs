using System.IO.Compression;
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
            writer.Write(new string(json.Select(c => (char)(c + 1)).ToArray()));
        }

        ExtractZipResult result = Tools.ExtractZip(package);

        Assert.Equal(1, result.code);
        Assert.Equal(12.5, result.fileSize);
        Assert.Equal("rvt", result.suffix);
        Assert.False(File.Exists(Path.Combine(dir, "model_temp.json")));

        string empty = Path.Combine(dir, "empty.glzip");
        ZipFile.Open(empty, ZipArchiveMode.Create).Dispose();
        Assert.Equal(-1, Tools.ExtractZip(empty).code);
    }
}
