/*
 * Stores Resolver state per model in a folder named by the SHA-256 hex of the model identity. The
 * folder holds imported BCF archives, each named by the SHA-256 of its own bytes, plus session.xml
 * with the serialized ResolverSession. Import copies the source to a temporary file and validates
 * it by loading. It then moves the copy to its content name. LoadPackage re-hashes the stored copy
 * before loading it. Load and Save both validate the session's Archive name, and Save writes
 * through a temporary file before replacing session.xml.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;

namespace VALVINO.Resolver {
  public sealed class ResolverSavedStatus { public string Topic, Value; }
  public sealed class ResolverSavedCandidate {
    public string Key, Id, UniqueId, Model, Category, FamilyType;
  }
  public sealed class ResolverSavedMatch {
    public string Key, Status, Method;
    public List<ResolverSavedCandidate> Candidates = new List<ResolverSavedCandidate>();
  }
  public sealed class ResolverSession {
    /// <summary>
    /// Load rejects any session whose Schema is not 1.
    /// </summary>
    public int Schema = 1;
    public string Archive, FileName, Stamp, Topic;
    public int View;
    public bool RecognitionComplete;
    public List<ResolverSavedStatus> Statuses = new List<ResolverSavedStatus>();
    public List<ResolverSavedMatch> Matches = new List<ResolverSavedMatch>();
  }
  sealed class ResolverSessionStore {
    readonly string folder;
    static readonly XmlSerializer Serializer = new XmlSerializer(typeof(ResolverSession));
    public ResolverSessionStore(string root, string modelIdentity) {
      folder = Path.Combine(root, Hash(modelIdentity));
    }
    static string Hash(string value) {
      using (SHA256 sha = SHA256.Create()) return Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(value)));
    }
    static string Hex(byte[] value) { return BitConverter.ToString(value).Replace("-", "").ToLowerInvariant(); }
    public string ArchivePath(string name) {
      // Accepts only 64 lowercase hex characters plus ".bcfzip" (64 + 7 = 71). The combined path
      // is therefore always a direct child of the folder; anything else throws.
      if (string.IsNullOrEmpty(name) || name.Length != 71 || !name.EndsWith(".bcfzip", StringComparison.Ordinal) || name.Substring(0, 64).Any(c => !"0123456789abcdef".Contains(c))) throw new InvalidDataException("Archivio della sessione Resolver non valido.");
      return Path.Combine(folder, name);
    }
    public BcfPackage Import(string source, CancellationToken token) {
      Directory.CreateDirectory(folder);
      string temporary = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".tmp");
      try {
        using (FileStream input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read))
        using (FileStream output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
          // The size limit is checked before any byte is copied.
          if (input.Length > 512L * 1024L * 1024L) throw new InvalidDataException("Archivio BCF oltre 512 MB.");
          byte[] buffer = new byte[81920]; int read;
          // Cancellation is checked after each 80 KB chunk.
          while ((read = input.Read(buffer, 0, buffer.Length)) > 0) { token.ThrowIfCancellationRequested(); output.Write(buffer, 0, read); }
        }
        // Loading the temporary copy first makes an unreadable archive throw before it gets a
        // content name; the result is discarded.
        BcfPackage.Load(temporary, token);
        string hash; using (SHA256 sha = SHA256.Create()) using (FileStream stream = File.OpenRead(temporary)) hash = Hex(sha.ComputeHash(stream));
        string destination = ArchivePath(hash + ".bcfzip"); token.ThrowIfCancellationRequested();
        // If identical content is already stored, the existing copy is kept and the finally block
        // deletes the temporary one.
        if (!File.Exists(destination)) File.Move(temporary, destination);
        var package = BcfPackage.Load(destination, token); package.DisplayName = Path.GetFileName(source); return package;
      }
      finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
    public ResolverSession Load() {
      string file = Path.Combine(folder, "session.xml");
      if (!File.Exists(file)) return null;
      // DTDs are prohibited, no external resolver is used, and the document is capped at 64M
      // characters.
      using (XmlReader reader = XmlReader.Create(file, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 64L * 1024L * 1024L })) {
        var state = (ResolverSession)Serializer.Deserialize(reader);
        if (state.Schema != 1) throw new InvalidDataException("Versione sessione Resolver non supportata.");
        ArchivePath(state.Archive); return state;
      }
    }
    public BcfPackage LoadPackage(ResolverSession state, CancellationToken token) {
      string path = ArchivePath(state.Archive);
      // A stored copy whose bytes no longer hash to its name is refused.
      using (SHA256 sha = SHA256.Create()) using (FileStream stream = File.OpenRead(path)) if (Hex(sha.ComputeHash(stream)) + ".bcfzip" != state.Archive) throw new InvalidDataException("La copia BCF salvata e' stata modificata.");
      var package = BcfPackage.Load(path, token); package.DisplayName = state.FileName; return package;
    }
    public void Save(ResolverSession state) {
      ArchivePath(state.Archive); Directory.CreateDirectory(folder);
      string file = Path.Combine(folder, "session.xml"), temporary = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".tmp");
      try {
        // Flushing to disk before the swap means a failed serialization leaves the previous
        // session.xml untouched.
        using (FileStream stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { Serializer.Serialize(stream, state); stream.Flush(true); }
        if (File.Exists(file)) File.Replace(temporary, file, null); else File.Move(temporary, file);
      } finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
  }
}
