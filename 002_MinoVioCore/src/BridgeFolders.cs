/*
 * Describes and checks the three folders the bridge works with: receipts, responses, and a state
 * root whose "Procesare" and "Istoric" subfolders are derived from it. FromRoot places the receipt
 * and response folders under one root and uses that root as the state folder. Normalize must run
 * before the folders are trusted, and EnsureCreated creates all five on disk.
 */
using System;
using System.IO;

namespace MinoVio.Core;

public sealed record BridgeFolders(string Receipt, string Response, string State)
{
    /// <summary>
    /// The root itself becomes State, so receipts and responses sit inside State. Normalize allows
    /// that, because it only rejects State lying inside one of them.
    /// </summary>
    public static BridgeFolders FromRoot(string root)
    {
        return new BridgeFolders(Path.Combine(root, "Bonuri"),
            Path.Combine(root, "Raspuns"), root).Normalize();
    }
    /// <summary>
    /// Throws ArgumentException on the first rule broken. A blank path is one such rule.
    /// </summary>
    public BridgeFolders Normalize()
    {
        string Full(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new ArgumentException("Completează folderele de bonuri și răspuns.");
            }
            return RuntimeCompatibility.TrimDirectorySeparator(Path.GetFullPath(path.Trim()));
        }
        var normalized = new BridgeFolders(Full(Receipt), Full(Response), Full(State));
        // Windows paths are compared case-insensitively, so "C:\Bon" and "c:\bon" count as the
        // same folder.
        var comparison = RuntimeCompatibility.IsWindows
            ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        // The added separator keeps "C:\Data2" from counting as inside "C:\Data", while equal
        // paths still count.
        static bool Inside(string path, string parent, StringComparison comparison) =>
            path.Equals(parent, comparison) ||
            path.StartsWith(parent + Path.DirectorySeparatorChar, comparison);
        // For example, "D:\" fails here because it equals its own path root.
        if (normalized.Receipt.Equals(Path.GetPathRoot(normalized.Receipt), comparison))
        {
            throw new ArgumentException(
                "Folderul de bonuri trebuie să fie un subfolder, nu rădăcina discului.");
        }
        if (Inside(normalized.Receipt, normalized.Response, comparison) ||
            Inside(normalized.Response, normalized.Receipt, comparison))
        {
            throw new ArgumentException(
                "Folderele de bonuri și răspuns trebuie să fie separate și să nu fie unul în celălalt.");
        }
        if (Inside(normalized.State, normalized.Receipt, comparison) ||
            Inside(normalized.State, normalized.Response, comparison))
        {
            throw new ArgumentException(
                "Folderul de procesare nu poate fi în folderul de bonuri sau de răspuns.");
        }
        return normalized;
    }
    public string Processing => Path.Combine(State, "Procesare");
    public string History => Path.Combine(State, "Istoric");
    public void EnsureCreated()
    {
        foreach (var folder in new[] { Receipt, Response, State, Processing, History })
        {
            Directory.CreateDirectory(folder);
        }
    }
}
