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
        /// <summary>Minimal APIs bind the grid's parameters from the query string the same way.</summary>
        public static ValueTask<DataSourceLoadOptions?> BindAsync(Microsoft.AspNetCore.Http.HttpContext context) =>
            ValueTask.FromResult<DataSourceLoadOptions?>(DataSourceLoadOptionsBinder.Read(key => context.Request.Query[key].FirstOrDefault()));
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

            DataSourceLoadOptions options;
            try
            {
                options = Read(Get);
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

        internal static DataSourceLoadOptions Read(Func<string, string?> get)
        {
            var options = new DataSourceLoadOptions();
            if (int.TryParse(get("skip"), out var skip)) options.Skip = skip;
            if (int.TryParse(get("take"), out var take)) options.Take = take;
            if (bool.TryParse(get("requireTotalCount"), out var rtc)) options.RequireTotalCount = rtc;
            options.Sort = DxJson.ParseSort(get("sort"));
            options.Filter = DxJson.AsList(DxJson.Parse(get("filter")));
            options.TotalSummary = DxJson.ParseSummary(get("totalSummary"));
            return options;
        }
    }
}
