namespace MxPrpSvc
{
    /// <summary>
    /// The kinds of entry that Worker.WriteLog writes to the event log.
    /// </summary>
    public enum ServiceEventLogType
    {
        Success,
        Information,
        Warning,
        Error
    }
}
