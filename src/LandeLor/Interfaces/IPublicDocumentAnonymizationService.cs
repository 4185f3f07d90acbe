namespace LandeLor.Interfaces
{
    /// <summary>
    /// Serviço que processa documentos PDF antes da publicação no portal,
    /// identificando automaticamente e substituindo informações sensíveis
    /// por identificadores neutros.
    /// </summary>
    public interface IPublicDocumentAnonymizationService
    {
        /// <summary>
        /// Processa os bytes de um PDF: extrai o texto de cada página via PdfPig,
        /// detecta dados pessoais sensíveis e os substitui pelos rótulos neutros
        /// do dicionário para o idioma detectado do documento.
        /// </summary>
        /// <param name="pdfBytes">Bytes do PDF original.</param>
        /// <param name="unitId">Identificador da unidade organizacional.</param>
        /// <param name="cancellationToken">Token de cancelamento.</param>
        Task<byte[]> AnonymizePdfAsync(byte[] pdfBytes, int unitId, CancellationToken cancellationToken = default);
    }
}
