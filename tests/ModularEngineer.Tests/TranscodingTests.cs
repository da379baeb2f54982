/*
 * Calls Transcoding's static entry points directly, with files and folders laid out under temp
 * directories. Before each call, the test registers the task name through StartTrans, so that
 * StopConvert, the Process methods and ExecuteShellAsync find a task under that name. The tests
 * check that stopping after a finished shell step does not throw, that batch DWG and DXF runs
 * succeed and keep their working folder, and that a leftover obj temp folder does not throw. A
 * last test checks that CheckSoftWare reports a successful probe from testEnvironment.json and
 * deletes that file.
 */
using ModularEngineer.Common;
using Xunit;

namespace ModularEngineer.Tests;

public class TranscodingTests
{
    // StartTrans registers the task under the file's name, as the scan service does; its routine
    // then stops at the unset DbQueue, which these tests do not need.
    private static Task Register(string name) =>
        Transcoding.StartTrans(1, 1, name + ".dwg", Path.GetTempPath()).ContinueWith(_ => { });

    [Fact]
    public async Task StopConvert_AfterAStepHasFinished_DoesNotThrow()
    {
        // The Guid keeps names unique, so tests sharing Transcoding's name-keyed registration do
        // not collide.
        string name = "stop" + Guid.NewGuid().ToString("N");
        // ContinueWith swallows the fault from the unset DbQueue, so awaiting only waits for
        // registration.
        await Register(name);
        await Transcoding.ExecuteShellAsync(name, "dotnet --version");

        Transcoding.StopConvert(name);
    }

    [Theory]
    [InlineData("dwg")]
    [InlineData("dxf")]
    public async Task ProcessDwgAndDxf_BatchDrawing_KeepsTheWorkingFolderAndSucceeds(string ext)
    {
        // The batch marker with every subfolder tiled (here: none left to tile).
        string convertPath = Path.Combine(Directory.CreateTempSubdirectory().FullName, "cv");
        string name = ext + Guid.NewGuid().ToString("N");
        // Built with literal backslashes as input\1\<name> under convertPath, so these segments
        // are separate folders only on Windows.
        string work = convertPath + "\\input\\1\\" + name;
        Directory.CreateDirectory(work);
        File.WriteAllText(work + "\\EngineByGis.json", "{}");
        await Register(name);

        bool result = ext == "dwg"
            ? Transcoding.ProcessDwg(1, 1, name + ".dwg", convertPath, OutputType.eGlzip, 300)
            : Transcoding.ProcessDxf(1, 1, name + ".dxf", convertPath, OutputType.eGlzip, 300);

        Assert.True(result);
        Assert.True(Directory.Exists(work));
    }

    [Fact]
    public async Task ProcessObjModel_TempFolderLeftByAFailedRun_DoesNotThrow()
    {
        string convertPath = Directory.CreateTempSubdirectory().FullName;
        string name = "obj" + Guid.NewGuid().ToString("N");
        string work = Path.Combine(convertPath, "input", "1", name);
        Directory.CreateDirectory(work);
        File.WriteAllText(Path.Combine(work, name + ".obj"), "v 0 0 0");
        // Stands for the tempObj folder that a failed run leaves next to the model's folder.
        Directory.CreateDirectory(Path.Combine(convertPath, "input", "1", "tempObj" + name));
        await Register(name);

        Assert.Null(Record.Exception(() => Transcoding.ProcessObjModel(1, 1, name + ".obj", convertPath)));
    }

    [Fact]
    public void CheckSoftWare_DwgProbeReportsSuccess_ReturnsTrueAndDeletesTheResult()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        string result = Path.Combine(dir, "testEnvironment.json");
        // A result of 1 is what makes CheckSoftWare return true; plan.dwg itself is never created.
        File.WriteAllText(result, "{\"result\": 1}");
        string info = string.Empty;

        Assert.True(Transcoding.CheckSoftWare(Path.Combine(dir, "plan.dwg"), dir, ConvertType.eDwg, ref info));
        Assert.False(File.Exists(result));
    }
}
