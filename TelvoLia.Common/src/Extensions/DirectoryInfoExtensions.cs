/*
 * Tests whether one directory is the same as, or inside, another by comparing URI paths
 * case-insensitively.
 */
using System;
using System.IO;

namespace TelvoLia.Common.Extensions;

public static class DirectoryInfoExtensions
{
	public static bool IsBaseOf(this DirectoryInfo root, DirectoryInfo child)
	{
		var childPath = EndsWithSeparator(new Uri(child.FullName).AbsolutePath);
		var rootPath = EndsWithSeparator(new Uri(root.FullName).AbsolutePath);

		return childPath.StartsWith(rootPath, System.StringComparison.OrdinalIgnoreCase);
	}

	private static string EndsWithSeparator(string absolutePath)
	{
		// A single trailing slash keeps C:\app from matching C:\apps as a prefix.
		return absolutePath?.TrimEnd('/', '\\') + "/";
	}
}
