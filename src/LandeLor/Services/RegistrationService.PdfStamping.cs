/*
 * Stamps registered PDFs held in blob storage with a registration-number line and a QR code that
 * links to the registration document, then writes the stamped bytes back to the same blob. A
 * single folder as input is a folder registration: the register, text, QR link and position come
 * from the root once and go onto every PDF found recursively beneath it. Any other input is
 * handled item by item, each PDF using its own register and its own category's position. Failures
 * are caught per file, so one bad PDF does not stop the rest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LandeLor.Helpers;
using LandeLor.Interfaces;
using SyviTecDB.Models.ContextGeneral;
using Microsoft.EntityFrameworkCore;

namespace LandeLor.Services
{
    public partial class RegistrationService : IRegistrationService
    {
        public async Task StampPdfsInRegistryForRegisteredFile(List<DmsFilesFolder> filesToRegister)
        {
            // A null or empty selection does nothing.
            if (filesToRegister == null || filesToRegister.Count == 0) return;

            // Cazul FOLDER
            if (filesToRegister.Count == 1 && filesToRegister[0].IsFolder == true)
            {
                var root = filesToRegister[0];

                // 1) Un singur register parent, consistent pentru toți copiii
                var parentReg = await _dmsDB.DmsRegisters
                    .Where(r => r.FileFolderId == root.Id && r.SecoundaryRegisterId == null)
                    .OrderByDescending(r => r.Date)
                    .ThenByDescending(r => r.Id)
                    .FirstOrDefaultAsync();

                // Only primary registers (SecoundaryRegisterId null) count; the newest by Date
                // wins, with the higher Id breaking ties. With none, no child is stamped.
                if (parentReg == null) return;

                // Built once from the root, so every PDF in the folder shows the folder's number
                // and QR link, not its own.
                var lines = new List<string> { FormatPdfRegistrationNumber(parentReg) };
                var qrUrl = GetRegistrationDocumentUrl(root.Id);

                // 2) Reguli poziție
                var (leftX, bottomY) = await GetPdfStampPositionAsync(root.CategoryId);

                // 3) Iterăm conținutul folderului (recursiv)
                var children = await GetAllFilesInFolderRecursively(root.Id);

                foreach (var child in children)
                {
                    var url = child.File?.Url;
                    // The extension check ignores case, so "scan.PDF" is stamped but
                    // "scan.pdf.bak" is skipped.
                    if (string.IsNullOrWhiteSpace(url) || !url.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                        continue;

                    try
                    {
                        var content = await _azureBlobService.ReadBlobInByteArray(url);
                        // A null or empty blob is skipped before it reaches the stamper.
                        if (content == null || content.Length == 0) continue;

                        // Font size 8 and QR size 54 are fixed; only the position varies, by
                        // category.
                        var stamped = _signatureService.AddTextAndQrCodeToPdf(
                            pdfBytes: content,
                            lines: lines,
                            qrText: qrUrl,
                            fontSize: 8,
                            customX: leftX,
                            customY: bottomY,
                            qrSize: 54
                        );

                        // The stamped bytes replace the original blob at the same URL.
                        await _azureBlobService.WriteBlobFromByteArray(url, stamped);

                        // Update size pentru FILE dacă chiar avem file
                        if (child.FileId != null)
                        {
                            // Size is set to the stamped length, because stamping changes the byte
                            // count of the stored file.
                            var fileEntity = await _dmsDB.DmsFiles.FirstOrDefaultAsync(x => x.Id == child.FileId.Value);
                            if (fileEntity != null)
                                fileEntity.Size = stamped.Length;
                        }

                        child.LastWriteTime = OraRomaniei();
                    }
                    catch (Exception ex)
                    {
                        // The error is only logged; the loop moves on to the next child.
                        Console.WriteLine($"⚠️ Eroare la inscripționare PDF (child fileFolderId={child.Id}): {ex.Message}");
                    }
                }
                // Returning here keeps the folder from also going through the per-file loop below.
                return;
            }

            // Cazul REGULAR (selectie mixtă) - PDF per PDF
            foreach (var file in filesToRegister)
            {
                var url = file.File?.Url;
                // Folders in a mixed selection are skipped, and their contents are not visited.
                if (file.IsFolder == true || string.IsNullOrWhiteSpace(url) || !url.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                    continue;

                try
                {
                    // The register is looked up per file; here ties on Date have no Id ordering.
                    var reg = await _dmsDB.DmsRegisters
                        .Where(r => r.FileFolderId == file.Id && r.SecoundaryRegisterId == null)
                        .OrderByDescending(r => r.Date)
                        .FirstOrDefaultAsync();

                    // A file without a primary register is left unstamped.
                    if (reg == null) continue;

                    var content = await _azureBlobService.ReadBlobInByteArray(url);

                    var lines = new List<string> { FormatPdfRegistrationNumber(reg) };
                    var qrUrl = GetRegistrationDocumentUrl(file.Id);

                    // Reguli poziție
                    var (leftX, bottomY) = await GetPdfStampPositionAsync(file.CategoryId);

                    var stamped = _signatureService.AddTextAndQrCodeToPdf(
                        pdfBytes: content,
                        lines: lines,
                        qrText: qrUrl,
                        fontSize: 8,
                        customX: leftX,
                        customY: bottomY,
                        qrSize: 54
                    );

                    await _azureBlobService.WriteBlobFromByteArray(url, stamped);

                    // Update size pentru FILE dacă chiar avem file
                    if (file.FileId != null)
                    {
                        var fileEntity = await _dmsDB.DmsFiles.FirstOrDefaultAsync(x => x.Id == file.FileId.Value);
                        if (fileEntity != null)
                            fileEntity.Size = stamped.Length;
                    }

                    file.LastWriteTime = OraRomaniei();
                }
                catch (Exception ex)
                {
                    // A failure on one file is logged, and the others are still processed.
                    Console.WriteLine($"⚠️ Eroare la inscripționare PDF pentru fileFolderId={file.Id}: {ex.Message}");
                }
            }
        }
    }
}
