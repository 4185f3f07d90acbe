namespace IxroNex.Models.ProblemReporting
{
    /// <summary>
    /// Canalul de intervenție setat pentru sesizările repartizate responsabilului
    /// sau departamentului/poziției.
    /// </summary>
    public static class ProblemReportAlertChannels
    {
        /// <summary>
        /// Stored values are Romanian text, not the member names: Phone is "Telefon", and the
        /// combined channel is "Email si telefon" with its spaces.
        /// </summary>
        public const string Email = "Email";
        public const string Phone = "Telefon";
        public const string EmailAndPhone = "Email si telefon";
    }
}
