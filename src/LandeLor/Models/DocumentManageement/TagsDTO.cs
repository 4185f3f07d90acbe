namespace LandeLor.Models.DocumentManageement
{
    /// <summary>A tag as the screens show it: its id (as text), its name in the user's language and colour.</summary>
    public class TagsDTO
    {
        public string Id { get; set; }
        public string Text { get; set; }
        public string? Color { get; set; }
    }
}
