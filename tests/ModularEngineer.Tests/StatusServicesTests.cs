// The stand-in compiles its own copy of DES, so it is referenced under an alias.
extern alias StandIn;

using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using ModularEngineer.Services;
using Newtonsoft.Json.Linq;
using StandIn::StandIns;
using Xunit;

namespace ModularEngineer.Tests;

/// <summary>
/// LightweightStatusRefreshService's resumable download against the stand-in server. The service is
/// made without its constructor, which would start the refresh loop.
/// </summary>
public class StatusServicesTests : IDisposable
{
    private readonly StandInServer _server = new StandInServer();
    private readonly string _station;
    private readonly string _folder = Directory.CreateTempSubdirectory("download").FullName;

    public StatusServicesTests()
    {
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _server.Start(port);
        _station = $"http://127.0.0.1:{port}/";
    }

    public void Dispose()
    {
        _server.Stop();
        Directory.Delete(_folder, true);
    }

    private static Task DownloadFileWithResume(string url, string filePath, long existingFileSize)
    {
        object service = RuntimeHelpers.GetUninitializedObject(typeof(LightweightStatusRefreshService));
        MethodInfo method = typeof(LightweightStatusRefreshService).GetMethod("DownloadFileWithResume", BindingFlags.NonPublic | BindingFlags.Instance);
        return (Task)method.Invoke(service, new object[] { url, filePath, existingFileSize });
    }

    [Fact]
    public async Task Resume_ServerIgnoringRange_KeepsOnlyTheFullBody()
    {
        // The payment page is served without Range support, so it answers 200 with the whole text.
        string path = Path.Combine(_folder, "page.txt");
        File.WriteAllText(path, "Unkn");

        await DownloadFileWithResume(_station + "pay/none", path, 4);

        Assert.Equal("Unknown order.", File.ReadAllText(path));
    }

    [Fact]
    public async Task Resume_ZipAlreadyWhole_LeavesItForExtraction()
    {
        using HttpClient client = new HttpClient();
        MultipartFormDataContent form = new MultipartFormDataContent
        {
            { new ByteArrayContent(new byte[2048]), "file", "tower.ifc" },
            { new StringContent("0"), "chunk" },
            { new StringContent("1"), "chunks" },
            { new StringContent("{\"LocalPath\":\"tower.ifc\"}"), "input" }
        };
        JObject upload = JObject.Parse(await (await client.PostAsync(_station + "api/model/SplitUploadFile", form)).Content.ReadAsStringAsync());
        string url = _station + "gistools/outputzip/model/" + upload["datas"]["LightweightName"] + ".zip";
        string path = Path.Combine(_folder, "model.zip");
        byte[] zip = await client.GetByteArrayAsync(url);
        File.WriteAllBytes(path, zip);

        // A retry after a failed extraction finds the whole zip on disk and asks for the bytes after it.
        await DownloadFileWithResume(url, path, zip.Length);

        Assert.Equal(zip, File.ReadAllBytes(path));
    }
}
