using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Tortabex
{
    [JsonSerializable(typeof(ServerValidationResponse))]
    [JsonSerializable(typeof(ServerLicenseData))]
    [JsonSerializable(typeof(LicenseValidationResult))]
    [JsonSerializable(typeof(ToolLicense))]
    [JsonSerializable(typeof(LicenseStorageData))]
    [JsonSerializable(typeof(LicenseValidationRequest))]
    [JsonSerializable(typeof(Dictionary<string, ToolLicense>))]
    [JsonSerializable(typeof(Dictionary<string, DateTime>))]
    [JsonSourceGenerationOptions(
        PropertyNameCaseInsensitive = true,
        AllowTrailingCommas = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        WriteIndented = false,
        IncludeFields = true)]
    public partial class LicenseJsonContext : JsonSerializerContext
    {
    }
}
