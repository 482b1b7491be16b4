// Stand-in for Godot 3's C# API (GodotSharp 3.x): ProjectSettings (res:// and user:// folders), File, Directory.
// A stand-in, not an engine: files are plain files of the machine. res:// is the folder
// ProjectSettings.ResPath (the start points it at src/), user:// is ProjectSettings.UserPath (by default
// the per-user folder Godot 3 uses: <local app data>/godot/app_userdata/<project name>).
// Results are Godot's Error codes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Godot {
	public static class ProjectSettings {
		private static string resPath;
		private static string userPath;

		/// <summary>Stand-in hook: the folder res:// stands for (the Godot project folder); the current folder by default.</summary>
		public static string ResPath {
			get => resPath ?? System.IO.Directory.GetCurrentDirectory();
			set => resPath = value == null ? null : Path.GetFullPath(value);
		}

		/// <summary>Stand-in hook: the folder user:// stands for; by default Godot 3's per-user folder for the project.</summary>
		public static string UserPath {
			get => userPath ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify),
				"godot", "app_userdata", ProjectName());
			set => userPath = value == null ? null : Path.GetFullPath(value);
		}

		/// <summary>The machine path of a res:// or user:// path (other paths are returned as they are).</summary>
		public static string GlobalizePath(string path) {
			if (path.StartsWith("res://", StringComparison.Ordinal)) {
				return Path.Combine(ResPath, path.Substring(6));
			}
			if (path.StartsWith("user://", StringComparison.Ordinal)) {
				var user = UserPath;
				System.IO.Directory.CreateDirectory(user);
				return Path.Combine(user, path.Substring(7));
			}
			return path;
		}

		private static string ProjectName() {
			var name = ReadProject().Where(e => e.Section == "application" && e.Key == "config/name").Select(e => Unquote(e.Value)).FirstOrDefault();
			return string.IsNullOrEmpty(name) ? "[unnamed project]" : name;
		}

		/// <summary>The [autoload] entries of res://project.godot: name and resource path ("*" marks a singleton).</summary>
		internal static IEnumerable<(string, string)> Autoloads() {
			return ReadProject().Where(e => e.Section == "autoload")
				.Select(e => (e.Key, Unquote(e.Value).TrimStart('*'))).ToList();
		}

		private static string Unquote(string value) {
			value = value.Trim();
			return value.Length >= 2 && value[0] == '"' && value[value.Length - 1] == '"' ? value.Substring(1, value.Length - 2) : value;
		}

		private static List<(string Section, string Key, string Value)> ReadProject() {
			var entries = new List<(string, string, string)>();
			var file = Path.Combine(ResPath, "project.godot");
			if (!System.IO.File.Exists(file)) {
				return entries;
			}
			string section = "";
			foreach (var raw in System.IO.File.ReadAllLines(file)) {
				var line = raw.Trim();
				if (line.Length == 0 || line.StartsWith(";", StringComparison.Ordinal)) {
					continue;
				}
				if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal)) {
					section = line.Substring(1, line.Length - 2).Trim();
					continue;
				}
				int eq = line.IndexOf('=');
				if (eq > 0) {
					entries.Add((section, line.Substring(0, eq).Trim(), line.Substring(eq + 1).Trim()));
				}
			}
			return entries;
		}
	}

	public class File : Reference {
		public enum ModeFlags {
			Read = 1,
			Write = 2,
			ReadWrite = 3,
			WriteRead = 7,
		}

		private FileStream stream;

		public Error Open(string path, ModeFlags flags) {
			Close();
			string real = ProjectSettings.GlobalizePath(path);
			FileMode mode;
			FileAccess access;
			switch (flags) {
				case ModeFlags.Read:
					mode = FileMode.Open;
					access = FileAccess.Read;
					break;
				case ModeFlags.Write:
					mode = FileMode.Create;
					access = FileAccess.Write;
					break;
				case ModeFlags.ReadWrite:
					mode = FileMode.Open;
					access = FileAccess.ReadWrite;
					break;
				case ModeFlags.WriteRead:
					mode = FileMode.Create;
					access = FileAccess.ReadWrite;
					break;
				default:
					return Error.InvalidParameter;
			}
			try {
				stream = new FileStream(real, mode, access, FileShare.ReadWrite | FileShare.Delete);
				return Error.Ok;
			} catch (FileNotFoundException) {
				return Error.FileNotFound;
			} catch (DirectoryNotFoundException) {
				return Error.FileNotFound;
			} catch (Exception) {
				return Error.FileCantOpen;
			}
		}

		public void Close() {
			stream?.Dispose();
			stream = null;
		}

		private bool CheckOpen() {
			if (stream == null) {
				GD.PushError("File must be opened before use.");
				return false;
			}
			return true;
		}

		/// <summary>The whole file as UTF-8 text, lines joined by "\n", as Godot 3 reads it.</summary>
		public string GetAsText() {
			if (!CheckOpen()) {
				return "";
			}
			long original = stream.Position;
			stream.Position = 0;
			var bytes = new byte[stream.Length];
			int read = 0;
			while (read < bytes.Length) {
				int n = stream.Read(bytes, read, bytes.Length - read);
				if (n <= 0) {
					break;
				}
				read += n;
			}
			stream.Position = original;
			var text = new UTF8Encoding(false).GetString(bytes, 0, read).Replace("\r", "");
			return text.Length > 0 && text[0] == '\uFEFF' ? text.Substring(1) : text;
		}

		public void StoreString(string @string) {
			if (!CheckOpen()) {
				return;
			}
			var bytes = new UTF8Encoding(false).GetBytes(@string ?? "");
			stream.Write(bytes, 0, bytes.Length);
		}

		public byte[] GetBuffer(long len) {
			if (!CheckOpen() || len < 0) {
				return new byte[0];
			}
			var buffer = new byte[Math.Min(len, Math.Max(0, stream.Length - stream.Position))];
			int read = 0;
			while (read < buffer.Length) {
				int n = stream.Read(buffer, read, buffer.Length - read);
				if (n <= 0) {
					break;
				}
				read += n;
			}
			return read == buffer.Length ? buffer : buffer.Take(read).ToArray();
		}

		public ulong GetLen() {
			return CheckOpen() ? (ulong)stream.Length : 0;
		}

		public ulong GetPosition() {
			return CheckOpen() ? (ulong)stream.Position : 0;
		}

		public void Seek(long position) {
			if (CheckOpen()) {
				stream.Position = Math.Max(0, position);
			}
		}

		protected override void Dispose(bool disposing) {
			Close();
			base.Dispose(disposing);
		}
	}

	public class Directory : Reference {
		private string current = "res://";
		private List<(string Name, bool IsDir)> listing;
		private int listIndex;
		private bool currentIsDir;

		private string Resolve(string path) {
			if (path.Contains("://") || Path.IsPathRooted(path)) {
				return path;
			}
			return current.EndsWith("/", StringComparison.Ordinal) ? current + path : current + "/" + path;
		}

		private string Full(string path) {
			return ProjectSettings.GlobalizePath(Resolve(path));
		}

		public Error Open(string path) {
			var candidate = Resolve(path);
			if (!System.IO.Directory.Exists(ProjectSettings.GlobalizePath(candidate))) {
				return Error.InvalidParameter;
			}
			current = candidate;
			return Error.Ok;
		}

		public string GetCurrentDir() {
			return current;
		}

		public Error ListDirBegin(bool skipNavigational = false, bool skipHidden = false) {
			var dir = ProjectSettings.GlobalizePath(current);
			if (!System.IO.Directory.Exists(dir)) {
				return Error.Failed;
			}
			listing = new List<(string, bool)>();
			if (!skipNavigational) {
				listing.Add((".", true));
				listing.Add(("..", true));
			}
			// In this stub, listing order is fixed: ".", "..", then folders sorted by ordinal
			// name, then files sorted the same way. Godot returns entries in the order the file
			// system gives them, with folders and files mixed and no sorting promised.
			foreach (var d in System.IO.Directory.GetDirectories(dir).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal)) {
				if (!skipHidden || !d.StartsWith(".", StringComparison.Ordinal)) {
					listing.Add((d, true));
				}
			}
			foreach (var f in System.IO.Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal)) {
				if (!skipHidden || !f.StartsWith(".", StringComparison.Ordinal)) {
					listing.Add((f, false));
				}
			}
			listIndex = 0;
			return Error.Ok;
		}

		public string GetNext() {
			if (listing == null || listIndex >= listing.Count) {
				currentIsDir = false;
				return "";
			}
			var entry = listing[listIndex++];
			currentIsDir = entry.IsDir;
			return entry.Name;
		}

		public void ListDirEnd() {
			listing = null;
		}

		public bool FileExists(string path) {
			return System.IO.File.Exists(Full(path));
		}

		public Error Remove(string path) {
			var full = Full(path);
			try {
				if (System.IO.File.Exists(full)) {
					System.IO.File.Delete(full);
					return Error.Ok;
				}
				if (System.IO.Directory.Exists(full)) {
					System.IO.Directory.Delete(full, false);
					return Error.Ok;
				}
			} catch (Exception) {
			}
			return Error.Failed;
		}

		public Error Copy(string from, string to) {
			var source = Full(from);
			if (!System.IO.File.Exists(source)) {
				GD.PushError($"Failed to open {from}");
				return Error.FileNotFound;
			}
			try {
				System.IO.File.Copy(source, Full(to), true);
				return Error.Ok;
			} catch (Exception) {
				return Error.FileCantWrite;
			}
		}
	}
}
