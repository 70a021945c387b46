/*
 * Defines two immutable carriers for an update check. The first holds the values read from an
 * update manifest. The second pairs a check state and status message with an optional manifest.
 * Both are filled once through internal constructors and expose only getters, so their values
 * cannot change after construction.
 */
using System;
namespace PropertyTools.Utilities
{
    /// <summary>
    /// Values are stored exactly as given. No argument is checked for null or format, and the
    /// versions stay strings, so any version or date comparison falls to the caller.
    /// </summary>
    internal sealed class UpdateManifestInfo
    {
        internal UpdateManifestInfo(
            string latestVersion,
            DateTime releaseDate,
            DateTime expires,
            string message,
            string downloadSiteUrl,
            string downloadSiteUrl2,
            string downloadSiteUrl3,
            string downloadSiteUrl4,
            string downloadSiteUrl5,
            string minInventorVersion)
        {
            LatestVersion = latestVersion;
            ReleaseDate = releaseDate;
            Expires = expires;
            Message = message;
            DownloadSiteUrl = downloadSiteUrl;
            DownloadSiteUrl2 = downloadSiteUrl2;
            DownloadSiteUrl3 = downloadSiteUrl3;
            DownloadSiteUrl4 = downloadSiteUrl4;
            DownloadSiteUrl5 = downloadSiteUrl5;
            MinInventorVersion = minInventorVersion;
        }
        internal string LatestVersion
        {
            get;
        }
        internal DateTime ReleaseDate
        {
            get;
        }
        internal DateTime Expires
        {
            get;
        }
        internal string Message
        {
            get;
        }
        internal string DownloadSiteUrl
        {
            get;
        }
        internal string DownloadSiteUrl2
        {
            get;
        }
        internal string DownloadSiteUrl3
        {
            get;
        }
        internal string DownloadSiteUrl4
        {
            get;
        }
        internal string DownloadSiteUrl5
        {
            get;
        }
        internal string MinInventorVersion
        {
            get;
        }
    }
    /// <summary>
    /// Info is optional, so a result can report a state and message without any manifest data.
    /// </summary>
    internal sealed class UpdateManifestValidationResult
    {
        internal UpdateManifestValidationResult(
            UpdateManifestCheckState state,
            string statusMessage,
            UpdateManifestInfo info = null)
        {
            State = state;
            // A null message is turned into an empty string, so StatusMessage is never null. Info,
            // by contrast, stays null when it is omitted.
            StatusMessage = statusMessage ?? string.Empty;
            Info = info;
        }

        internal UpdateManifestCheckState State
        {
            get;
        }

        internal string StatusMessage
        {
            get;
        }

        internal UpdateManifestInfo Info
        {
            get;
        }
    }
}
