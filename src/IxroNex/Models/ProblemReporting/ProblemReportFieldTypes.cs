/*
 * Eight lowercase field-type keys for problem-report form fields: text, textarea, select, date,
 * phone, email, number and boolean.
 */
namespace IxroNex.Models.ProblemReporting
{
    public static class ProblemReportFieldTypes
    {
        public const string Text = "text";
        public const string TextArea = "textarea";
        public const string Select = "select";
        public const string Date = "date";
        public const string Phone = "phone";
        public const string Email = "email";
        public const string Number = "number";
        public const string Boolean = "boolean";
    }
}
