namespace QGDocument;

using System.Text.Json.Serialization;

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(ConvertResult))]
[JsonSerializable(typeof(ConvertError))]
[JsonSerializable(typeof(ProgressFrame))]
internal sealed partial class QgJson : JsonSerializerContext;
