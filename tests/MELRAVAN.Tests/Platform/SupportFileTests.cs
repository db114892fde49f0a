using System.IO.Compression;
using System.Reflection;
using MELRAVAN.Avalonia.Platform;
using SupportDesk;
using Xunit;

namespace MELRAVAN.Tests.Platform;

// The support file as the app seals it (its zip and encryption steps, without the save dialog),
// opened by the support desk stand-in with the private half of the stand-in support key.
public class SupportFileTests
{
    [Fact]
    public void SealedSupportFile_OpensWithTheDeskKeyIntoAZipOfTheLogs()
    {
        var dir = Directory.CreateTempSubdirectory("sf-test");
        try
        {
            var logs = Directory.CreateDirectory(Path.Combine(dir.FullName, "log"));
            // Incompressible and over 1 MiB, so the .sf holds a full record and a shorter last one.
            var content = new byte[1536 * 1024];
            Random.Shared.NextBytes(content);
            File.WriteAllBytes(Path.Combine(logs.FullName, "App.log"), content);
            string zip = Path.Combine(dir.FullName, "a.zip"), sf = Path.Combine(dir.FullName, "a.sf"), opened = Path.Combine(dir.FullName, "b.zip");

            Private("CreateFilteredZip").Invoke(null, [logs.FullName, zip]);
            Private("EncryptFile").Invoke(null, [zip, sf]);
            SupportFile.Open(sf, opened, SupportFile.ReadKey(Path.Combine(AppContext.BaseDirectory, "support-desk.key")));

            Assert.True(new FileInfo(sf).Length > 1024 * 1024 + 48);
            using var archive = ZipFile.OpenRead(opened);
            using var entry = new MemoryStream();
            archive.GetEntry("App.log")!.Open().CopyTo(entry);
            Assert.Equal(content, entry.ToArray());
        }
        finally
        {
            dir.Delete(true);
        }
    }

    private static MethodInfo Private(string name) =>
        typeof(LinuxSupportFileService).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static)!;
}
