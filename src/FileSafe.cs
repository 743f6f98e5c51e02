using System;
using System.IO;

namespace TelvoMex {
    /// <summary>
    /// Half-finished writes are how readers end up with a zero-byte file and no idea
    /// why opening it fails later. Write next to the target, then swap it into place.
    /// </summary>
    static class FileSafe {
        public static string TempNear(string target) {
            string dir = Path.GetDirectoryName(target);
            return Path.Combine(dir, "~telvomex-" + Path.GetFileNameWithoutExtension(Path.GetRandomFileName()) + ".tmp");
        }

        /// <summary>
        /// Swap a finished temp file into place without ever leaving the visible file
        /// empty, locked or half-written. Prefer replacing so ACLs, ownership and file
        /// IDs stay intact; fall back to a recoverable rename swap.
        /// </summary>
        public static void Replace(string tmp, string target) {
            if (!File.Exists(target)) { File.Move(tmp, target); return; }
            string backup = TempNear(target);
            try {
                File.Replace(tmp, target, backup, ignoreMetadataErrors: true);
                TryDelete(backup);
                return;
            } catch (PlatformNotSupportedException) {
            } catch (IOException) {
            } catch (UnauthorizedAccessException) { }
            if (!File.Exists(target) && File.Exists(backup)) File.Move(backup, target);
            if (File.Exists(tmp)) {
                TryDelete(backup);
                File.Move(target, backup);
                try { File.Move(tmp, target); } catch { try { File.Move(backup, target); } catch { } throw; }
                try { File.Delete(backup); } catch { }
            } else if (File.Exists(target)) TryDelete(backup);
            else throw new IOException("The new file disappeared while saving.");
        }

        public static void TryDelete(string path) {
            try { if (path != null && File.Exists(path)) File.Delete(path); } catch { }
        }
    }
}
