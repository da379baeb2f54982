using ModularEngineer.Common;
using Xunit;

namespace ModularEngineer.Tests;

public class EnumNamesTests
{
    [Fact]
    public void NamesStoredInTheDatabase_ParseBackAsModelScanServiceParsesThem()
    {
        // ModelExport.ExportType and ConvertUnit: FormatConvertDialog stores "DAT_TO_3DXML" and "eM";
        // "eOutOpt" is the export ModelScanService also takes for remote models.
        Assert.Equal(OutputType.DAT_TO_3DXML, (OutputType)Enum.Parse(typeof(OutputType), "DAT_TO_3DXML"));
        Assert.Equal(OutputType.eOutOpt, (OutputType)Enum.Parse(typeof(OutputType), "eOutOpt"));
        Assert.Equal(UnitType.eM, (UnitType)Enum.Parse(typeof(UnitType), "eM"));

        // ProjectModel.ConvertType: UploadFile stores e.g. "eRfa", DbUpdateQueue "eOcean".
        Assert.Equal(ConvertType.eRfa, (ConvertType)Enum.Parse(typeof(ConvertType), "eRfa"));
        Assert.Equal(ConvertType.eOcean, (ConvertType)Enum.Parse(typeof(ConvertType), "eOcean"));

        // Numbers are stored too, as positions: new members went to the end.
        Assert.Equal(36, (int)ConvertType.eOpt);
        Assert.Equal(19, (int)OutputType.eOutOpt);
    }
}
