/*
 * Contract to tell the listed users that a step was created.
 */
namespace LandeLor.Interfaces;

public interface IClientSyncService
{
    Task NotifyStepCreatedAsync(int stepId, List<int> userIds, bool isGroupStep);
}
