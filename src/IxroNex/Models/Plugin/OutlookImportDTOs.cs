/*
 * Shapes for importing Outlook content: a document entry with optional folder, file, category and
 * tags, a staged file's bytes with its name, role and content type, and a request to create an
 * import folder for a category.
 */
using LandeLor.Models.DocumentManageement;

namespace IxroNex.Models.Plugin;

public class DocumentDTO
{
    public int Id { get; set; }

    public int? FolderId { get; set; }

    public int? FileId { get; set; }

    public string? Name { get; set; }

    public bool? IsPublic { get; set; }

    public bool? IsDirectory { get; set; }

    public CategoryDTO? Category { get; set; }

    /// <summary>
    /// Nullable, yet it starts as an empty list, so Tags is null only if something sets it to null.
    /// </summary>
    public List<TagsDTO>? Tags { get; set; } = new List<TagsDTO>();
}

public class OutlookStagedFileContentDTO
{
    public int Id { get; set; }
    public string FileName { get; set; }
    public string FileRole { get; set; }
    public string ContentType { get; set; }
    /// <summary>
    /// Holds the whole file in memory as a byte array. It has no initializer, so it is null until
    /// set.
    /// </summary>
    public byte[] Content { get; set; }
}

public class CreateOutlookImportFolderRequestDTO
{
    public string FolderName { get; set; }
    public int CategoryId { get; set; }
}

// Named by IPluginService and DocumentDTO, which nothing implements or reads.
public class StagedSessionResultDTO
{
}

public class CategoryDTO
{
}
