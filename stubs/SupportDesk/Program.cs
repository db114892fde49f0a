// Stand-in for the support desk that reads the app's support files, not the maker's code: it
// opens a .sf with the private half of this project's stand-in support key (support-desk.key,
// base64; its public half is LinuxSupportFileService.RecipientPublicKey) and writes the zip.
//   dotnet run --project stubs/SupportDesk -- FILE.sf [OUT.zip]
// OUT.zip defaults to FILE.zip.
using Sodium;
using SupportDesk;

if (args.Length < 1)
{
    Console.Error.WriteLine("usage: support-desk-stand-in FILE.sf [OUT.zip]");
    return 2;
}
var zip = args.Length > 1 ? args[1] : Path.ChangeExtension(args[0], ".zip");
SupportFile.Open(args[0], zip, SupportFile.ReadKey(Path.Combine(AppContext.BaseDirectory, "support-desk.key")));
Console.WriteLine($"{args[0]} -> {zip}");
return 0;

namespace SupportDesk
{
    public static class SupportFile
    {
        // The app seals its zip in 1 MiB chunks, each a sealed box (48 bytes longer than its
        // plaintext), written one after another; the last is shorter.
        const int RecordLength = 1024 * 1024 + 48;

        public static byte[] ReadKey(string path) => Convert.FromBase64String(File.ReadAllText(path).Trim());

        public static void Open(string sfPath, string zipPath, byte[] privateKey)
        {
            SodiumCore.Init();
            var keys = PublicKeyBox.GenerateKeyPair(privateKey);
            using var input = File.OpenRead(sfPath);
            using var output = File.Create(zipPath);
            var record = new byte[RecordLength];
            int read;
            while ((read = input.ReadAtLeast(record, record.Length, throwOnEndOfStream: false)) > 0)
            {
                var plain = SealedPublicKeyBox.Open(record.AsSpan(0, read).ToArray(), keys.PrivateKey, keys.PublicKey);
                output.Write(plain, 0, plain.Length);
            }
        }
    }
}
