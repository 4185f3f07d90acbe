namespace LandeLor.Services
{
    /// <summary>An uploaded file refused by UploadFileSecurity; Code names the reason.</summary>
    public class InvalidFileException : ArgumentException
    {
        public string Code { get; }

        public InvalidFileException(string code, string message) : base(message) => Code = code;
    }
}
