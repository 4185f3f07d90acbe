// Stand-in for DevExtreme.AspNet.Mvc (not served here): the load options an MVC action receives,
// bound from the grid's request parameters (skip, take, requireTotalCount, sort, filter, totalSummary).
using DevExtreme.AspNet.Data;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;

namespace DevExtreme.AspNet.Mvc
{
    [ModelBinder(BinderType = typeof(DataSourceLoadOptionsBinder))]
    public class DataSourceLoadOptions : DataSourceLoadOptionsBase
    {
    }

    /// <summary>Reads the grid's parameters from the query string or form; sort, filter and
    /// totalSummary are JSON text, parsed into plain values (lists, strings, numbers, bools).</summary>
    public class DataSourceLoadOptionsBinder : IModelBinder
    {
        public Task BindModelAsync(ModelBindingContext bindingContext)
        {
            string? Get(string key)
            {
                var v = bindingContext.ValueProvider.GetValue(key);
                return v == ValueProviderResult.None ? null : v.FirstValue;
            }

            var options = new DataSourceLoadOptions();
            try
            {
                if (int.TryParse(Get("skip"), out var skip)) options.Skip = skip;
                if (int.TryParse(Get("take"), out var take)) options.Take = take;
                if (bool.TryParse(Get("requireTotalCount"), out var rtc)) options.RequireTotalCount = rtc;
                options.Sort = DxJson.ParseSort(Get("sort"));
                options.Filter = DxJson.AsList(DxJson.Parse(Get("filter")));
                options.TotalSummary = DxJson.ParseSummary(Get("totalSummary"));
            }
            catch (System.Text.Json.JsonException ex)
            {
                bindingContext.ModelState.AddModelError(bindingContext.ModelName, "Invalid grid load options: " + ex.Message);
                bindingContext.Result = ModelBindingResult.Failed();
                return Task.CompletedTask;
            }
            bindingContext.Result = ModelBindingResult.Success(options);
            return Task.CompletedTask;
        }
    }
}
