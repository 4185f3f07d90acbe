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
