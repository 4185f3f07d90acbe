/*
 * Contract for processing one scheduled Facebook publication by its id.
 */
namespace LandeLor.Interfaces;

public interface IAnnouncementService
{
    Task ProcessScheduledFacebookPublicationAsync(int publicationId);
}
