/*
 * Plain data contracts for document operations: requests, results and list items passed between
 * callers and services. The types only carry values; none has methods or validation. Most
 * collection properties start empty and most strings start as empty text or a preset value, so a
 * freshly built object can be read without null checks. The exceptions are the nullable members
 * and the categories list of the configured-categories response.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using IxroNex.DTOs;
using LandeLor.Services;

namespace IxroNex.Services.Contracts;

public class CheckDuplicatesRequest
{
    /// <summary>
    /// Starts as an empty list, so an unset request carries zero job ids rather than null.
    /// </summary>
    public List<int> JobIds { get; set; } = new();
}

public class DuplicateCheckResultDto
{
    public int ImportFileId { get; set; }
    public string ExistingFileName { get; set; } = "";
    public int ExistingFileFolderId { get; set; }
}

public sealed class AIImportPdfBytesRequest
{
    /// <summary>
    /// Defaults to an empty array and the file name to "document.pdf", so a request built without
    /// them still has non-null values.
    /// </summary>
    public byte[] FileBytes { get; set; } = Array.Empty<byte>();
    public string FileName { get; set; } = "document.pdf";
    public string? Prompt { get; set; }
    public int? FolderId { get; set; }
    public bool CreateCategories { get; set; } = false;
    public List<int> CategoryIds { get; set; } = new();
    public bool DryRun { get; set; } = false;
}

public class ConfiguredCategoriesResponseDto
{
    public string? Title { get; set; }

    /// <summary>
    /// Unlike the other lists in this file, this one has no initializer and stays null until
    /// assigned.
    /// </summary>
    public List<ConfiguredCategoryDto> Categories { get; set; }
}

public class CleanupOnlineFormsRequest
{
    public string? ClientBaseUrl { get; set; }
}

public class ClientInfoV2Request
{
    /// <summary>
    /// Each coordinate value is nullable on its own, so any of them may be absent regardless of the
    /// others.
    /// </summary>
    public double? Lat { get; set; }
    public double? Lon { get; set; }
    public double? AccuracyMeters { get; set; }
    public string? PublicIp { get; set; }
}

public class PublicShareListDto
{
    public int Id { get; set; }
    public string Token { get; set; } = "";
    public string Url { get; set; } = "";
    public string? ShortCode { get; set; }
    public string? RecipientEmail { get; set; }
    public string? RecipientPhone { get; set; }
    public DateTime CreatedAt { get; set; }
    /// <summary>
    /// These timestamps and MaxViews are nullable and stay null unless set; CreatedAt and
    /// ViewsCount always hold a value.
    /// </summary>
    public DateTime? ExpiresAt { get; set; }
    public DateTime? LastAccessedAt { get; set; }
    public DateTime? RevokedAt { get; set; }
    public bool AllowDownload { get; set; }
    public int? MaxViews { get; set; }
    public int ViewsCount { get; set; }
    public List<PublicShareFileDto> Files { get; set; } = new();
}

public class CreateRegistrationPetentResult
{
    public int PetentId { get; set; }
    public int? RepresentativeId { get; set; }
    /// <summary>
    /// Starts as "person" when the creator does not assign another type.
    /// </summary>
    public string Type { get; set; } = "person";
    public string? Name { get; set; }
    public string? Cif { get; set; }
}

public class RegistrationPetentExistsResult
{
    public bool Exists { get; set; }
    public string? Name { get; set; }
}

public class ClarificationConversationItemDto
{
    public int RequestId { get; set; }
    public string? RequestMessage { get; set; }
    public DateTime RequestedAt { get; set; }
    /// <summary>
    /// Both name properties carry preset fallback strings, and both document lists start as empty
    /// arrays.
    /// </summary>
    public string RequestedByName { get; set; } = "Utilizator";
    public IEnumerable<string> RequestedDocuments { get; set; } = Array.Empty<string>();
    public string? ResponseMessage { get; set; }
    public DateTime? RespondedAt { get; set; }
    public string PetitionerName { get; set; } = "Petent";
    public IEnumerable<string> UploadedDocuments { get; set; } = Array.Empty<string>();
}

public class ClarificationSubmitPublicRequest
{
    public string? PetentMessage { get; set; }
}

public class CloneCategoryRequest
{
    public int SourceCategoryId { get; set; }
    public int TargetUnitId { get; set; }
}

public sealed class CompleteWorkflowStepRequest
{
    public List<WorkflowExternalSigningRecipient> ExternalSigningRecipients { get; set; } = new();
}

public sealed class ExternalSigningInfo
{
    public string StepName { get; set; } = "";
    public string FolderName { get; set; } = "";
    public string Email { get; set; } = "";
    public bool Completed { get; set; }
    public List<ExternalSigningDocument> Documents { get; set; } = new();
}

public sealed class ExternalSigningDocument
{
    public int Id { get; set; }
    public int FileId { get; set; }
    public string Name { get; set; } = "";
    public bool CanSign { get; set; }
    /// <summary>
    /// All signing details here are nullable and remain null until assigned.
    /// </summary>
    public int? SignedFileFolderId { get; set; }
    public string? SignedBy { get; set; }
    public string? SignedIp { get; set; }
    public DateTime? SignedAt { get; set; }
}

public class AddImageToPdfAtTokenTryResult
{
    public bool FoundToken { get; set; }
    /// <summary>
    /// Nothing in this type ties the bytes to FoundToken; the array is nullable independently of
    /// the flag.
    /// </summary>
    public byte[]? SignedPdfBytes { get; set; }
}
