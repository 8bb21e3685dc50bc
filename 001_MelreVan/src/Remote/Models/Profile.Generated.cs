using System.Text.Json.Serialization;

namespace MelreVan.Remote.Models
{
    [JsonSourceGenerationOptions(WriteIndented = true, UseStringEnumConverter = true)]
    [JsonSerializable(typeof(ControllerProfile))]
    public partial class ProfileJsonContext : JsonSerializerContext
    {
    }
}
