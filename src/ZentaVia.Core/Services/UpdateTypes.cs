using System.Net.NetworkInformation;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace ZentaVia.Core.Services;

/// <summary>Checks for, downloads and installs new versions of the program.</summary>
public interface IUpdateService
{
    UpdateState State { get; }

    UpdateInfo? AvailableUpdate { get; }

    string? LastError { get; }

    event EventHandler<UpdateState>? StateChanged;

    event EventHandler<int>? DownloadProgressChanged;

    /// <summary>Raised before the program closes to install; a handler sets Cancel when unsaved work could not be saved.</summary>
    event EventHandler<ApplyingUpdateEventArgs>? ApplyingUpdate;

    Task<UpdateInfo?> CheckForUpdateAsync();

    Task DownloadUpdateAsync();

    void ApplyUpdateAndRestart();
}

public enum UpdateState
{
    Idle,
    Checking,
    UpToDate,
    Available,
    Downloading,
    Downloaded,
    Error,
}

/// <summary>A newer version offered by the update feed.</summary>
public class UpdateInfo
{
    public string Version { get; set; } = "";

    public string DownloadUrl { get; set; } = "";

    public long? FileSizeBytes { get; set; }
}

public class ApplyingUpdateEventArgs : EventArgs
{
    public bool Cancel { get; set; }
}

/// <summary>An update whose package or feed entry could not be verified.</summary>
public class UpdateSignatureException : Exception
{
    public UpdateSignatureException(string message) : base(message) { }

    public UpdateSignatureException(string message, Exception inner) : base(message, inner) { }
}

/// <summary>Checks a downloaded file against its detached Ed25519 signature (base64 text) and the release's public key.</summary>
public static class UpdateSignature
{
    public static bool IsValid(string filePath, string signatureText, string publicKeyBase64)
    {
        try
        {
            var signature = Convert.FromBase64String(signatureText.Trim());
            var verifier = new Ed25519Signer();
            verifier.Init(false, new Ed25519PublicKeyParameters(Convert.FromBase64String(publicKeyBase64), 0));
            var data = File.ReadAllBytes(filePath);
            verifier.BlockUpdate(data, 0, data.Length);
            // A signature that is not twice the 32-byte key size, that is 64 bytes, is refused
            // before it is verified.
            return signature.Length == Ed25519PublicKeyParameters.KeySize * 2 && verifier.VerifySignature(signature);
        }
        catch (FormatException)
        {
            // Bad base64 in the signature or the key returns false. Other exceptions still
            // propagate, such as a missing file, which File.ReadAllBytes reports by throwing.
            return false;
        }
    }
}

/// <summary>The message shown when the update server could not be reached.</summary>
public static class ConnectivityMessage
{
    /// <summary>
    /// Only local network availability is checked, so when a connected machine cannot reach the
    /// server, the first message is shown.
    /// </summary>
    public static Task<string?> ResolveAsync() => Task.FromResult<string?>(NetworkInterface.GetIsNetworkAvailable()
        ? "ZentaVia could not reach the update server. Please try again later."
        : "You appear to be offline. Check your internet connection and try again.");
}
