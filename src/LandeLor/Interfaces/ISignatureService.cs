using IxroNex.Models.ExternalApis;
using IxroNex.Services.Contracts;
using LandeLor.Models.DocumentManageement;

namespace LandeLor.Interfaces
{
    public interface ISignatureService
    {
        /// <summary>
        /// Retorna a imagem (Base64) da assinatura do utilizador, ou null.
        /// </summary>
        Task<string> GetUserSignatureAsync(int userId);

        /// <summary>
        /// Guarda a assinatura do utilizador.
        /// </summary>
        Task SaveUserSignatureAsync(int userId, string base64Image);

        /// <summary>
        /// Apaga a assinatura guardada do utilizador.
        /// </summary>
        Task DeleteUserSignatureAsync(int userId);

        /// <summary>
        /// Acrescenta uma imagem (assinatura/rubrica) numa página do PDF.
        /// As coordenadas vêm do viewer em pixéis e são convertidas para pontos
        /// PDF com base nas dimensões renderizadas da página.
        /// </summary>
        byte[] AddImageToPdf(byte[] pdfBytes, byte[] imageBytes, int x, int y, int width, int height, int pageIndex, int renderedWidth, int renderedHeight);

        /// <summary>
        /// Inicia o pedido de autorização ao endpoint OAuth do Gov.pt.
        /// Devolve (session_id, authUrl).
        /// </summary>
        Task<(string SessionId, string AuthUrl)> InitAuthorizationAsync(string userId);

        /// <summary>
        /// Troca o authorization code por access_token.
        /// </summary>
        Task<string> ExchangeCodeForTokenAsync(string code, string sessionId, int unitId);

        /// <summary>
        /// Envia a lista de documentos para a API STS.
        /// </summary>
        Task<string> SendHashForSigningAsync(string sessionId, List<StsDocumentToSign> documents);

        /// <summary>
        /// Constrói a estrutura de hashes para um ficheiro (PDF).
        /// </summary>
        Task<List<StsDocumentToSign>> BuildStsDocsForFile(int fileId, string docName, string docId);

        /// <summary>
        /// Obtém os bytes de assinatura do STS para uma sessão específica.
        /// </summary>
        /// <param name="sessionId">ID da sessão STS</param>
        /// <param name="signatureId">ID da assinatura</param>
        /// <returns>Lista de strings em Base64, cada uma contendo os bytes de uma assinatura</returns>
        Task<List<string>> GetSignBytesAsync(string sessionId, string signatureId);

        /// <summary>
        /// Aplica assinaturas STS qualificadas num PDF.
        /// </summary>
        Task<byte[]> ApplyStsSignatureToPdf(
            byte[] originalPdf, string sessionId,
            float x, float y, float width, float height,
            int pageIndex, float renderedWidth, float renderedHeight);

        /// <summary>
        /// Retorna o ClientId STS configurado para o unitId indicado.
        /// </summary>
        Task<string> GetStsClientIdForUnitAsync(int unitId);

        /// <summary>
        /// Acrescenta múltiplas imagens (assinaturas/rubricas) em várias páginas de um PDF.
        /// </summary>
        Task<byte[]> AddMultipleImagesToPdfAsync(
            byte[] pdfBytes,
            List<byte[]> imageBytes,
            List<int> xs, List<int> ys, List<int> widths, List<int> heights, List<int> pageIndexes,
            List<int> renderedWidths, List<int> renderedHeights);

        /// <summary>
        /// Gera uma imagem de código de barras a partir de um texto.
        /// </summary>
        byte[] GenerateBarcodeImage(string text, int width = 300, int height = 50);

        /// <summary>
        /// Adiciona várias linhas de texto e um código de barras às páginas do PDF.
        /// </summary>
        byte[] AddTextAndBarcodeToPdf(byte[] pdfBytes, List<string> lines, string barcodeText,
            int fontSize = 8,
            int customX = 10,
            int customY = 0,
            int barcodeWidth = 150,
            int barcodeHeight = 40);

        /// <summary>
        /// Gera uma imagem QR Code a partir de um texto.
        /// </summary>
        byte[] GenerateQrCodeImage(string text, int size = 120);

        /// <summary>
        /// Adiciona várias linhas de texto e um código QR às páginas do PDF.
        /// </summary>
        byte[] AddTextAndQrCodeToPdf(byte[] pdfBytes, List<string> lines, string qrText,
            int fontSize = 8,
            int customX = 10,
            int customY = 0,
            int qrSize = 80);

        /// <summary>
        /// Verifica se um PDF fornecido na memória contém assinaturas digitais,
        /// de acordo com o modo indicado.
        /// </summary>
        Task<object> VerifyPdfSignatureAsync(byte[] pdfBytes, string mode);

        /// <summary>
        /// Verifica se o PDF contém assinaturas digitais qualificadas e devolve
        /// os metadados dessas assinaturas.
        /// </summary>
        Task<PdfSignatureValidationResult> VerifyPdfSignatureQualifiedOnlyAsync(byte[] pdfBytes);

        /// <summary>
        /// Adiciona uma imagem (assinatura/rubrica) no PDF junto às ocorrências
        /// do texto indicado; com a flag, aplica em todas as ocorrências.
        /// </summary>
        Task<byte[]> AddImageToPdfAtTokenAsync(
            byte[] pdfBytes,
            byte[] imageBytes,
            string token,
            float? targetWidth,
            float? targetHeight,
            bool allMatches);

        /// <summary>
        /// Variante que tenta encontrar o token e sobrepor a imagem, devolvendo
        /// o resultado da tentativa.
        /// </summary>
        Task<AddImageToPdfAtTokenTryResult> TryAddImageToPdfAtTokenAsync(
            byte[] pdfBytes,
            byte[] imageBytes,
            string token,
            float? targetWidth,
            float? targetHeight,
            bool allMatches);
    }
}
