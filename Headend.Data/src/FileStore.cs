using Headend.Core.Common;
using Headend.Core.Drawing;

namespace Headend.Data;

/// A <c>IFilesBackend</c> over a plain folder.
///
/// Keys are opaque random names with the source's extension — never derived from the
/// description, which is user text (path separators, "..", reserved characters) and is not
/// unique. The description lives on the Files row, not in the key.
public sealed class FileStore : IFilesBackend {
	public FileStore(string rootFolder) => RootFolder = rootFolder;

	public string RootFolder { get; }

	public async Task<string> SaveAsync(string sourcePath, CancellationToken ct = default)
	{
		Directory.CreateDirectory(RootFolder);
		// Key is 32 hex digits plus the lowercased extension, e.g. "Plan.DWG" gives "<32
		// hex>.dwg"; no extension gives bare hex.
		var key = $"{Guid.NewGuid():N}{Path.GetExtension(sourcePath).ToLowerInvariant()}";
		await using var src = File.OpenRead(sourcePath);
		await using var dst = File.Create(Path.Combine(RootFolder, key));
		await src.CopyToAsync(dst, ct);
		return key;
	}

	public async Task<string> SaveBytesAsync(byte[] data, string extension, CancellationToken ct = default)
	{
		Directory.CreateDirectory(RootFolder);
		var key = $"{Guid.NewGuid():N}{extension.ToLowerInvariant()}";
		await File.WriteAllBytesAsync(Path.Combine(RootFolder, key), data, ct);
		return key;
	}

	/// <summary>
	/// Files already live in RootFolder, so this only maps the key; existence is not checked.
	/// </summary>
	public Task<string> EnsureLocalAsync(string key, CancellationToken ct = default)
		=> Task.FromResult(PathFor(key));

	/// The on-disk path for a key. The key is validated before it is used:
	/// it arrives from clients, so it may not escape the root.
	public string PathFor(string key)
	{
		// Separators and ".." are refused so a key cannot name a parent or nested folder.
		if (key.Contains("..") || key.Contains('/') || key.Contains('\\'))
			throw new ArgumentException("Invalid file key.", nameof(key));
		return Path.Combine(RootFolder, key);
	}
}
