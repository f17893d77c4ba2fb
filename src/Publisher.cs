using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ProtocolRiftLauncher
{
    // Build tool: makes the signing key and publishes a build folder as the CDN serves it.
    public static class Publisher
    {
        // Writes a new private key to the path and prints the public key for Updater.PublicKey.
        public static void KeyGen(string PrivateXml)
        {
            using (var Rsa = new RSACryptoServiceProvider(2048))
            {
                File.WriteAllText(PrivateXml, Rsa.ToXmlString(true));
                Console.WriteLine(Rsa.ToXmlString(false));
            }
        }

        // Out gets files/<path> for every file of the build, manifest.json, manifest.sig and,
        // when given, notes.txt.
        public static void Run(string Build, string Out, string Version, string PrivateXml, string Notes)
        {
            string Root = Path.GetFullPath(Build).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var M = new Manifest { Version = Version, Files = new List<ManifestFile>() };
            foreach (string F in Directory.GetFiles(Root, "*", SearchOption.AllDirectories).OrderBy(F => F, StringComparer.Ordinal))
            {
                string Rel = F.Substring(Root.Length + 1).Replace('\\', '/');
                string Target = Path.Combine(Out, "files", Rel);
                Directory.CreateDirectory(Path.GetDirectoryName(Target));
                File.Copy(F, Target, true);
                M.Files.Add(new ManifestFile { Path = Rel, Size = new FileInfo(F).Length, Sha256 = Updater.Hash(F) });
            }
            byte[] Json = Encoding.UTF8.GetBytes(Account.Json(M));
            File.WriteAllBytes(Path.Combine(Out, "manifest.json"), Json);
            using (var Rsa = new RSACryptoServiceProvider())
            {
                Rsa.FromXmlString(File.ReadAllText(PrivateXml));
                File.WriteAllText(Path.Combine(Out, "manifest.sig"), Convert.ToBase64String(Rsa.SignData(Json, "SHA256")));
            }
            if (Notes != null) File.Copy(Notes, Path.Combine(Out, "notes.txt"), true);
            Console.WriteLine($"published {Version}: {M.Files.Count} files, {M.Files.Sum(F => F.Size)} bytes in {Out}");
        }
    }
}
