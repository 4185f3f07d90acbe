using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using LandeLor.Interfaces;
using LandeLor.Interfaces.Services.DocManagement;
using LandeLor.Models.DocumentManageement;

public partial class AIImportService : IAIImportService
{
    /// <summary>
    /// Each request item is checked against stored, non-deleted documents of the unit. An item with
    /// a year and a security name uses the exact match. Any other item uses the code-category
    /// match.
    /// </summary>
    public async Task<List<DuplicateCheckResultDto>> CheckDuplicatesAsync(int unitId, int userId, CheckDuplicatesRequest req)
    {
        //danh muc do mat
        var securityLevels = (await _dmsDB.DmsCategories
            .AsNoTracking()
            .Where(c => c.UnitId == unitId && c.ParentId == 1247)
            .Select(c => new { c.Id, c.Name })
            .ToListAsync())
            .Select(c => (c.Id, c.Name))
            .ToList();

        // Codes and security names are trimmed so that padded AI output still matches the stored
        // values.
        var normalized = req.Items.Select(it => new
        {
            it.Key,
            Code = (it.CodeNumber ?? "").Trim(),
            Year = it.Year,
            Security = (it.SecurityName ?? "").Trim()
        }).ToList();

        // Blank codes are dropped and duplicates are removed before the IN query, so each code is
        // sent only once.
        var codes = normalized.Where(x => x.Code.Length > 0).Select(x => x.Code).Distinct().ToList();

        // Lấy toàn bộ lịch sử + docname/sercurity để dùng chung
        var allRowsRaw = await _dmsDB.DmsDocuments
        .AsNoTracking()
        .Where(d => d.UnitId == unitId && d.IsDeleted != true && d.CodeNumber != null && codes.Contains(d.CodeNumber))
        .Select(d => new
        {
            d.Id,
            d.TypeNumber,
            d.DocName,
            d.CodeNumber,
            d.PublishDate,
            d.SecurityLevel,
            d.CreatedBy,
            d.CreateTime,
            d.Author,
            d.ApproverAs,
            d.Publisher,
            d.Email,
            d.Phone,

            CategoryName = d.Category != null ? d.Category.Name : null,
            DeptCreateName = d.DeptCreate != null ? d.DeptCreate.Name : null,
            DeptSigningName = d.DeptSigning != null ? d.DeptSigning.Name : null,
            DeptCoordinationName = d.DeptCoordination != null ? d.DeptCoordination.Name : null,
            DeptOtherName = d.DeptOther != null ? d.DeptOther.Name : null,
            DeptPublishName = d.DeptPublish != null ? d.DeptPublish.Name : null,

            FieldName = d.Field != null ? d.Field.Name : null,
            OwnerName = d.OwnerNavigation != null ? ((d.OwnerNavigation.FullName != null && d.OwnerNavigation.FullName.Trim() != "")? d.OwnerNavigation.FullName: d.OwnerNavigation.Username): null,
        })
        .ToListAsync();

        // Build created by filter (giúp 1 lần lookup Users)
        var creatorIds = allRowsRaw.Select(x =>
        {
            // CreatedBy is stored as text. Values that are not integers are ignored here, and
            // GetCreatedByName returns null for them.
            var s = (x.CreatedBy ?? "").Trim();
            return int.TryParse(s, out var id) ? (int?)id : null;
        })
        .Where(x => x != null)
        .Select(x => (int)x!)
        .Distinct()
        .ToList();

        // Lấy tên người tạo
        var creatorDict = new Dictionary<int, (string? full, string? user)>();
        // This skips the Users query when no creator id parsed. The dictionary then stays empty.
        if (creatorIds.Count > 0)
        {
            creatorDict = await _dmsDB.Users
                .AsNoTracking()
                .Where(u => u.UnitId == unitId && creatorIds.Contains(u.Id))
                .Select(u => new { u.Id, u.FullName, u.Username })
                .ToDictionaryAsync(x => x.Id, x => (x.FullName, x.Username));
        }

        // Creator names and history keys are computed in memory, because both call local C#
        // helpers that the database provider cannot translate.
        var allRows = allRowsRaw
            .Select(x => new
            {
                x.Id,
                x.TypeNumber,
                x.DocName,
                x.CodeNumber,
                x.PublishDate,
                x.SecurityLevel,
                x.CreatedBy,
                x.CreateTime,
                x.Author,
                x.ApproverAs,
                x.Publisher,
                x.Email,
                x.Phone,
                x.CategoryName,
                x.DeptCreateName,
                x.DeptSigningName,
                x.DeptCoordinationName,
                x.DeptOtherName,
                x.DeptPublishName,
                x.FieldName,
                x.OwnerName,

                CreatedByName = GetCreatedByName(x.CreatedBy, out _),
                HistoryItemKey = BuildHistoryItemKey(
                    x.TypeNumber,
                    x.DocName,
                    x.PublishDate,
                    SecLabel(x.SecurityLevel, securityLevels)
                )
            })
            .ToList();

        // group theo CodeNumber
        var byCode = allRows
            .Where(x => !string.IsNullOrWhiteSpace(x.CodeNumber))
            .GroupBy(x => x.CodeNumber!)
            .ToDictionary(g => g.Key, g => g.ToList());

        var results = new List<DuplicateCheckResultDto>();

        foreach (var it in normalized)
        {
            if (it.Code.Length == 0) continue;
            // Items whose code has no stored document with exactly that code number are skipped
            // entirely. That includes the category match below, since the category match only runs
            // on rows loaded for the requested codes.
            if (!byCode.TryGetValue(it.Code, out var rows)) continue;

            // match_code: chỉ trả record cũ trùng codeNumber + year + securityName
            if (it.Year != null && it.Security.Length > 0)
            {
                var filtered = rows.Where(x =>
                {
                    // The stored level may be a category id or free text. Both are turned into a
                    // label here, so the comparison with the imported name is on text.
                    var secLabel = SecLabel(x.SecurityLevel, securityLevels) ?? "";
                    // Rows with an empty document name are never returned by the
                    // code+year+security match. A row whose PublishDate is null never matches a
                    // year.
                    return !string.IsNullOrWhiteSpace(x.DocName) &&   //bỏ noname
                    (x.PublishDate?.Year == it.Year.Value) && string.Equals(secLabel, it.Security, StringComparison.OrdinalIgnoreCase);
                }).ToList();
                if (filtered.Count > 0)
                {
                    results.Add(new DuplicateCheckResultDto
                    {
                        Key = it.Key,
                        MatchCode = filtered.Count > 0,
                        Historys = filtered.Select(x => new AllDocHistoryDto
                        {
                            Id = x.Id,
                            TypeNumber = x.TypeNumber,
                            DocName = x.DocName,
                            CodeNumber = x.CodeNumber,
                            PublishDate = x.PublishDate,
                            SecurityLevel = x.SecurityLevel,
                            CreatedBy = x.CreatedBy,
                            CreateTime = x.CreateTime,
                            Author = x.Author,
                            ApproverAs = x.ApproverAs,
                            Publisher = x.Publisher,
                            Email = x.Email,
                            Phone = x.Phone,
                            CategoryName = x.CategoryName,
                            DeptCreateName = x.DeptCreateName,
                            DeptSigningName = x.DeptSigningName,
                            DeptCoordinationName = x.DeptCoordinationName,
                            DeptOtherName = x.DeptOtherName,
                            DeptPublishName = x.DeptPublishName,
                            FieldName = x.FieldName,
                            OwnerName = x.OwnerName,
                            CreatedByName = x.CreatedByName,
                            HistoryItemKey = x.HistoryItemKey
                        }).ToList()
                    });
                }
                // Once an item has both a year and a security name, it never falls through to the
                // category match, even when nothing was found. In that case no result is added for
                // the item.
                continue;
            }

            // match_code_category
            // ưu tiên kiểu số (2026: A)
            string? codeD = TryGetCodeD(it.Code);

            List<AllDocHistoryDto> historys2 = new();

            // A numeric-style code category takes priority. The word-prefix match below is tried
            // only when no such category can be read from the code.
            if (!string.IsNullOrWhiteSpace(codeD))
            {
                // lọc lại theo category CodeD
                var byCategory = allRows.Where(r => string.Equals(TryGetCodeD(r.CodeNumber), codeD, StringComparison.OrdinalIgnoreCase)).ToList();

                historys2 = byCategory.Select(x => new AllDocHistoryDto
                {
                    Id = x.Id,
                    TypeNumber = x.TypeNumber,
                    DocName = x.DocName,
                    CodeNumber = x.CodeNumber,
                    PublishDate = x.PublishDate,
                    SecurityLevel = x.SecurityLevel,
                    CreatedBy = x.CreatedBy,
                    CreateTime = x.CreateTime,
                    Author = x.Author,
                    ApproverAs = x.ApproverAs,
                    Publisher = x.Publisher,
                    Email = x.Email,
                    Phone = x.Phone,
                    CategoryName = x.CategoryName,
                    DeptCreateName = x.DeptCreateName,
                    DeptSigningName = x.DeptSigningName,
                    DeptCoordinationName = x.DeptCoordinationName,
                    DeptOtherName = x.DeptOtherName,
                    DeptPublishName = x.DeptPublishName,
                    FieldName = x.FieldName,
                    OwnerName = x.OwnerName,
                    CreatedByName = x.CreatedByName,
                    HistoryItemKey = x.HistoryItemKey
                }).ToList();
            }
            else
            {
                // match chữ (Công văn: A) - so sánh prefix "chữ:" ok nếu khác đúng chữ là khác nhau
                var (prefix, wordKey) = ExtractCodeWordPrefixAndKey(it.Code);
                // When neither a numeric category nor a word prefix is found, historys2 stays
                // empty. A result is still added, with MatchCodeCategory false.
                if (!string.IsNullOrWhiteSpace(prefix))
                {
                    var byCategory = allRows.Where(r =>
                    {
                        var wk = ExtractCodeWordKeyFromHistory(r.CodeNumber);
                        // History rows whose word key cannot be extracted are excluded rather than
                        // matched on empty text.
                        return !string.IsNullOrWhiteSpace(wk) && string.Equals(wk, wordKey, StringComparison.OrdinalIgnoreCase);
                    }).ToList();

                    historys2 = byCategory.Select(x => new AllDocHistoryDto
                    {
                        Id = x.Id,
                        TypeNumber = x.TypeNumber,
                        DocName = x.DocName,
                        CodeNumber = x.CodeNumber,
                        PublishDate = x.PublishDate,
                        SecurityLevel = x.SecurityLevel,
                        CreatedBy = x.CreatedBy,
                        CreateTime = x.CreateTime,
                        Author = x.Author,
                        ApproverAs = x.ApproverAs,
                        Publisher = x.Publisher,
                        Email = x.Email,
                        Phone = x.Phone,
                        CategoryName = x.CategoryName,
                        DeptCreateName = x.DeptCreateName,
                        DeptSigningName = x.DeptSigningName,
                        DeptCoordinationName = x.DeptCoordinationName,
                        DeptOtherName = x.DeptOtherName,
                        DeptPublishName = x.DeptPublishName,
                        FieldName = x.FieldName,
                        OwnerName = x.OwnerName,
                        CreatedByName = x.CreatedByName,
                        HistoryItemKey = x.HistoryItemKey
                    }).ToList();
                }
            }

            // In this branch a result is added for every item that reached it, even when no
            // history row matched.
            results.Add(new DuplicateCheckResultDto
            {
                Key = it.Key,
                MatchCodeCategory = historys2.Count > 0,
                Historys = historys2
            });
        }
        return results;

        // Helpers
        static string? SecLabel(string? sur, List<(int Id, string? Name)> allSecuritys) {
            // Numeric levels are looked up among this unit's security categories. An unknown id
            // yields null because of the default tuple. Non-numeric text is returned as it is.
            if (int.TryParse(sur, out int id))
                return allSecuritys.FirstOrDefault(s => s.Id == id).Name;

            return sur;
        }

        string? GetCreatedByName(string? createdByRaw, out UserInfo? userInfo)
        {
            userInfo = null;

            var s = (createdByRaw ?? "").Trim();
            if (!int.TryParse(s, out var createdById))
                return null;

            if (!creatorDict.TryGetValue(createdById, out var v))
                return null;

            userInfo = new UserInfo { UserId = createdById, FullName = v.full, Username = v.user};

            // The full name is preferred and the username is the fallback. When both are blank the
            // result is null instead of an empty string.
            var name = !string.IsNullOrWhiteSpace(v.full) ? v.full!.Trim(): (v.user ?? "").Trim();
            return string.IsNullOrWhiteSpace(name) ? null : name;
        }
    }
}
