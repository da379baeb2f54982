namespace ModularEngineer.Data.Models
{
    /// <summary>
    /// Values of ProjectModel.LightweightType / ModelExport.LightweightType: 2 means the file was
    /// uploaded to the conversion station and its state is polled from there.
    /// </summary>
    public enum LightweightType
    {
        InProgress = 2
    }

    /// <summary>
    /// The "code" of a conversion station answer.
    /// </summary>
    public enum APIStatusCode
    {
        Success = 200
    }
}
