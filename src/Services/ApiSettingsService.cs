/*
 * Stores one server base URL as JSON in a per-user folder and reads it back. A built-in default is
 * used whenever the file is absent, is not valid JSON or holds a blank value.
 */
using System.IO;
using System.Text.Json;

namespace SytaNo.Services;

public sealed class ApiSettingsService
{
    private const string DefaultBaseUrl = "https://dialer.example";
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly string _filePath;

    public ApiSettingsService(string? directory = null)
    {
        var folder = directory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "SytaNo");
        _filePath = Path.Combine(folder, "api.json");
    }

    public string LoadBaseUrl()
    {
        if (!File.Exists(_filePath))
        {
            return DefaultBaseUrl;
        }

        try
        {
            var settings = JsonSerializer.Deserialize<ApiSettings>(File.ReadAllText(_filePath));
            return string.IsNullOrWhiteSpace(settings?.BaseUrl) ? DefaultBaseUrl : settings.BaseUrl;
        }
        catch (JsonException)
        {
            return DefaultBaseUrl;
        }
    }

    public void SaveBaseUrl(Uri baseUri)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
        // Writing to a uniquely named temporary file first means api.json is replaced only after
        // the full text has been written.
        var temporaryPath = $"{_filePath}.{Guid.NewGuid():N}.tmp";
        var settings = new ApiSettings { BaseUrl = baseUri.GetLeftPart(UriPartial.Authority) };
        File.WriteAllText(temporaryPath, JsonSerializer.Serialize(settings, JsonOptions));
        File.Move(temporaryPath, _filePath, overwrite: true);
    }

    private sealed class ApiSettings
    {
        public string BaseUrl { get; set; } = "";
    }
}
