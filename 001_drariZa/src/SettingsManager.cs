using System.IO;
using System.Text.Json;

namespace drariZa;

/// <summary>
/// Persists AppSettings as JSON in settings.json under the user's roaming AppData drariZa folder.
/// Load and Save both use default serializer naming, so a saved file reads back into the same
/// properties.
/// </summary>
public class SettingsManager
{
    private readonly string _filePath;

    public SettingsManager()
    {
        // The folder is created in the constructor, outside any try, so Load and Save can assume
        // it exists.
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "drariZa");
        Directory.CreateDirectory(folder);
        _filePath = Path.Combine(folder, "settings.json");
    }

    /// <summary>
    /// A missing file, an unreadable file or invalid JSON all give null, so callers cannot tell
    /// "never saved" apart from "corrupt".
    /// </summary>
    public AppSettings? Load()
    {
        try
        {
            if (!File.Exists(_filePath))
            {
                return null;
            }

            var json = File.ReadAllText(_filePath);
            return JsonSerializer.Deserialize<AppSettings>(json);
        }
        catch
        {
            return null;
        }
    }

    public void Save(AppSettings settings)
    {
        try
        {
            // The output is indented so the file stays readable when edited by hand. Save
            // overwrites the whole file each time.
            var json = JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(_filePath, json);
        }
        catch
        {
            // очень плохо, но не блокирует
        }
    }
}
