namespace JalmeTra.Core.Conversion;

/// <summary>
/// Copies inputs into job folders, turning the cloud-sync "provider not running" failure
/// (OneDrive and similar placeholders that cannot be downloaded) into a message users can act on.
/// </summary>
public static class CloudFileStaging
{
    /// <summary>ERROR_CLOUD_FILE_PROVIDER_NOT_RUNNING (0x8007016A).</summary>
    private const int ProviderNotRunningHResult = unchecked((int)0x8007016A);

    public static bool IsProviderNotRunningText(string? text) =>
        !string.IsNullOrEmpty(text)
        && (text.Contains("cloud file provider is not running", StringComparison.OrdinalIgnoreCase)
            || text.Contains("0x8007016A", StringComparison.OrdinalIgnoreCase));

    public static string GetUserFacingMessage(string? path) =>
        (path is null ? "This file" : $"\"{Path.GetFileName(path)}\"")
        + " is stored online only and its sync app (such as OneDrive) is not running. Start the sync app or make the file available offline, then try again.";

    /// <summary>Copies <paramref name="sourcePath"/> to <paramref name="destinationPath"/>, overwriting it.</summary>
    public static void CopyIntoJob(string sourcePath, string destinationPath, Action<string>? log, CancellationToken? cancellationToken)
    {
        cancellationToken?.ThrowIfCancellationRequested();
        try
        {
            File.Copy(sourcePath, destinationPath, overwrite: true);
        }
        catch (IOException ex) when (ex.HResult == ProviderNotRunningHResult || IsProviderNotRunningText(ex.Message))
        {
            log?.Invoke($"Cloud file not available: {sourcePath} ({ex.Message})");
            throw new IOException(GetUserFacingMessage(sourcePath), ex);
        }
    }
}
