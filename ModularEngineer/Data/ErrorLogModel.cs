namespace ModularEngineer.Data
{
    /// <summary>
    /// The converter's error log (errorLog.error), also stored as JSON in ErrMsg.
    /// </summary>
    public class ErrorLogModel
    {
        public string code { get; set; }
        public string msg { get; set; }
        public string exmsg { get; set; }
    }
}
