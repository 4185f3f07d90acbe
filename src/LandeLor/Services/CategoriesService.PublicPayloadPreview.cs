/*
 * Builds a preview grid for a public registry. The requested column codes are matched against the
 * public field options, and the unit's registers are loaded for the general register or for the
 * category's active secondary register. Each register becomes a dynamic row keyed by column code.
 * Metadata values come from one query and are joined to rows by (file folder, extra field) pair. A
 * simple filter and any sort are applied to the rows in memory and then removed from the load
 * options, so DataSourceLoader.Load does not apply them again.
 */
using LandeLor.Models.DocumentManageement;
using System.Dynamic;
using System.Linq.Expressions;
using DevExtreme.AspNet.Data;
using DevExtreme.AspNet.Data.ResponseModel;
using Microsoft.EntityFrameworkCore;
using LandeLor.Authenticator;
using LandeLor.Interfaces;
using IxroNex.Models.DocumentManageement;
using SyviTecDB.Models.ContextGeneral;

namespace LandeLor.Services;

public partial class CategoriesService : ICategoriesService
{
	public async Task<LoadResult> GetPublicPayloadPreview(int unitId, int categoryId, DataSourceLoadOptionsBase loadOptions, int languageId, PublicPayloadPreviewRequest req)
	{
		// A null request or an empty code list returns an empty result before any database work.
		if (req?.SelectedCodes == null || req.SelectedCodes.Count == 0)
		{
			return new LoadResult
			{
				data = new List<object>(),
				totalCount = 0
			};
		}

		var options = await GetPublicFieldOptionsAsync(categoryId, unitId, languageId);

		// Rows keep the request's code order, and unknown codes are dropped: ["meta:7",
		// "reg:Year", "x"] gives two options if "x" matches none.
		var selectedOptions = req.SelectedCodes
			.Select(c => options.FirstOrDefault(o => o.Code == c))
			.Where(o => o != null)
			.ToList();

		if (selectedOptions.Count == 0)
		{
			return new LoadResult
			{
				data = new List<object>(),
				totalCount = 0
			};
		}

		IQueryable<DmsRegister> query;
		// A categoryId of 0 or less selects registers with no secondary register. Otherwise the
		// first active secondary register of the category is used, and having none gives an empty
		// result.
		if (IsGeneral(categoryId))
		{
			query = _dmsDB.DmsRegisters
				.AsNoTracking()
				.Where(r => r.UnitId == unitId && r.SecoundaryRegisterId == null);
		}
		else
		{
			var sec = await _dmsDB.DmsSecondaryRegisters
				.AsNoTracking()
				.FirstOrDefaultAsync(r => r.CategoryId == categoryId && r.IsActive);
			if (sec == null)
			{
				return new LoadResult
				{
					data = new List<object>(),
					totalCount = 0
				};
			}

			query = _dmsDB.DmsRegisters
				.AsNoTracking()
				.Where(r => r.UnitId == unitId && r.SecoundaryRegisterId == sec.Id);
		}

		if (req.FileFolderId.HasValue)
		{
			query = query.Where(r => r.FileFolderId == req.FileFolderId.Value);
		}

		var registers = await query
			.OrderByDescending(r => r.Date)
			.ToListAsync();

		if (registers.Count == 0)
		{
			return new LoadResult
			{
				data = new List<object>(),
				totalCount = 0
			};
		}

		var petentDir = await PetentDirectory.LoadAsync(_authDirectory, unitId);
		var fileIds = registers.Select(r => r.FileFolderId).Distinct().ToList();
		// Only metadata options that carry a source id need stored values, so a register-only
		// selection skips the value query.
		var metaIds = selectedOptions
			.Where(o => o.Type == "metadata" && o.SourceId.HasValue)
			.Select(o => o.SourceId.Value)
			.Distinct()
			.ToList();

		List<DmsExtraFieldValue> extraValues = new();
		if (metaIds.Count > 0)
		{
			extraValues = await _dmsDB.DmsExtraFieldValues
				.AsNoTracking()
				.Where(v => v.UnitId == unitId
					&& v.FileFolderId != null
					&& fileIds.Contains(v.FileFolderId.Value)
					&& v.ExtraFieldId != null
					&& metaIds.Contains(v.ExtraFieldId.Value))
				.ToListAsync();
		}

		// At most one value per (folder, field) pair is expected, since ToDictionary throws on a
		// duplicate key.
		Dictionary<(int FileFolderId, int ExtraFieldId), DmsExtraFieldValue> extraMap = extraValues
			.Where(v => v.FileFolderId != null && v.ExtraFieldId != null)
			.ToDictionary(v => (v.FileFolderId.Value, v.ExtraFieldId.Value), v => v);

		var rows = new List<ExpandoObject>();
		foreach (var reg in registers)
		{
			var row = (IDictionary<string, object?>)new ExpandoObject();
			// These fixed columns are set on every row, which lets RegisterId serve as the primary
			// key below.
			row["FileFolderId"] = reg.FileFolderId;
			row["RegisterId"] = reg.Id;
			row["RegistrationNumber"] = reg.RegistrationNumber;
			row["Number"] = reg.Number;
			row["Year"] = reg.Year;
			row["Date"] = reg.Date;

			foreach (var opt in selectedOptions)
			{
				var key = opt.Code;
				if (opt.Type == "register")
				{
					// Strips the prefix, so "reg:Year" becomes the field name "Year".
					var regField = opt.Code.Replace("reg:", "");
					row[key] = GetRegisterFieldValue(reg, regField, petentDir);
				}
				else
				{
					// A missing SourceId looks up id 0. A missing value still writes a null cell,
					// so every row has every selected key.
					int evId = opt.SourceId ?? 0;
					if (extraMap.TryGetValue((reg.FileFolderId, evId), out var ev))
					{
						row[key] = GetExtraFieldValue(ev);
					}
					else
					{
						row[key] = null;
					}
				}
			}

			rows.Add((ExpandoObject)row);
		}

		var queryable = (IEnumerable<ExpandoObject>)rows;

		// The normalised filter is a [field, operation, value] list.
		var pfProbe = ResolvePublicPreviewFilter(loadOptions) is List<object> { Count: 3 } pf && pf[0] is string field
			? new { Field = field, FilterOperation = pf[1]?.ToString(), FilterValue = pf[2] }
			: null;
		// Values are compared as text, with null read as "". "=" or "eq" means case-insensitive
		// equality and "contains" means a substring match. Any other operation, or a row lacking
		// the field, excludes the row. For example, filter value " 2023 " is trimmed and matches a
		// Year of 2023.
		if (pfProbe != null)
		{
			queryable = queryable.Where(row =>
			{
				var dict = (IDictionary<string, object?>)row;
				if (!dict.TryGetValue(pfProbe.Field, out var val))
					return false;
				var actual = val == null ? "" : val.ToString()!;
				var fvClient = (pfProbe.FilterValue ?? "").ToString().Trim();
				if (pfProbe.FilterOperation == "=" || pfProbe.FilterOperation == "eq")
					return string.Equals(actual, fvClient, StringComparison.OrdinalIgnoreCase);
				if (pfProbe.FilterOperation == "contains")
					return actual.Contains(fvClient, StringComparison.OrdinalIgnoreCase);
				return false;
			});
			// The filter has already been applied to the rows, so it is removed to keep the loader
			// from evaluating it again.
			loadOptions.Filter = null;
		}

		if (loadOptions.Sort != null && loadOptions.Sort.Length > 0)
		{
			// Materialises the filtered rows once. The first sort entry starts the ordering and
			// each later entry is chained with ThenBy or ThenByDescending.
			var list = queryable.ToList();
			IOrderedEnumerable<ExpandoObject>? ordered = null;
			foreach (var s in loadOptions.Sort)
			{
				var selector = s.Selector;
				ordered = ordered == null
					? s.Desc
						? list.OrderByDescending(row => ((IDictionary<string, object?>)row)[selector])
						: list.OrderBy(row => ((IDictionary<string, object?>)row)[selector])
					: s.Desc
						? ordered.ThenByDescending(row => ((IDictionary<string, object?>)row)[selector])
						: ordered.ThenBy(row => ((IDictionary<string, object?>)row)[selector]);
			}

			if (ordered != null)
				queryable = ordered;
			else
				queryable = list;

			// Removed because the rows are already in the requested order.
			loadOptions.Sort = null;
			loadOptions.DefaultSort = null;
		}

		// Turning off primary-key sorting stops the loader from adding its own order on
		// RegisterId.
		loadOptions.PrimaryKey = new[] { "RegisterId" };
		loadOptions.DefaultSort = null;
		loadOptions.SortByPrimaryKey = false;

		return DataSourceLoader.Load(queryable, loadOptions);
	}

	/// <summary>The general registry is category 0 (stored as no category).</summary>
	private static bool IsGeneral(int categoryId) => categoryId <= 0;

	/// <summary>
	/// The columns a public registry can show: the register's own fields ("reg:" codes) and the
	/// category's metadata fields ("meta:" codes), labelled in the requested language.
	/// </summary>
	private async Task<List<PublicFieldOptionDto>> GetPublicFieldOptionsAsync(int categoryId, int unitId, int languageId)
	{
		// Ten register columns, each labelled with its untranslated field name.
		var options = new[] { "RegistrationNumber", "Number", "Year", "Date", "PetentName", "PetentOutgoingNumber", "DeadlineDays", "DeadlineDate", "PageCount", "PetentObservations" }
			.Select(k => new PublicFieldOptionDto { Code = "reg:" + k, Label = k, Type = "register" }).ToList();
		// For the general register, a null category matches the metadata fields stored without a
		// category.
		int? catId = IsGeneral(categoryId) ? null : categoryId;
		// Metadata fields are ordered by DisplayOrder, then Id. Each label is the translation in
		// languageId, or the field's own Name if no translation exists.
		options.AddRange(await _dmsDB.DmsExtraFields.AsNoTracking()
			.Where(f => f.UnitId == unitId && f.CategoryId == catId)
			.OrderBy(f => f.DisplayOrder).ThenBy(f => f.Id)
			.Select(f => new PublicFieldOptionDto { Code = "meta:" + f.Id, SourceId = f.Id, Type = "metadata",
				Label = f.DmsExtraFieldsTranslations.Where(t => t.LanguageId == languageId).Select(t => t.Name).FirstOrDefault() ?? f.Name })
			.ToListAsync());
		return options;
	}
}
