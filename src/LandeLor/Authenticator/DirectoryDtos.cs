namespace IxroNex.Models.DocumentManageement
{
    /// <summary>A unit's identity: its id, its company's name and fiscal code.</summary>
    public class UnitInfoDTO
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public string Cif { get; set; } = "";
    }
}

namespace LandeLor.Authenticator
{
    /// <summary>The petitioner data of a registration: who (person or company), representative and register fields.</summary>
    public class PetentDataDTO
    {
        public string? PetentType { get; set; }
        public int? PetentId { get; set; }
        public int? PetentRepresentativeId { get; set; }
        public string? PetentOutgoingNumber { get; set; }
        public int? PageCount { get; set; }
        public int? DeadlineDays { get; set; }
        public DateTime? DeadlineDate { get; set; }
        public string? PetentObservations { get; set; }
        public int[]? DeliverableCategoryIds { get; set; }
    }
}
