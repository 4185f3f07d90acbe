using System.Threading.Tasks;

namespace LandeLor.Interfaces;

/// <summary>
/// Hooks that keep the chatbot in step with document changes.
/// </summary>
public interface IChatbotDocumentHooks
{
    Task Saved(int fileFolderId);       // after a document is saved/edited
    /// <summary>
    /// Runs before deletion, so the document still exists when it is called.
    /// </summary>
    Task Deleting(int fileFolderId);    // before a document is deleted
}
