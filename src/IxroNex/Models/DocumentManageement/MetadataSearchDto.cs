using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Http;

namespace IxroNex.Models.DocumentManageement
{
    /// <summary>
    /// dropdown
    /// </summary>
    public class MetadataSearchFieldDto
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";

        /// <summary>
        /// Stored as the integer code of the DataType enum rather than the enum itself, so null
        /// means no type is set.
        /// </summary>
        public int? TypeCode { get; set; }    // DataType enum
        public int? UiTypeCode { get; set; }  // UiType enum
        public int? DataSourceCode { get; set; } // DataSource enum
        public int? CategoryId { get; set; }
        public string CategoryName { get; set; }
        /// <summary>
        /// Defaults to an empty array, so a field without a fixed list of values never serializes
        /// as null.
        /// </summary>
        public string[] ValueList { get; set; } = Array.Empty<string>();
    }

    /// <summary>
    /// Value is the normalized form sent back in search requests, while Text is only displayed, so
    /// the two may differ.
    /// </summary>
    public class MetadataSearchValueDto
    {
        /// <summary>Normalizirano — se šalje backendu</summary>
        public string Value { get; set; } = "";
        /// <summary>Prikazni tekst</summary>
        public string Text { get; set; } = "";
    }

    public class MetadataSearchResultDto
    {
        /// <summary>FileFolderId</summary>
        public int? RegistryRootFileFolderId { get; set; }

        /// <summary>Broj dokumenta</summary>
        public string RegistrationNumber { get; set; }

        /// <summary>FileFolderId folder-a</summary>
        public int FileFolderId { get; set; }

        /// <summary>Id konačne verzije Files (null ako nema fajla)</summary>
        public int? FileId { get; set; }

        /// <summary>Kategorija</summary>
        public int? CategoryId { get; set; }
        public string CategoryName { get; set; }

        public string Name { get; set; } = "";

        public DateTime? LastWriteTime { get; set; }

        /// <summary>
        /// Nullable, so a folder entry with no file can carry no size.
        /// </summary>
        public int? Size { get; set; }

        public bool IsOwner { get; set; }

        /// <summary>
        /// Permissions of the current user on this entry, alongside IsOwner and SharedByUserName
        /// for shared entries.
        /// </summary>
        public FilePermissionDTO MyPermissions { get; set; }

        /// <summary>Ko je podijelio sa mnom</summary>
        public string SharedByUserName { get; set; }

        /// <summary>  koji je matcha search-u </summary>
        public string MetadataValue { get; set; }
    }

    // ── Request za kreiranje Search Foldera ──────────────────────────────────────

    public class CreateMetadataSearchFolderRequest
    {
        /// <summary>Parent FileFolderId. Null = prefix automatski.</summary>
        public int? ParentId { get; set; }

        /// <summary>Ime foldera</summary>
        public string FolderName { get; set; } = "";

        /// <summary>Lista FileFolderId registry korijenskih foldera koji matchaju upit</summary>
        public List<int> FileFolderIds { get; set; } = new();
    }

    /// <summary>
    /// Request za zaglavljivanje dokumenta iz Vijeća / drugih institucija
    /// </summary>
    public class PrepareUnitDocumentHeaderRequest
    {
        /// <summary>
        /// Null until model binding fills it from the multipart form field named File.
        /// </summary>
        public IFormFile File { get; set; } = null;
    }

    /// <summary>
    /// The content arrives as a base64 data URL string rather than as an uploaded form file.
    /// </summary>
    public class ApplyPublicDocumentHeaderRequest
    {
        // DataURL (image/png) zaglavljenog PDF-a
        public string FileContentBase64 { get; set; } = "";
    }

    /// <summary>
    /// Mode is the value the UI actually uses; UnitMode is the unit default and UserMode is the
    /// personal choice, where null means none was made.
    /// </summary>
    public class UserDocumentOpenPreferenceDto
    {
        /// <summary>
        /// Finalna vrijednost koja se koristi u UI-ju.
        /// Ovo je bitno zbog backward compatibility.
        /// </summary>
        public int Mode { get; set; }

        /// <summary>
        /// Ono što je admin jedinice postavio
        /// </summary>
        public int UnitMode { get; set; }
        /// <summary>
        /// Ono što je korisnik odabrao
        /// </summary>
        public int? UserMode { get; set; }
    }

    /// <summary>
    /// Range allows only 0 or 1, and leaving Mode null passes validation, so null stays a valid
    /// value.
    /// </summary>
    public class SaveUserDocumentOpenPreferenceRequest
    {
        /// <summary>
        /// Mora biti null ili 0/1
        /// </summary>
        [Range(0, 1)]
        public int? Mode { get; set; }
    }
}
