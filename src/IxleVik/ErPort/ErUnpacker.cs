using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace IxleVik.ErPort
{
    /// <summary>Reads the few game files the build needs out of the install: the regulation, the
    /// player's animation binders from the Data archives, and the sound banks with the loose
    /// recordings they play from the sound archive.</summary>
    public static class ErUnpacker
    {
        private static readonly string[] DataArchives = { "Data0", "Data1", "Data2", "Data3" };

        /// <summary>
        /// The player's animation binders: the main one, and the parts the game splits its
        /// animation groups into. Names the install hasn't got are passed over.
        /// </summary>
        private static IEnumerable<string> Binders()
        {
            yield return "chr/c0000.anibnd.dcx";
            for (int g = 0; g < 10; g++) yield return $"chr/c0000_a{g}x.anibnd.dcx";
            for (int g = 0; g < 100; g++)
                foreach (string part in new[] { "lo", "md", "hi" })
                    yield return $"chr/c0000_a{g:00}_{part}.anibnd.dcx";
        }

        /// <summary>The files keyed by their path in the archives, without the leading slash:
        /// "regulation.bin", "chr/…anibnd.dcx", "sd/enus/cs_main.bnk", "sd/wem/NN/id.wem".</summary>
        public static Dictionary<string, byte[]> Unpack(string gameDir, Action<string> log)
        {
            var files = new Dictionary<string, byte[]> { ["regulation.bin"] = File.ReadAllBytes(Path.Combine(gameDir, "regulation.bin")) };
            // The keys are looked for once, and only when an index turns out to be encrypted.
            var keys = new Lazy<List<RSAParameters>>(() => ErArchives.Keys(Path.Combine(gameDir, "eldenring.exe")));
            var data = DataArchives.Where(n => File.Exists(Path.Combine(gameDir, n + ".bhd")))
                .Select(n => new ErArchives.Archive(Path.Combine(gameDir, n + ".bhd"), n, () => keys.Value)).ToList();
            foreach (string name in Binders())
                foreach (var archive in data)
                    if (archive.Read(name) is byte[] b) { files[name] = b; break; }
            int binders = files.Count - 1;
            string sdIndex = Path.Combine(gameDir, "sd", "sd.bhd");
            if (File.Exists(sdIndex))
            {
                var sd = new ErArchives.Archive(sdIndex, "sd", () => keys.Value);
                foreach (var kv in ErSoundBake.SoundBanks)
                    if (sd.Read(kv.Key) is byte[] bank) files[kv.Value] = bank;
                // A bank's sounds can play recordings it doesn't carry; those are loose files,
                // in a folder named for the id's first two digits.
                var streamed = ErSoundBake.SoundBanks.Values.Where(files.ContainsKey)
                    .SelectMany(n => new ErWwise(files[n]).Streamed).Distinct().ToList();
                foreach (uint id in streamed)
                {
                    string wem = $"wem/{id.ToString().Substring(0, 2)}/{id}.wem";
                    if (sd.Read(wem) is byte[] b) files["sd/" + wem] = b;
                }
            }
            log?.Invoke($"game files: {binders} animation binders from {data.Count} archives, {files.Count - 1 - binders} sound files");
            return files;
        }
    }
}
