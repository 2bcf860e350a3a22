namespace TelroRex.Core.Infrastructure.Windows;

/// <summary>
/// The record of a session left open by a crash, kept under local app data; a clean disconnect
/// clears it.
/// </summary>
internal static class ValreDorEmergencySessionPersistence
{
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValreDor", "emergency-session.json");

    public static void Clear()
    {
        try
        {
            File.Delete(FilePath);
        }
        catch (IOException)
        {
            // A locked file is cleared on the next disconnect.
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
