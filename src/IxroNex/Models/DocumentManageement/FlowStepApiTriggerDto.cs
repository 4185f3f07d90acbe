/*
 * Configuration of an API call tied to a flow template step, as a read shape with an Id and an
 * upsert request whose Id is nullable. Both carry method, key, URL, trigger, body template,
 * headers JSON and response path, all as optional strings.
 */
namespace IxroNex.Models.DocumentManageement
{
    public class FlowStepApiTriggerDTO
    {
        public int Id { get; set; }

        public int FlowTemplateStepId { get; set; }

        public bool IsApiDriven { get; set; }

        public string? ApiMethod { get; set; }
        public string? ApiKey { get; set; }

        public string? ApiUrl { get; set; }

        public string? Trigger { get; set; } = null!;

        public string? ApiBodyTemplate { get; set; }

        public string? ApiHeadersJson { get; set; }

        public string? ApiResponsePath { get; set; }
    }

    public class UpsertFlowStepApiTriggerRequest
    {
        /// <summary>
        /// Nullable here, unlike Id on FlowStepApiTriggerDTO.
        /// </summary>
        public int? Id { get; set; }

        public int FlowTemplateStepId { get; set; }

        public bool IsApiDriven { get; set; }
        public string? ApiMethod { get; set; }
        public string? ApiKey { get; set; }
        
        public string? ApiUrl { get; set; }
        public string? Trigger { get; set; } = null!;

        public string? ApiBodyTemplate { get; set; }
        public string? ApiHeadersJson { get; set; }
        public string? ApiResponsePath { get; set; }
    }
}
