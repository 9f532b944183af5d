/*
 * Validates an update manifest parsed from JSON, then installs a downloaded executable in place of
 * the game. Parse rejects the manifest unless version, a 64-digit hex SHA-256 and an https URL on
 * one of two hosts pass every check. Install calls Hash first, then checks the file header, and
 * only then touches the game file.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

/// <summary>
/// Update description published on the website.
/// </summary>
internal sealed class Manifest
{
    public string version { get; set; }
    public string url { get; set; }
    public string sha256 { get; set; }

    public static Manifest Parse(string json)
    {
        Manifest manifest = new JavaScriptSerializer().Deserialize<Manifest>(json);

        Uri uri;
        // The && order matters: the null check guards the version access, and TryCreate must
        // succeed before uri is read.
        bool valid = manifest != null
            && !string.IsNullOrWhiteSpace(manifest.version)
            && manifest.version.Length <= 64
            && manifest.sha256 != null
            && Regex.IsMatch(manifest.sha256, @"\A[0-9a-fA-F]{64}\z")
            && Uri.TryCreate(manifest.url, UriKind.Absolute, out uri)
            && uri.Scheme == "https"
            && (uri.Host == "updates.example" || uri.Host == "www.updates.example")
            && string.IsNullOrEmpty(uri.UserInfo);

        if (!valid)
            throw new InvalidDataException("Neplatný update.json na webu.");

        return manifest;
    }
}

internal static class UpdateFiles
{
    public static string Hash(string path)
    {
        using (FileStream stream = File.OpenRead(path))
        using (SHA256 sha = SHA256.Create())
        {
            byte[] digest = sha.ComputeHash(stream);
            // BitConverter yields "AB-CD-…", so stripping dashes gives 64 lowercase hex characters
            // for the 32-byte digest.
            return BitConverter.ToString(digest).Replace("-", "").ToLowerInvariant();
        }
    }

    public static void Install(string temporary, string game, string expectedHash)
    {
        if (!string.Equals(Hash(temporary), expectedHash, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Kontrolní součet nesouhlasí. Původní hra zůstala zachovaná.");

        // The downloaded file must start with the "MZ" executable header.
        using (FileStream stream = File.OpenRead(temporary))
        {
            if (stream.ReadByte() != 'M' || stream.ReadByte() != 'Z')
                throw new InvalidDataException("Stažený soubor není Windows EXE.");
        }

        if (File.Exists(game))
        {
            // A null backup name means the previous game file is not kept.
            File.Replace(temporary, game, null);
            return;
        }

        // Used only when no game file exists yet.
        File.Move(temporary, game);
    }
}
