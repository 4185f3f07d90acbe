namespace LandeLor.Models.DocumentManageement
{
    /// <summary>Who created a document, as read from the directory.</summary>
    public class UserInfo
    {
        public int UserId { get; set; }
        public string? FullName { get; set; }
        public string? Username { get; set; }
    }
}
