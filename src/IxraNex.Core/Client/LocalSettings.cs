using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace IxraNex.Core.Client;

/// <param name="OutputFolder">Null means no explicit folder: the Downloads folder is used.</param>
/// <param name="Theme">
/// `"light"` ou `"dark"`; null deixa o app seguir o tema do sistema, que é
/// o padrão.
/// </param>
/// <param name="WindowMaximized">
/// true quando o app fechou maximizado: o tamanho guardado, então, é o da
/// janela antes de maximizar, para que restaurar a enquadre direito.
/// </param>
public sealed record Settings(
    [property: JsonPropertyName("output_folder")] string? OutputFolder = null,
    [property: JsonPropertyName("theme")] string? Theme = null,
    [property: JsonPropertyName("window_width")] int? WindowWidth = null,
    [property: JsonPropertyName("window_height")] int? WindowHeight = null,
    [property: JsonPropertyName("window_maximized")] bool WindowMaximized = false);

/// <summary>
/// Unlike the session, these are not a secret; they live as plain JSON
/// in the same user-profile folder.
/// </summary>
public sealed class LocalSettings
{
    readonly string folder;

    public LocalSettings(string dataFolder) => folder = dataFolder;

    string FilePath => Path.Combine(folder, "settings.json");

    public Settings Load()
    {
        try
        {
            // A missing file, or a file containing JSON null, yields the default settings.
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath)) ?? new Settings()
                : new Settings();
        }
        catch (Exception ex) when (ex is JsonException or IOException)
        {
            // A corrupt or unreadable file falls back to the defaults instead of blocking startup.
            return new Settings();
        }
    }

    public void Save(Settings settings)
    {
        // Unlike Load, Save lets I/O errors reach the caller.
        Directory.CreateDirectory(folder);
        // Writing to a temporary file and then renaming it means a crash mid-write leaves the
        // previous settings.json intact. A leftover .tmp file is overwritten on the next save.
        var temporary = FilePath + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(settings));
        File.Move(temporary, FilePath, overwrite: true);
    }
}
