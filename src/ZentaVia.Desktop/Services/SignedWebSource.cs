/*
 * Extends the Velopack web source so each downloaded release is checked before use. Entries whose
 * file name is an absolute URI are refused up front. Otherwise the base class downloads the file,
 * then a sibling ".sig" file is fetched and verified against the public key. Any failure after the
 * download deletes the local file and throws UpdateSignatureException. The update service also
 * uses SignatureUrl and FileUrl to build URLs for its own downloads.
 */
using ZentaVia.Core.Services;
using Velopack;
using Velopack.Logging;
using Velopack.Sources;

namespace ZentaVia.Desktop.Services;

/// <summary>
/// A web source that refuses release entries pointing outside the feed folder, and any
/// downloaded release whose signature does not verify against the bundled public key.
/// </summary>
internal sealed class SignedWebSource(string baseUrl, string publicKey)
    : SimpleWebSource(baseUrl)
{
    public override async Task DownloadReleaseEntry(
        IVelopackLogger logger, VelopackAsset releaseEntry, string localFile,
        Action<int> progress, CancellationToken cancelToken)
    {
        // A relative name resolves under the feed folder, but an absolute one such as a full http
        // URL would be fetched from elsewhere, so it is refused before anything is downloaded.
        if (Uri.TryCreate(releaseEntry.FileName, UriKind.Absolute, out _))
            throw new UpdateSignatureException(
                $"The update list points outside the update folder ({releaseEntry.FileName}).");

        await base.DownloadReleaseEntry(logger, releaseEntry, localFile, progress, cancelToken)
            .ConfigureAwait(false);

        var signatureUrl = SignatureUrl(releaseEntry.FileName);
        string sig;
        try
        {
            sig = await Downloader.DownloadString(signatureUrl, null, Timeout).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            TryDelete(localFile);
            throw new UpdateSignatureException(
                $"The update's signature could not be downloaded from {signatureUrl}: {ex.Message}", ex);
        }

        if (!UpdateSignature.IsValid(localFile, sig, publicKey))
        {
            TryDelete(localFile);
            throw new UpdateSignatureException(
                $"{releaseEntry.FileName} does not match its signature, so it was not installed.");
        }
    }

    /// <summary>
    /// Trimming and then appending one slash turns the base into a folder URI, so relative
    /// resolution keeps its last segment: a base ending in /updates with name a.nupkg gives
    /// /updates/a.nupkg.sig rather than replacing "updates".
    /// </summary>
    public string SignatureUrl(string fileName) =>
        new Uri(new Uri(BaseUri.ToString().TrimEnd('/') + "/"), fileName + ".sig").ToString();

    public string FileUrl(string fileName) =>
        new Uri(new Uri(BaseUri.ToString().TrimEnd('/') + "/"), fileName).ToString();

    private static void TryDelete(string path)
    {
        // Cleanup is best-effort: IO and access errors are swallowed, so the caller sees the
        // signature exception instead.
        try { File.Delete(path); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
