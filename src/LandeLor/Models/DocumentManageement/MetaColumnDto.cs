/*
 * Holds one column definition: the bound data field, optional caption and format, display position
 * and summing flag.
 */
using System;

namespace LandeLor.Models.DocumentManageement
{
    public class MetaColumnDto
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        /// <summary>
        /// Nullable, yet starts at 1 rather than null.
        /// </summary>
        public int? TypeCode { get; set; } = 1;
        public string DataField { get; set; } = "";
        public string? Caption { get; set; }
        public string? Format { get; set; }
        public int DisplayOrder { get; set; }
        public bool? SumEnabled { get; set; }
    }
}
