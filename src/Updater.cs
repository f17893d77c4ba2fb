using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ProtocolRiftLauncher
{
    // One file of a published version: its path with '/', size and SHA-256 (hex).
    [DataContract]
    public class ManifestFile
    {
        [DataMember(Name = "path")]   public string Path;
        [DataMember(Name = "size")]   public long   Size;
        [DataMember(Name = "sha256")] public string Sha256;
    }

    // A published version of a game, as manifest.json lists it.
    [DataContract]
    public class Manifest
    {
        [DataMember(Name = "version")] public string Version;
        [DataMember(Name = "files")]   public List<ManifestFile> Files;
    }

    // Brings a game folder to a published manifest, downloading from the game's BaseUrl.
    public class Updater
    {
        /// <summary>
        /// The public half of the key the manifests are signed with (--keygen, then --publish with
        /// the private half). A manifest signed with any other key is refused.
        /// </summary>
        internal static string PublicKey =
            "<RSAKeyValue><Modulus>j15g9kgVSav2ZsI0UXawdn+D/PrBRLwa61SDL/pZqUxW5X+svdlwNIuLRVVJUU7Bns/jUiPydSAT9hQL20DC9HJ6SmiA56bVT2A+EwOI9eyf9NSmSsl/xJmbJOd5gAMtfAxscqRwb/vfQVZH1cAZX0OAjFK72+s1EfdtAP232Hdo9pxk/cQ3UiwjeVy0t47ZKIOpXbxC0HY/2MkvQODyXhy2M8C2NyCdtGVNFORTwSG9Z76FyU4rHXZv5yaoqIESsFC2JGOAQ5TH2AfGIUfIElTpxEC0PkJvINGXu84UO1Udk0Cn4xeDqsJFPHP/y8VmOZa+gKrEWF2Vss+tkLj+NQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        /// <summary>
        /// The timeout covers a request until its headers arrive; a download's body then takes as
        /// long as it needs.
        /// </summary>
        static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        readonly string Dir, BaseUrl;
        public Action<string> Status = _ => { };
        public Action<long, long> Progress = (_, __) => { };   // bytes done, bytes to download

        // What is installed: written last by Update, so an interrupted update resumes.
        string InstalledManifest => Path.Combine(Dir, ".installed.json");

        public Updater(string Dir, string BaseUrl)
        {
            this.Dir = Dir;
            this.BaseUrl = BaseUrl;
        }

        public static async Task<Manifest> FetchManifest(string BaseUrl)
        {
            byte[] Json = await Http.GetByteArrayAsync(BaseUrl + "manifest.json");
            byte[] Signature = Convert.FromBase64String((await Http.GetStringAsync(BaseUrl + "manifest.sig")).Trim());
            using (var Rsa = new RSACryptoServiceProvider())
            {
                Rsa.FromXmlString(PublicKey);
                if (!Rsa.VerifyData(Json, "SHA256", Signature)) throw new InvalidDataException("manifest signature does not match");
            }
            return Account.Parse<Manifest>(Encoding.UTF8.GetString(Json));
        }

        internal static string Hash(string FileName)
        {
            using (var Sha = SHA256.Create())
            using (FileStream In = File.OpenRead(FileName))
                return Hex(Sha.ComputeHash(In));
        }

        static string Hex(byte[] Bytes) => BitConverter.ToString(Bytes).Replace("-", "").ToLowerInvariant();

        string Local(string Rel) => Path.Combine(Dir, Rel.Replace('/', Path.DirectorySeparatorChar));

        Manifest ReadInstalled()
        {
            try { return Account.Parse<Manifest>(File.ReadAllText(InstalledManifest)); }
            catch { return null; }
        }

        public string Installed() => ReadInstalled()?.Version;

        public bool UpToDate(Manifest M) => Installed() == M.Version;

        public async Task Update(Manifest M, bool Verify, CancellationToken Cancel)
        {
            Directory.CreateDirectory(Dir);
            List<ManifestFile> OldFiles = ReadInstalled()?.Files ?? new List<ManifestFile>();
            var Listed = new HashSet<(string, long, string)>(OldFiles.Select(F => (F.Path, F.Size, F.Sha256)));
            Status(Loc.T("StatusVerifying"));
            var Todo = new List<ManifestFile>();
            foreach (ManifestFile F in M.Files)
            {
                var Info = new FileInfo(Local(F.Path));
                // Without verify, a file the installed manifest lists unchanged is trusted; any
                // other file of the right size is hashed.
                bool Good = Info.Exists && Info.Length == F.Size
                    && (!Verify && Listed.Contains((F.Path, F.Size, F.Sha256)) || await Task.Run(() => Hash(Info.FullName)) == F.Sha256);
                if (!Good) Todo.Add(F);
                Cancel.ThrowIfCancellationRequested();
            }

            long Total = Todo.Sum(F => F.Size), Done = 0;
            Progress(0, Total);
            byte[] Buffer = new byte[81920];
            foreach (ManifestFile F in Todo)
            {
                Status(Loc.F("StatusDownloading", F.Path));
                string Target = Local(F.Path), Part = Target + ".part";
                Directory.CreateDirectory(Path.GetDirectoryName(Target));
                using (var Sha = SHA256.Create())
                {
                    using (HttpResponseMessage R = await Http.GetAsync(BaseUrl + "files/" + Uri.EscapeUriString(F.Path), HttpCompletionOption.ResponseHeadersRead, Cancel))
                    using (Stream In = await R.EnsureSuccessStatusCode().Content.ReadAsStreamAsync())
                    using (FileStream Out = File.Create(Part))
                    {
                        var Clock = Stopwatch.StartNew();
                        long Got = 0;
                        int N;
                        while ((N = await In.ReadAsync(Buffer, 0, Buffer.Length, Cancel)) > 0)
                        {
                            await Out.WriteAsync(Buffer, 0, N, Cancel);
                            Sha.TransformBlock(Buffer, 0, N, null, 0);
                            Got += N;
                            Done += N;
                            Progress(Done, Total);
                            // The limit is read per chunk, so a change in Settings applies at once.
                            int Limit = Settings.Current.DownloadLimitMBps;
                            TimeSpan Ahead = Limit > 0 ? TimeSpan.FromSeconds((double)Got / (Limit << 20)) - Clock.Elapsed : TimeSpan.Zero;
                            if (Ahead > TimeSpan.Zero) await Task.Delay(Ahead, Cancel);
                            Cancel.ThrowIfCancellationRequested();
                        }
                    }
                    Sha.TransformFinalBlock(Buffer, 0, 0);
                    if (Hex(Sha.Hash) != F.Sha256)
                    {
                        File.Delete(Part);
                        throw new InvalidDataException(F.Path + ": downloaded file does not match the manifest");
                    }
                }
                File.Delete(Target);
                File.Move(Part, Target);
            }

            // Files of the previous version that this one no longer has.
            var Keep = new HashSet<string>(M.Files.Select(F => F.Path));
            foreach (ManifestFile F in OldFiles)
                if (!Keep.Contains(F.Path)) File.Delete(Local(F.Path));
            RemoveEmptyFolders(Dir);
            File.WriteAllText(InstalledManifest, Account.Json(M));
        }

        // Deletes the files the installed manifest lists, the manifest, then folders left empty.
        public void Uninstall()
        {
            Manifest Old = ReadInstalled();
            if (Old == null) return;
            foreach (ManifestFile F in Old.Files)
                if (File.Exists(Local(F.Path))) File.Delete(Local(F.Path));
            File.Delete(InstalledManifest);
            RemoveEmptyFolders(Dir);
        }

        static void RemoveEmptyFolders(string Folder)
        {
            foreach (string Sub in Directory.GetDirectories(Folder)) RemoveEmptyFolders(Sub);
            if (!Directory.EnumerateFileSystemEntries(Folder).Any()) Directory.Delete(Folder);
        }
    }
}
