/*
 * Holds a voice's content categories and personalities and renders them as one text line.
 */
namespace EdgeTTS;

public class VoiceTag
{
    public string[] ContentCategories { get; set; }
    public string[] VoicePersonalities { get; set; }

    public override string ToString()
    {
        // Null arrays are treated as empty, so missing tags print blank.
        string categories = string.Join(", ", ContentCategories ?? System.Array.Empty<string>());
        string personalities = string.Join(", ", VoicePersonalities ?? System.Array.Empty<string>());
        return $"tag: content: {categories}, personality: {personalities}";
    }
}
