/*
 * Reads folder permissions, extra-field definitions and extra-field values by running raw
 * PostgreSQL through EF Core's SqlQueryRaw and reshaping the rows in memory. Each public method
 * builds its SQL text and hands it, with positional arguments, to QueryExecutor. QueryExecutor
 * binds {0} and {1} as parameters and loads the rows into one of the private row classes. The
 * calling method then groups those rows into a DTO or nested dictionaries. The permission and
 * definition lookups both walk a folder's ancestor chain with a recursive CTE.
 */
using DevExtreme.AspNet.Data.ResponseModel;
using DevExtreme.AspNet.Data;
using DevExtreme.AspNet.Core;
using DocumentFormat.OpenXml.Office2010.Excel;
using DocumentFormat.OpenXml.Spreadsheet;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using PdfSharpCore.Pdf.Content.Objects;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using LandeLor.Authenticator;
using LandeLor.Data;
using LandeLor.Extensions;
using IxroNex.Authenticator;
using SyviTecDB.Contexts;
using SyviTecDB.Models;
using SyviTecDB.Models.ContextGeneral;
using PELVAVIOKronosys.Authenticator;
using static LandeLor.Extensions.BasicExtensions;
using static LandeLor.Services.DocumentService;
using static PELVAVIOKronosys.Authenticator.AuthClient;

namespace IxroNex.Services
{
    internal partial class DocumentCategorizedService : LandeLor.Interfaces.IDocumentCategorizedService
    {

        #region Public methods.
        /// <summary>
        /// Builds one permission set for the current user on a folder. The SQL climbs from folderId
        /// through every ancestor and pairs each folder with every department/group pair of the
        /// user. For each folder and pair it takes at most one permission row, matched by
        /// department alone, group alone, or both. A pair with no matching row still yields a row
        /// whose flags are all null, through the LEFT JOIN.
        /// </summary>
        public MyPermsDto GetMyPermissions(AuthClient ac, int folderId)
        {
            // {0} stays for EF Core to bind as folderId, while {1} is plain text that is replaced
            // below with the membership subqueries.
            var query = @"
WITH RECURSIVE FolderHierarchy AS (
    -- Start with target FileFolderId = 1
    SELECT *
    FROM ""SystemContext"".""file_folders""
    WHERE ""Id"" = {0}

    UNION ALL

    -- Recursive part: join to get parent folders upward
    SELECT f.*
    FROM ""SystemContext"".""file_folders"" f
    JOIN FolderHierarchy fh ON f.""Id"" = fh.""ParentId""
),
SelectedDepartmentsGroups AS (
    SELECT dm.""DepartmentId"", gm.""GroupId"" FROM {1}
)
SELECT
    fh.""Id"" AS ""FileFolderId"",
    deptGroup.""DepartmentId"",
    deptGroup.""GroupId"",
    ffp.""CanPreview"",
    ffp.""CanOpenExternally"",
    ffp.""CanDownload"",
    ffp.""CanAddVersion"",
    ffp.""CanEdit"",
    ffp.""CanDelete"",
    ffp.""CanViewVersions"",
    ffp.""CanSendToWorkflow"",
    ffp.""CanSign"",
    ffp.""CanShareExtern"",
    ffp.""CanConnect"",
    ffp.""CanSendSecondaryRegister""
FROM FolderHierarchy fh
CROSS JOIN (
    SELECT * FROM SelectedDepartmentsGroups
) deptGroup
LEFT JOIN LATERAL (
    SELECT
        *
    FROM ""SystemContext"".""file_folder_permissions"" ffp
    WHERE ffp.""FileFolderId"" = fh.""Id""
      AND (
        (ffp.""DepartmentId"" = deptGroup.""DepartmentId"" AND ffp.""GroupId"" IS NULL)
        OR (ffp.""DepartmentId"" IS NULL AND ffp.""GroupId"" = deptGroup.""GroupId"")
        OR (ffp.""DepartmentId"" = deptGroup.""DepartmentId"" AND ffp.""GroupId"" = deptGroup.""GroupId"")
      )
    ORDER BY fh.""Id"" DESC
    LIMIT 1
) AS ffp ON true";

            // These membership subqueries give the department and group pairs the current user
            // belongs to. If either is empty, no pairs are left and the method returns null.
            var deptMembershipSql = _ac.GetDepartmentMembershipCte();
            var groupMembershipSql = _ac.GetGroupMembershipCte();
            // The dm and gm aliases must match the dm."DepartmentId" and gm."GroupId" that the CTE
            // selects. With departments 3 and 4 and group 7, the pairs are (3,7) and (4,7).
            var deptGroupJoins= $"({deptMembershipSql}) dm CROSS JOIN ({groupMembershipSql}) gm";
            // This replacement has to happen before execution, because EF Core treats any
            // remaining {n} as a parameter placeholder and only one argument is supplied.
            var sql = query.Replace("{1}", deptGroupJoins);

            var executedRes = QueryExecutor.ExecuteSql<FolderPermissionRow>(_ctxGeneral.Database, sql, folderId);

            // Rows are grouped per folder in the chain, and a flag is true if any pair grants it;
            // null counts as false. For example, if (3,7) has CanEdit true and (4,7) matched
            // nothing, CanEdit is true. FirstOrDefault keeps only the first folder group in row
            // order, so flags from other folders are not merged.
            var picked = executedRes.GroupBy(x => x.FileFolderId).Select(g=>new MyPermsDto
            {
                CanPreview = g.Any(v => v.CanPreview.GetValueOrDefault()),
                CanOpenExternally = g.Any(v => v.CanOpenExternally.GetValueOrDefault()),
                CanDownload = g.Any(v => v.CanDownload.GetValueOrDefault()),
                CanAddVersion = g.Any(v => v.CanAddVersion.GetValueOrDefault()),
                CanEdit = g.Any(v => v.CanEdit.GetValueOrDefault()),
                CanDelete = g.Any(v => v.CanDelete.GetValueOrDefault()),
                CanViewVersion = g.Any(v => v.CanViewVersions.GetValueOrDefault()),
                CanSendWorkflow = g.Any(v => v.CanSendToWorkflow.GetValueOrDefault()),
                CanSign = g.Any(v => v.CanSign.GetValueOrDefault()),
                CanShareExtern = g.Any(v => v.CanShareExtern.GetValueOrDefault()),
                CanConnect = g.Any(v => v.CanConnect.GetValueOrDefault())
            }).FirstOrDefault();

            return picked;
        }

        /// <summary>
        /// The SQL climbs from the folder through non-deleted ancestor folders, recording depth,
        /// and picks the nearest one (the folder itself at depth 0) that has non-deleted field
        /// selections. If none has any, it falls back to the parentless root folder named 'System'.
        /// For example, if folder 12 has no selections and its parent 5 does, the fields of 5 are
        /// returned under key 12.
        /// </summary>
        public object GetExtraFieldsDefinitionsAsDictionary(int folderId)
        {

            /*
             if extra field isnt defined on current directory - fetch parents definitions
             */
            var query = """
WITH RECURSIVE folder_parents AS (
    -- Base: Start with given folder
    SELECT id AS current_folder_id,
           id AS source_folder_id,
           name AS source_folder_name,
           0 AS depth
    FROM "SystemContext"."file_folders"
    WHERE id = {0}
      AND is_folder = true
      AND is_deleted = false

    UNION ALL

    -- Recursive: Go up to parent folders
    SELECT fp.current_folder_id,
           p.id AS source_folder_id,
           p.name AS source_folder_name,
           fp.depth + 1
    FROM "SystemContext"."file_folders" p
    INNER JOIN "SystemContext"."file_folders" c ON p.id = c.parent_id
    INNER JOIN folder_parents fp ON c.id = fp.source_folder_id
    WHERE p.is_folder = true
      AND p.is_deleted = false
),
-- Add the HAS_FIELDS condition: select the first source folder that has a field definition
has_fields AS (
    SELECT DISTINCT ON (fp.current_folder_id)
           fp.current_folder_id,
           fp.source_folder_id,
           fp.source_folder_name
    FROM folder_parents fp
    INNER JOIN "SystemContext"."folder_extra_field_selects" fefs
        ON fefs.file_folder_id = fp.source_folder_id
        AND (fefs.IsDeleted IS NULL OR fefs.IsDeleted != true) -- Optional soft delete check
    ORDER BY fp.current_folder_id, fp.depth
),
-- Get the actual fields, fallback to system-level fields if needed
resolved_fields AS (
    -- If HAS_FIELDS exists, use it
    SELECT hf.source_folder_id,
           hf.source_folder_name,
           hf.current_folder_id AS target_folder_id,
           edefs.id AS field_id,
           edefs.extra_field_name AS field_name, -- Correct column name
           edefs.type_code  AS type
    FROM has_fields hf
    INNER JOIN "SystemContext"."folder_extra_field_selects" fefs
        ON fefs.file_folder_id = hf.source_folder_id
        AND (fefs.IsDeleted IS NULL OR fefs.IsDeleted != true)
    INNER JOIN "SystemContext"."extra_fields_definitions" edefs
        ON edefs.id = fefs.extra_field_definition_id
    WHERE (edefs.IsDeleted IS NULL OR edefs.IsDeleted != true)

    UNION ALL

    -- If HAS_FIELDS doesn't exist, fallback to SYSTEM directory and use its selected fields
    SELECT sys.id AS source_folder_id,
           'System' AS source_folder_name,
           fp.current_folder_id AS target_folder_id,
           edefs.id AS field_id,
           edefs.extra_field_name AS field_name, -- Correct column name
           edefs.type_code AS type
    FROM "SystemContext"."file_folders" sys
    CROSS JOIN folder_parents fp
    INNER JOIN "SystemContext"."folder_extra_field_selects" fefs
        ON fefs.file_folder_id = sys.id
        AND (fefs.IsDeleted IS NULL OR fefs.IsDeleted != true)
    INNER JOIN "SystemContext"."extra_fields_definitions" edefs
        ON edefs.id = fefs.extra_field_definition_id
    WHERE sys.is_folder = true
      AND sys.is_deleted = false
      AND (edefs.IsDeleted IS NULL OR edefs.IsDeleted != true)
      AND sys.name = 'System'
      AND sys.parent_id IS NULL
      AND fp.depth = 0
      AND NOT EXISTS (SELECT 1 FROM has_fields hf WHERE hf.current_folder_id = fp.current_folder_id)
)
SELECT target_folder_id,
       field_id,
       field_name,
       type
FROM resolved_fields
ORDER BY target_folder_id, field_id;
""";

            // If folderId is missing, deleted or not a folder, the recursion has no starting row
            // and the result is an empty dictionary.
            var result = QueryExecutor.ExecuteSql<ExtraFieldDefinitionRow>(_ctxGeneral.Database, query, folderId);

            // Every row's target_folder_id is the starting folder, so the dictionary has at most
            // one key. Its list holds anonymous objects whose Text is the field name and Color the
            // type code, in field id order.
            return result
                .GroupBy(g => g.FileFolderId)
                .ToDictionary(g => g.Key, g => g.Select(x => new { Id = x.Id, Text = x.Text, Color = x.Color }).ToList());
        }

        /// <summary>
        /// Returns a document's stored values as folder id → (field id → value). Without folderId,
        /// each row is keyed by its own folder.
        /// </summary>
        public object GetExtraFieldsValuesAsDictionary(int documentId, int? folderId)
        {
            // The $$ prefix makes single braces literal, so {0} and {1} stay in the text for EF
            // Core to bind as documentId and folderId.
            string query = $$"""
            SELECT
                t1."FileFolderId",
                t1."ExtraFieldId",
                t1."StringValue",
                t1."NumberValue",
                t1."DateTimeValue",
                t1."BooleanValue",
                t1."IntValue"
        
            FROM (
            SELECT
                tt."FileFolderId",
                tt."ExtraFieldId",
                tt."StringValue",
                tt."NumberValue",
                tt."DateTimeValue",
                tt."BooleanValue",
                tt."IntValue"
            FrOM"SystemContext"."document_extra_fields" tt
            WHERE tt."DocumentId"= {0}
            ) t1

            """;

            if (folderId != null)
            {

                // In the first branch, each row's folder is replaced by that folder's parent when
                // it has one, and only rows whose resulting id equals folderId are kept. That
                // branch is capped at the document's count of distinct field ids: fields 4 and 8
                // give LIMIT 2. The second branch adds rows whose own folder is not folderId. A
                // value stored on a child of folderId can therefore appear under both ids.
                query = $$"""
                SELECT
                    t2."FileFolderId",
                    t2."ExtraFieldId",
                    t2."StringValue",
                    t2."NumberValue",
                    t2."DateTimeValue",
                    t2."BooleanValue",
                    t2."IntValue"
                FROM(
                SELECT
                t1."FileFolderId",
                t1."ExtraFieldId",
                t1."StringValue",
                t1."NumberValue",
                t1."DateTimeValue",
                t1."BooleanValue",
                t1."IntValue"
                FROM (
                SELECT
                    CASE
                    WHEN ffeds."ParentId" IS NOT NULL THEN ffeds."ParentId"
                    ELSE ffeds."Id"
                    END AS "FileFolderId",
                    dexf."ExtraFieldId",
                    dexf."StringValue",
                    dexf."NumberValue",
                    dexf."DateTimeValue",
                    dexf."BooleanValue",
                    dexf."IntValue"
                FrOM"SystemContext"."document_extra_fields" dexf
                INNER JOIN"SystemContext"."file_folders" ffeds ON dexf."FileFolderId"= ffeds."Id"
                WHERE dexf."DocumentId"= {0}
            )
            t1

            WHERE ((t1."FileFolderId" IS NOT NULL AND {1} = t1."FileFolderId") AND(t1."FileFolderId" IS NOT NULL AND {1} = t1."FileFolderId" ))
            ORDER BY t1."FileFolderId" DESC
            LIMIT(
            SELECT COUNT(DISTINCT tt."ExtraFieldId")
            FROM"SystemContext"."document_extra_fields" tt
            WHERE tt."DocumentId"= {0}
            )
            )
            t2
            UNION ALL

            SELECT
                y."FileFolderId",
            y."ExtraFieldId",
            y."StringValue",
            y."NumberValue",
            y."DateTimeValue",
            y."BooleanValue",
            y."IntValue"
            FROM(
            SELECT
                tt."FileFolderId",
                tt."ExtraFieldId",
                tt."StringValue",
                tt."NumberValue",
                tt."DateTimeValue",
                tt."BooleanValue",
                tt."IntValue"
            FrOM"SystemContext"."document_extra_fields" tt
            WHERE tt."DocumentId"= {0}
            ) y
        
                WHERE((y."FileFolderId" IS NOT NULL AND {1} != y."FileFolderId") OR(y."FileFolderId" IS NOT NULL AND {1} != y."FileFolderId" ))
            """;
            }

            // Both arguments are passed in either case; the shorter query references only {0}.
            var execCasted = QueryExecutor.ExecuteSql<ExtraFieldValueRow>(_ctxGeneral.Database, query, documentId, folderId);

            // Within each folder and field group the first row wins. Its value is the first
            // non-null of string, number, date, boolean and integer, in that order. The (object)
            // casts box each nullable so that a null stays null and the chain moves on. A row with
            // all five null yields null, and a null ExtraFieldId makes ToDictionary throw.
            return execCasted
                .GroupBy(g => g.FileFolderId)
                .ToDictionary(
                    g => g.Key,
                    g => g.GroupBy(x => x.ExtraFieldId)
                        .ToDictionary(
                            gg => gg.Key,
                            gg => gg.Select(x => x.StringValue ?? (object)x.NumberValue ?? (object)x.DateTimeValue ?? (object)x.BooleanValue ?? (object)x.IntValue).FirstOrDefault()));
        }

        #endregion

        #region Private methods.

        static class QueryExecutor
        {
            /// <summary>
            /// SqlQueryRaw turns {0}, {1} in the text into parameters taken in order from
            /// parameters, and maps columns to T's properties. ToList runs the query at once and
            /// returns fully loaded rows.
            /// </summary>
            public static List<T> ExecuteSql<T>(DatabaseFacade facade, string query, params object[] parameters)
            {
                return facade.SqlQueryRaw<T>(query, parameters)
                    .AsEnumerable()
                    .ToList();
            }
        }

        /// <summary>
        /// Properties are bound by name to the SQL aliases, so renaming one means renaming the
        /// alias too. The permission flags are nullable, so a null from the LEFT JOIN can be
        /// read into them.
        /// </summary>
        private sealed class FolderPermissionRow
        {
            /// <summary>
            /// Holds fh."Id", the folder in the ancestor chain that the row came from;
            /// GetMyPermissions groups on it.
            /// </summary>
            public int FileFolderId { get; set; }
            public bool? CanPreview { get; set; }
            public bool? CanOpenExternally { get; set; }
            public bool? CanDownload { get; set; }
            public bool? CanAddVersion { get; set; }
            public bool? CanEdit { get; set; }
            public bool? CanDelete { get; set; }
            public bool? CanViewVersions { get; set; }
            public bool? CanSendToWorkflow { get; set; }
            public bool? CanSign { get; set; }
            public bool? CanShareExtern { get; set; }
            public bool? CanConnect { get; set; }
        }

        /// <summary>
        /// The [Column] attributes tie these properties to the snake-case aliases of the
        /// definitions query. The property names Id, Text and Color become the keys of the returned
        /// anonymous objects.
        /// </summary>
        private sealed class ExtraFieldDefinitionRow
        {
            [System.ComponentModel.DataAnnotations.Schema.Column("target_folder_id")]
            public int FileFolderId { get; set; }

            [System.ComponentModel.DataAnnotations.Schema.Column("field_id")]
            public int Id { get; set; }

            [System.ComponentModel.DataAnnotations.Schema.Column("field_name")]
            public string? Text { get; set; }

            [System.ComponentModel.DataAnnotations.Schema.Column("type")]
            public string? Color { get; set; }
        }

        /// <summary>
        /// Bound by property name to the quoted column names of both value queries, so renaming a
        /// column in either SQL text means renaming the property here.
        /// </summary>
        private sealed class ExtraFieldValueRow
        {
            public int FileFolderId { get; set; }
            public int? ExtraFieldId { get; set; }
            public string? StringValue { get; set; }
            public decimal? NumberValue { get; set; }
            public DateTime? DateTimeValue { get; set; }
            public bool? BooleanValue { get; set; }
            public long? IntValue { get; set; }
        }

        #endregion



    }
}
