using System.Collections.Generic;
using Godot;

namespace ColorMatch.Util
{
	public static class DirectoryExtensions
	{
		/// <summary>
		/// Lists the entries of an opened directory, optionally as full paths (e.g. res://folder/file).
		/// </summary>
		public static IEnumerable<string> ListDir(this Directory dir, bool skipNavigational, bool skipHidden, bool fullPath)
		{
			var entries = new List<string>();
			var folder = dir.GetCurrentDir();
			if (!folder.EndsWith("/"))
			{
				folder += "/";
			}
			dir.ListDirBegin(skipNavigational, skipHidden).ThrowOnError();
			for (var name = dir.GetNext(); name != ""; name = dir.GetNext())
			{
				entries.Add(fullPath ? folder + name : name);
			}
			dir.ListDirEnd();
			return entries;
		}
	}
}
