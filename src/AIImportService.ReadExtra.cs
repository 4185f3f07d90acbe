using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using LandeLor.Interfaces;
using LandeLor.Models.DocumentManageement;

namespace IxroNex.Services.ServiceImplementations;

public partial class AIImportService : IAIImportService
{
    #region ReadExtraFromAiImport
    /// <summary>
    /// This maps AI-read values onto the unit's extra fields for the category. A null TypeCode is
    /// treated as type 1.
    /// </summary>
    public async Task<List<ExtraFieldDTO>> ReadExtraFromAiImportAsync(int unitId, int categoryId, List<AiFieldValue>? values)
    {
        // A null list gives an empty result instead of an exception.
        values ??= new();

        var extraFields = await _dmsDB.DmsExtraFields
            .AsNoTracking()
            .Where(x => x.UnitId == unitId && x.CategoryId == categoryId)
            .Select(x => new
            {
                x.Id,
                x.Name,
                TypeCode = x.TypeCode ?? 1,
                x.Required
            })
            .ToListAsync();

        // Keys are normalized and compared case-insensitively. If two fields normalize to the same
        // key, ToDictionary throws ArgumentException.
        var dictByName = extraFields
            .ToDictionary(
                x => NormalizeKey(x.Name ?? ""),
                x => x,
                StringComparer.OrdinalIgnoreCase
            );

        var visible = new List<ExtraFieldDTO>();

        foreach (var v in values)
        {
            var name = (v.Name ?? "").Trim();
            if (name.Length == 0) continue;

            // AI values that have a blank name or no matching configured field are dropped
            // silently. The output holds only fields that exist for this unit and category.
            if (!dictByName.TryGetValue(NormalizeKey(name), out var meta))
                continue;

            // Each matching AI value adds one entry. If the same field name appears twice, the
            // field is returned twice.
            visible.Add(new ExtraFieldDTO
            {
                Id = meta.Id,
                Name = meta.Name,
                TypeCode = meta.TypeCode,
                Required = meta.Required,
                UnitId = unitId,
                Value = NormalizeValueForType(v.Value, meta.TypeCode)
            });
        }

        return visible;
    }
    #endregion

    #region AI Import Duplicate
    /// <summary>
    /// Rows with the same type number, name, publish date and security label produce the same key.
    /// Changing the order or number of arguments changes every key produced.
    /// </summary>
    private static string BuildHistoryItemKey(params object?[] parts) //object?[]: Mảng biến tham số nhiều kiểu dữ liệu
    {
        var norm = parts.Select(p => (p?.ToString() ?? "").Trim()); //Bỏ khoảng trắng
        // Each part is trimmed and joined with "|". Parts that are null or blank therefore still
        // take a slot, so the position of each value stays part of the key. If a part itself
        // contains "|", two different part lists can give the same key.
        var raw = string.Join("|", norm); //Nối chuỗi lại thành: CV|Báo cáo KPI...
        
        var data = Encoding.UTF8.GetBytes(raw); //Chuyển chuỗi thành mảng byte theo UTF‑8.
        var bytes = System.Security.Cryptography.SHA256.HashData(data); //Input: mảng byte từ chuỗi key. → Output: mảng 32 byte (hash SHA256). data: mảng byte đầu vào | bytes: mảng byte kết quả
        // SHA-256 yields 32 bytes, which is 64 hex characters. Keeping the first 16 characters
        // keeps 8 bytes (64 bits) of the hash. The lower-casing makes the key stable, because
        // Convert.ToHexString emits upper-case letters.
        return Convert.ToHexString(bytes)[..16].ToLowerInvariant(); //Convert.ToHexString(bytes): Chuyển mảng byte → chuỗi hex. [..16]: Lấy 16 ký tự đầu tiên. .ToLowerInvariant() : Chuyển toàn bộ chuỗi thành chữ thường.
    }
    #endregion
}
