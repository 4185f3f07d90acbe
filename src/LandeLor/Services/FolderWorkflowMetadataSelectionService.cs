/*
 * Declares two positional records that carry a folder, its files, and each file's category,
 * metadata count and a selectability flag.
 */
using Microsoft.EntityFrameworkCore;

namespace LandeLor.Services
{
    public record FolderWorkflowMetadataFile(
        int Id,
        string Name,
        string Path,
        int? CategoryId,
        string? CategoryName,
        int MetadataCount,
        bool CanSelect
    );

    /// <summary>
    /// Groups file records under one folder; record equality compares Files by list reference, not
    /// by its contents.
    /// </summary>
    public record FolderWorkflowMetadataSelection(
        int FolderId,
        string FolderName,
        bool NeedsSelection,
        List<FolderWorkflowMetadataFile> Files
    );
}
