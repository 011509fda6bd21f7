/*
 * Holds the known server base URLs and the rules for comparing them and deriving addresses from
 * them. ResolveBaseUrl matches a saved or fallback URL against CandidateBaseUrls using
 * SameServer's normalised comparison. It falls back to an entry of that list, so it always returns
 * a list member.
 */
namespace Mdm.Dock;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

internal static class ConnectServerConfiguration
{
    public const string LocalBaseUrl = "http://localhost:8386";
    public const string ProductionBaseUrl = "https://belvevio.vn";
    public const string DevBaseUrl = "https://dev-api.belvevio.vn";
    public static IReadOnlyList<string> CandidateBaseUrls { get; } =
    [
        ProductionBaseUrl,
        DevBaseUrl,
    ];

    public static string DefaultBaseUrl => ProductionBaseUrl;
    public static bool SelfUpdateEnabled => true;

    public static string ResolveBaseUrl(string? saved, string? fallback = null) =>
        CandidateBaseUrls.FirstOrDefault(candidate => SameServer(candidate, saved))
        ?? CandidateBaseUrls.FirstOrDefault(candidate => SameServer(candidate, fallback))
        ?? DefaultBaseUrl;

    public static bool TryNormalizeBaseUrl(string? value, out string normalized)
    {
        normalized = "";
        if (!Uri.TryCreate(value?.Trim(), UriKind.Absolute, out var uri)
            || uri.Scheme is not ("http" or "https")
            || string.IsNullOrWhiteSpace(uri.Host)
            || !string.IsNullOrEmpty(uri.UserInfo)
            || !string.IsNullOrEmpty(uri.Query)
            || !string.IsNullOrEmpty(uri.Fragment))
        {
            return false;
        }
        normalized = uri.AbsoluteUri.TrimEnd('/');
        return true;
    }

    public static bool SameServer(string? first, string? second) =>
        TryNormalizeBaseUrl(first, out var a)
        && TryNormalizeBaseUrl(second, out var b)
        && a == b;

    public static Uri ManagementPortal(string server, string? slug)
    {
        var uri = new Uri(server);
        // The slug must be one DNS-style label of 1 to 63 lowercase letters, digits or hyphens,
        // not starting or ending with a hyphen. It only replaces the host under the production
        // domain; otherwise the server URI is returned as is.
        if ((uri.Host == "belvevio.vn" || uri.Host.EndsWith(".belvevio.vn", StringComparison.OrdinalIgnoreCase))
            && slug != null && Regex.IsMatch(slug, "^[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?$"))
        {
            return new UriBuilder(uri) { Host = slug + ".belvevio.vn", Path = "/" }.Uri;
        }
        return uri;
    }
}
