/*
 * Request body holding a workflow action type name, empty by default.
 */
namespace IxroNex.Models.DocumentManageement
{
    public class SaveWorkflowActionTypeRequest
    {
        public string Name { get; set; } = string.Empty;
    }
}
