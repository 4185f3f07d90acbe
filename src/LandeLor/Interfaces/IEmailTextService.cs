namespace LandeLor.Interfaces;

public interface IEmailTextService
{
    /// <summary>
    /// Tells one participant of an individual flow that it started, with the others in CC.
    /// </summary>
    Task NotifyFlowStartedIndividuallyAsync(string FolderOrDocId, int ChangedUserId, List<int> CcUserIds);
}
