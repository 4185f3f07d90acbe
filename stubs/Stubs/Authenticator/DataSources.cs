// Stand-in for the maker's authenticator library (PELVAVIOAuthenticatorDB.Models): the paged
// list envelopes the services return to the DevExtreme grids. The program's files fill them both
// as data/totalCount and as Data/Records/TotalCount; these are one pair of values, and JSON
// carries them once, as "data" and "totalCount" (with "success" and "message").
using System.Text.Json.Serialization;

namespace PELVAVIOAuthenticatorDB.Models
{
    public class PELVAVIODataSource<T>
    {
        public List<T> data { get; set; } = new();
        public int totalCount { get; set; }
        public bool success { get; set; } = true;
        public string? message { get; set; }

        [JsonIgnore]
        public List<T> Data { get => data; set => data = value ?? new(); }

        [JsonIgnore]
        public List<T> Records { get => data; set => data = value ?? new(); }

        [JsonIgnore]
        public int TotalCount { get => totalCount; set => totalCount = value; }
    }

    /// <summary>The same envelope under the name the older client library gave it.</summary>
    public class TNTDataSource<T> : PELVAVIODataSource<T>
    {
    }
}
