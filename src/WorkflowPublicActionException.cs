/// <summary>
/// Exception that carries a Code string alongside its message.
/// </summary>
public class WorkflowPublicActionException : Exception
{
    public string Code { get; }

    public WorkflowPublicActionException(string code, string message) : base(message)
    {
        Code = code;
    }
}
