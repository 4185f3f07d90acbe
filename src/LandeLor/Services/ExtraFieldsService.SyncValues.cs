/*
 * Syncs the extra-field values of one file or folder in one unit with a list from the caller. Each
 * entry is matched to its stored value row and its field definition. Extended types are first
 * normalized into a single string. The row is then updated, removed when every value is null, or
 * created when absent and a value exists. Number-typed fields are skipped, and calculated metadata
 * is refreshed before one final save.
 */
using DocumentFormat.OpenXml.Office2010.Excel;
using DocumentFormat.OpenXml.Wordprocessing;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json.Linq;
using SendGrid;
using SendGrid.Helpers.Mail;
using LandeLor.Authenticator;
using LandeLor.Interfaces;
using LandeLor.Models;
using LandeLor.Models.DocumentManageement;
using SyviTecDB.Models.ContextGeneral;
using static LandeLor.Services.ExtraFieldsService;

namespace LandeLor.Services
{
	public partial class ExtraFieldsService : IExtraFieldsService
	{
		public async Task<bool> SyncExtraFieldsValues(int fileFolderId, List<ExtraFieldWorkflowDTO> extraFieldsList, int unitId)
		{
			foreach (ExtraFieldWorkflowDTO frontendField in extraFieldsList)
			{
				// Loaded with tracking, unlike the definition, because it may be changed or
				// removed below.
				DmsExtraFieldValue foundField = await _dmsDB.DmsExtraFieldValues.FirstOrDefaultAsync(x => x.FileFolderId == fileFolderId && x.ExtraFieldId == frontendField.ExtraFieldId && x.UnitId == unitId);
				DmsExtraField field = await _dmsDB.DmsExtraFields.AsNoTracking().FirstOrDefaultAsync(x => x.Id == frontendField.ExtraFieldId && x.UnitId == unitId);

				// A missing definition also passes this check because null differs from the Number
				// code, so its values are stored as sent without normalization.
				if (field?.TypeCode != (int)DynamicListDataType.Number)
				{
					if (field is not null && ExtendedMetadata.IsExtended(field.TypeCode))
					{
						string rawValue = field.TypeCode != (int)DynamicListDataType.Number
							? frontendField.StringValue
							: frontendField.NumberValue?.ToString(System.Globalization.CultureInfo.InvariantCulture);

						string canonical = ExtendedMetadata.Normalize(field.TypeCode.Value, rawValue, field.DataSourceProperties, field.Required.GetValueOrDefault());

						// Extended values keep only the normalized string, and the other typed
						// values are cleared so the row holds one value.
						frontendField.StringValue = field.TypeCode == (int)DynamicListDataType.Number ? null : canonical;
						frontendField.NumberValue = field.TypeCode == (int)DynamicListDataType.Number && canonical is not null
							? decimal.Parse(canonical, System.Globalization.CultureInfo.InvariantCulture) : null;
						frontendField.IntValue = null;
						frontendField.BooleanValue = null;
						frontendField.DateTimeValue = null;

						canonical = null;
					}

					// For example, an entry whose five values are all null deletes an existing row
					// and creates none.
					bool anyFrontendValue = frontendField.StringValue is not null || frontendField.NumberValue is not null ||
											frontendField.DateTimeValue is not null || frontendField.BooleanValue is not null || frontendField.IntValue is not null;

					if (foundField is not null)
					{
						if (!anyFrontendValue)
							_dmsDB.DmsExtraFieldValues.Remove(foundField);
						else
						{
							// All five columns are overwritten, so a value the caller left null
							// clears the stored one.
							foundField.StringValue = frontendField.StringValue;
							foundField.NumberValue = frontendField.NumberValue;
							foundField.DateTimeValue = frontendField.DateTimeValue;
							foundField.BooleanValue = frontendField.BooleanValue;
							foundField.IntValue = frontendField.IntValue;
						}
					}
					else if (anyFrontendValue)
					{
						DmsExtraFieldValue newValue = new DmsExtraFieldValue()
						{
							UnitId = unitId,
							ExtraFieldId = frontendField.ExtraFieldId,
							FileFolderId = fileFolderId,
							StringValue = frontendField.StringValue,
							NumberValue = frontendField.NumberValue,
							DateTimeValue = frontendField.DateTimeValue,
							BooleanValue = frontendField.BooleanValue,
							IntValue = frontendField.IntValue
						};

						_dmsDB.DmsExtraFieldValues.Add(newValue);
					}
				}
			}

			await CalculatedMetadata.UpdateStoredAsync(_dmsDB, fileFolderId, unitId, extraFieldsList.Select(x => x.ExtraFieldId));
			// One save covers every change made in the loop.
			await _dmsDB.Instance.SaveChangesAsync();
			return true;
		}
	}
}
