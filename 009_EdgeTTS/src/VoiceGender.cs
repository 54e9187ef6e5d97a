namespace EdgeTTS;

public enum VoiceGender
{
    None,
    Male,
    Female
}
