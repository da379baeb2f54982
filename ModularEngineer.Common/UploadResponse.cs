namespace ModularEngineer.Common;

/// <summary>
/// Reply of the conversion station's api/model/SplitUploadFile; its <c>datas</c> carries the name
/// the station gave the upload.
/// </summary>
public class UploadResponse
{
    public UploadResponseData? datas { get; set; }
}

public class UploadResponseData
{
    public string? LightweightName { get; set; }
}
