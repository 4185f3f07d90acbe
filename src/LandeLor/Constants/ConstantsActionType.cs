namespace LandeLor.Constants;

/// <summary>The kinds of activity-log entries (DmsActivityLog.ActionType).</summary>
public static class ConstantsActionType
{
    public static readonly ActionTypeConstant DocumentDeleted = new("DocumentDeleted");
    public static readonly ActionTypeConstant DocumentAccessed = new("DocumentAccessed");
    public static readonly ActionTypeConstant FileDownload = new("FileDownload");
}

/// <summary>One activity kind; Type is the text stored in the log.</summary>
public sealed record ActionTypeConstant(string Type);
