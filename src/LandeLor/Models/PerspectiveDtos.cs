/*
 * Holds the shapes of saved file views: the stored view, the requests that create and update one,
 * the configuration kept as JSON text in ConfigJson, and the tree of listed files with per-item
 * permission flags. UpdatePerspectiveRequest extends the create request with ConfigJson, so of the
 * two request types only the update carries configuration. No type has behaviour.
 */
namespace LandeLor.Models
{
    /// <summary>A saved view of files (DmsPerspective).</summary>
    public class PerspectiveDTO
    {
        public int Id { get; set; }
        public string? Name { get; set; }
        public string? Description { get; set; }
        public string? Icon { get; set; }
        public int? SystemId { get; set; }
        public string? Template { get; set; }
        public int? CategoryId { get; set; }
        public string? TypeColumn { get; set; }
        public string? ConfigJson { get; set; }
        public int SortOrder { get; set; }
        public bool IsSystem { get; set; }
    }

    public class CreatePerspectiveRequest
    {
        public string? Name { get; set; }
        public string? Description { get; set; }
        public string? Icon { get; set; }
        public int? SystemId { get; set; }
        public string? Template { get; set; }
        public int? CategoryId { get; set; }
        public string? TypeColumn { get; set; }
        public int SortOrder { get; set; }
        public bool IsSystem { get; set; }
    }

    public class UpdatePerspectiveRequest : CreatePerspectiveRequest
    {
        public string? ConfigJson { get; set; }
    }

    /// <summary>A perspective's ConfigJson: how its leaves are sorted, overall and per category id.</summary>
    public class PerspectiveConfig
    {
        public LeafSortPayload? LeafSort { get; set; }
        /// <summary>
        /// The keys are strings, so a category id is stored as its text; category 12 is found under
        /// "12", not the number 12.
        /// </summary>
        public Dictionary<string, LeafSortPayload>? PerCategory { get; set; }
    }

    /// <summary>A sort of the listed files: a FilesFolderListDTO member and its direction.</summary>
    public class LeafSortPayload
    {
        public string? Field { get; set; }
        public bool Desc { get; set; }
    }

    /// <summary>A file of a perspective, or a category node holding its files (Items).</summary>
    public class FilesFolderListDTO
    {
        public int Id { get; set; }
        public int? ParentId { get; set; }
        public string? Name { get; set; }
        public bool IsFolder { get; set; }
        public int? FileId { get; set; }
        public int? CategoryId { get; set; }
        public string? CategoryName { get; set; }
        public int? UserId { get; set; }
        public DateTime? EntryDate { get; set; }
        public DateTime? LastWriteTime { get; set; }
        /// <summary>
        /// Tags starts as an empty list, so a node with no tags holds an empty collection rather
        /// than null.
        /// </summary>
        public List<string> Tags { get; set; } = new();
        /// <summary>
        /// Every permission flag defaults to false, so a node built without setting them allows
        /// nothing.
        /// </summary>
        public bool CanPreview { get; set; }
        public bool CanDownload { get; set; }
        public bool CanAddVersion { get; set; }
        public bool CanEdit { get; set; }
        public bool CanDelete { get; set; }
        public bool CanViewVersion { get; set; }
        public bool CanSendWorkflow { get; set; }
        public bool CanSign { get; set; }
        public bool CanShareExtern { get; set; }
        public bool CanConnect { get; set; }
        /// <summary>
        /// Items starts as null rather than empty. Each child is itself a FilesFolderListDTO that
        /// may hold Items of its own, so the type forms a tree of any depth.
        /// </summary>
        public List<FilesFolderListDTO>? Items { get; set; }
    }
}
