/*
 * Tests Program.VerifySums, a non-public static method of the installer, by reflection on
 * throwaway kit folders. MakeKit builds a folder with two files and a SHA256SUMS that lists their
 * hashes, one in " *name" form and one with two spaces and a subfolder path, plus a blank line and
 * a "#" line. Each test damages a fresh kit and checks which exception Verify hands back. Dispose
 * deletes every folder MakeKit recorded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Xunit;

/// <summary>
/// Проверка комплекта по SHA256SUMS (Program.VerifySums) на папках, которые делает сам тест.
/// </summary>
public class VerifySumsTests : IDisposable
{
    /// <summary>
    /// Because GetType is passed true, it throws when Program is missing instead of returning null.
    /// </summary>
    private static readonly MethodInfo VerifySums = Assembly.Load("TSDExpertConnectSetup").GetType("Program", true)
        .GetMethod("VerifySums", BindingFlags.NonPublic | BindingFlags.Static);

    private readonly List<string> kits = new List<string>();

    public void Dispose()
    {
        foreach (string root in kits)
        {
            Directory.Delete(root, true);
        }
    }

    private string MakeKit()
    {
        string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        // The folder is recorded before anything is written, so Dispose still removes a folder
        // whose setup failed halfway.
        kits.Add(root);
        Directory.CreateDirectory(Path.Combine(root, "sub"));
        File.WriteAllText(Path.Combine(root, "a.txt"), "первый");
        File.WriteAllText(Path.Combine(root, "sub", "b.txt"), "второй");
        File.WriteAllLines(Path.Combine(root, "SHA256SUMS"), new string[]
        {
            Hash(root, "a.txt") + " *a.txt",
            "",
            "# короткая",
            Hash(root, "sub/b.txt") + "  sub/b.txt",
        }, Encoding.UTF8);
        return root;
    }

    private static string Hash(string root, string rel)
    {
        using (SHA256 sha = SHA256.Create())
        {
            // BitConverter gives pairs such as "A1-B2", so removing the dashes leaves 64 uppercase
            // hex characters.
            return BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(Path.Combine(root, rel)))).Replace("-", "");
        }
    }

    private static Exception Verify(string root)
    {
        try
        {
            VerifySums.Invoke(null, new object[] { root });
            return null;
        }
        catch (TargetInvocationException ex)
        {
            // Invoke wraps whatever VerifySums throws, so the inner exception is the one the
            // method itself raised; a null return means the kit passed.
            return ex.InnerException;
        }
    }

    [Fact]
    public void AcceptsMatchingKitSkippingBlankAndShortLines()
    {
        Assert.Null(Verify(MakeKit()));
    }

    [Fact]
    public void RefusesDamagedKitNamingTheFile()
    {
        string changed = MakeKit();
        File.AppendAllText(Path.Combine(changed, "sub", "b.txt"), "!");
        Exception ex = Verify(changed);
        Assert.IsType<InvalidOperationException>(ex);
        Assert.Contains("b.txt", ex.Message);

        string missing = MakeKit();
        File.Delete(Path.Combine(missing, "a.txt"));
        ex = Verify(missing);
        Assert.IsType<FileNotFoundException>(ex);
        Assert.Contains("a.txt", ex.Message);

        string noSums = MakeKit();
        File.Delete(Path.Combine(noSums, "SHA256SUMS"));
        Assert.IsType<FileNotFoundException>(Verify(noSums));
    }
}
