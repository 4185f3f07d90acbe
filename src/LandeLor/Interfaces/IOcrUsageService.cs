namespace LandeLor.Interfaces
{
    /// <summary>
    /// Registro de consumo OCR. Persiste el coste en dólares 
    /// para no depender de cambios futuros de precio.
    /// </summary>
    public interface IOcrUsageService
    {
        /// <summary>
        /// Registra una llamada OCR. Una fila por llamada, nunca se actualiza.
        /// <paramref name="userId"/> es opcional porque hay consumos sin usuario
        /// asociado (por ejemplo, los disparados desde un dummy seed).
        /// </summary>
        Task RecordAsync(
            int unitId,
            int? userId,
            string model,
            string operation,
            long pageCount,
            decimal pricePer1000PagesUsd,
            CancellationToken cancellationToken = default);
    }
}
