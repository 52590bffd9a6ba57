/*
 * Unpacks a zip embedded as a manifest resource into a per-user folder named by the release
 * constant plus a hash prefix of the zip, then runs the PowerShell script inside it and waits for
 * it to finish. Main hashes and rewinds the resource stream, and ExtractRelease stages the files
 * in a uniquely named folder, moving it into place only when the startup script is present. Any
 * failure yields exit code 1, with a message box unless the lone argument --verify was given.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows.Forms;

internal static class KongConnectLauncher
{
    private const string Release = "KongConnect-v0.12.3";

    [STAThread]
    private static int Main(string[] args)
    {
        // Verification applies only when --verify is the single argument; any other argument list
        // runs the script.
        bool verifyOnly = args.Length == 1 && args[0] == "--verify";
        try
        {
            using (Stream payload = Assembly.GetExecutingAssembly().GetManifestResourceStream("KongConnect.zip"))
            {
                if (payload == null) throw new InvalidOperationException("The application files are missing.");
                string version;
                // Takes the first 16 hex characters of the payload's SHA-256, so bytes 3F-0A-…
                // become "3F0A…", and a changed zip gets its own folder.
                using (SHA256 hash = SHA256.Create()) version = BitConverter.ToString(hash.ComputeHash(payload)).Replace("-", "").Substring(0, 16);
                // Hashing reads the stream to its end, so it is rewound for ZipArchive.
                payload.Position = 0;
                string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "KongConnect", "Releases");
                Directory.CreateDirectory(root);
                string target = Path.Combine(root, Release + "-" + version);
                ExtractRelease(payload, target);
                string script = Path.Combine(target, "KongConnect.ps1");
                if (!File.Exists(script)) throw new FileNotFoundException("Kong Connect could not locate its startup script.");
                // Verification still extracts, so it exercises the resource, the archive layout
                // and the script check.
                if (verifyOnly) return 0;
                string powershell = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell\\v1.0\\powershell.exe");
                using (Process process = Process.Start(new ProcessStartInfo {
                    FileName = powershell,
                    Arguments = "-NoProfile -STA -ExecutionPolicy Bypass -File \"" + script + "\"",
                    WorkingDirectory = target,
                    UseShellExecute = false,
                    CreateNoWindow = true
                }))
                {
                    if (process == null) throw new InvalidOperationException("Kong Connect did not start.");
                    // The launcher blocks until the script ends and turns a nonzero exit code into
                    // an error.
                    process.WaitForExit();
                    if (process.ExitCode != 0) throw new InvalidOperationException("Kong Connect exited with code " + process.ExitCode + ".");
                }
            }
            return 0;
        }
        catch (Exception error)
        {
            if (!verifyOnly) MessageBox.Show(error.Message, "Kong Connect", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }

    private static void ExtractRelease(Stream payload, string target)
    {
        // An existing target is reused without checking its contents.
        if (Directory.Exists(target)) return;
        // The GUID suffix keeps concurrent launches from sharing a staging folder.
        string staging = target + ".staging-" + Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(staging);
        try
        {
            using (ZipArchive archive = new ZipArchive(payload, ZipArchiveMode.Read, true))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    string prefix = Release + "/";
                    // Every entry must sit under a top folder named after the release.
                    if (!entry.FullName.StartsWith(prefix, StringComparison.Ordinal)) throw new InvalidDataException("Unexpected release path.");
                    string name = entry.FullName.Substring(prefix.Length);
                    if (string.IsNullOrEmpty(name) || name == "." || name == "..") throw new InvalidDataException("Unexpected release file.");
                    // Rejecting separators and invalid characters keeps each file directly inside
                    // staging, and CreateNew fails on duplicate names.
                    if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.Contains("/") || name.Contains("\\")) throw new InvalidDataException("Unexpected nested release file.");
                    using (Stream input = entry.Open()) using (FileStream output = new FileStream(Path.Combine(staging, name), FileMode.CreateNew)) input.CopyTo(output);
                }
            }
            if (!File.Exists(Path.Combine(staging, "KongConnect.ps1"))) throw new InvalidDataException("The release is missing its startup script.");
            // If another launch moved its copy in first, the IOException is ignored because the
            // target now exists.
            try { Directory.Move(staging, target); }
            catch (IOException) { if (!Directory.Exists(target)) throw; }
        }
        finally
        {
            // Removes leftovers after a failure or a lost race; after a successful move, staging
            // no longer exists.
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
        }
    }
}
