namespace LandeLor.Interfaces;

/// <summary>
/// No caller reaches the online forms through this interface yet; it carries no members.
/// </summary>
public interface IOnlineFormsService
{
}
