/*
 * Unpacks a zip resource embedded in the executable into a per-version folder under the common
 * application data directory, checks the extracted files against the SHA-256 list inside it, then
 * runs a PowerShell script from that folder and returns the script's exit code. Main drives the
 * whole sequence. VerifySums must run after extraction because it reads the list and the files
 * from disk. Any exception along the way is shown in a message box and becomes exit code 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

/// <summary>
/// Тонкий запуск-обёртка внутри установщика. Разворачивает внутренний комплект
/// (ресурс kit.zip) в постоянную папку в ProgramData, сверяет контрольные суммы
/// и запускает из комплекта tsd_connect.ps1.
/// </summary>
internal static class Program
{
    private const string Title = "TSD Expert — подключение к облаку";

    [STAThread]
    private static int Main(string[] args)
    {
        try
        {
            string version = typeof(Program).Assembly.GetName().Version.ToString(3);
            string root = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "TSD Expert", "Setup", version);
            // Removing an existing folder first means files from an earlier run of the same
            // version do not carry over into this one.
            if (Directory.Exists(root))
            {
                Directory.Delete(root, true);
            }
            Directory.CreateDirectory(root);

            // Разворачиваем комплект в постоянную папку.
            using (Stream stream = typeof(Program).Assembly.GetManifestResourceStream("kit.zip"))
            {
                if (stream == null)
                {
                    throw new InvalidOperationException("Внутри установщика нет комплекта (kit.zip). Скачайте установщик заново.");
                }
                using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Read))
                {
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        // Zip entry names use forward slashes. GetFullPath resolves any ..
                        // segments, so the next line checks the real destination.
                        string target = Path.GetFullPath(Path.Combine(root, entry.FullName.Replace('/', Path.DirectorySeparatorChar)));
                        if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                        {
                            throw new InvalidOperationException("Недопустимый путь в комплекте: " + entry.FullName);
                        }
                        // Names ending in a slash are directory entries with no data to extract.
                        if (entry.FullName.EndsWith("/"))
                        {
                            Directory.CreateDirectory(target);
                        }
                        else
                        {
                            // The parent directory is created for every file, because an archive
                            // need not list directory entries before the files inside them.
                            Directory.CreateDirectory(Path.GetDirectoryName(target));
                            entry.ExtractToFile(target, true);
                        }
                    }
                }
            }

            // This runs only after every entry has been written, since it reads SHA256SUMS and the
            // listed files from the extracted folder.
            VerifySums(root);

            string script = Path.Combine(root, "tsd_connect.ps1");
            if (!File.Exists(script))
            {
                throw new FileNotFoundException("В комплекте нет tsd_connect.ps1", script);
            }

            string shell = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                @"System32\WindowsPowerShell\v1.0\powershell.exe");
            StringBuilder tail = new StringBuilder("-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -STA -File \"" + script + "\"");
            foreach (string arg in args)
            {
                // An argument containing a space or a quote is wrapped in quotes, with inner
                // quotes backslash-escaped: a b"c becomes "a b\"c". Other arguments pass through
                // unchanged.
                tail.Append(' ').Append(arg.IndexOf(' ') >= 0 || arg.IndexOf('"') >= 0 ? "\"" + arg.Replace("\"", "\\\"") + "\"" : arg);
            }
            ProcessStartInfo psi = new ProcessStartInfo(shell, tail.ToString());
            psi.UseShellExecute = false;
            psi.WorkingDirectory = root;
            psi.CreateNoWindow = true;
            using (Process process = Process.Start(psi))
            {
                // Blocking until the script ends lets its exit code become this process's exit
                // code.
                process.WaitForExit();
                return process.ExitCode;
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show("Установщик не смог запуститься:\n\n" + ex.Message, Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }

    /// <summary>
    /// Сверяет SHA256 каждого файла комплекта с записью из SHA256SUMS.
    /// </summary>
    private static void VerifySums(string root)
    {
        string sumsPath = Path.Combine(root, "SHA256SUMS");
        if (!File.Exists(sumsPath))
        {
            throw new FileNotFoundException("В комплекте нет SHA256SUMS", sumsPath);
        }
        string[] lines = File.ReadAllLines(sumsPath, Encoding.UTF8);
        foreach (string line in lines)
        {
            string entry = line.Trim();
            if (entry.Length < 66)
            {
                continue; // 64 hex плюс пробел плюс имя файла, короткие и пустые строки пропускаются
            }
            string expected = entry.Substring(0, 64);
            // Everything after the 64 hex digits is the file name. The '*' that marks binary mode
            // is stripped, so "<hash> *lib/x.dll" gives lib\x.dll on Windows.
            string rel = entry.Substring(64).Trim().TrimStart('*', ' ').Replace('/', Path.DirectorySeparatorChar);
            string full = Path.Combine(root, rel);
            // A listed file that is missing from the folder fails the whole check.
            if (!File.Exists(full))
            {
                throw new FileNotFoundException("В комплекте нет файла " + rel);
            }
            using (SHA256 sha = SHA256.Create())
            using (FileStream stream = File.OpenRead(full))
            {
                // BitConverter produces dash-separated uppercase pairs, so the dashes are removed.
                // Because the comparison ignores case, uppercase hashes in the list also match.
                string actual = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                if (!string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException("Файл " + rel + " повреждён (не совпала контрольная сумма). Скачайте установщик заново.");
                }
            }
        }
    }
}
