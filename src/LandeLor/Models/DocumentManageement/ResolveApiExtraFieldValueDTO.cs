/*
 * Request to resolve one extra field's value for a category, optionally a file-folder, with the
 * form's current fields.
 */
using System.Collections.Generic;
using LandeLor.Models.DocumentManageement;

namespace LandeLor.Models.DocumentManageement
{
    public class ResolveApiExtraFieldValueDTO
    {
        public int ExtraFieldId { get; set; }
        public int CategoryId { get; set; }
        public int? FileFolderId { get; set; }
        public List<ExtraFieldDTO>? CurrentFields { get; set; }
    }
}
