/*
 * Manages the app's files under a documents folder set at startup. It maps each document file to a
 * cleaned path inside that folder, opens streams, reads JSON data, sizes, deletes and moves files,
 * and prunes folders. SetDocumentFolderPath fills the three static paths the path-building members
 * read, so it must run first. Document paths go through GetDestFilePath, which refuses any result
 * that resolves outside the documents folder. DeleteFile and GetFileSize swallow that refusal,
 * while GetFileStreamAsync lets it reach the caller.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace EvvoMex.Shared
{
	public static class LocalStorage
	{
		private static string documentsFolderPath;
		private static string basePath;
		private static string settingsPath;

		public static async Task<T> GetDataFromPath<T>(string path, string nameFile)
		{
			// Returns default(T), e.g. null for classes, when the file is missing. Otherwise the
			// whole file is read as text and parsed as JSON.
			T ret = default(T);
			if (FileExists(path))
			{
				string dataString;
				using (Stream fileStream = await GetFileStreamAsync(path, FileStreamMode.Open))
				{
					dataString = Helpers.ReadStreamToString(fileStream);
				}

				ret = JsonConvert.DeserializeObject<T>(dataString);
			}

			return ret;
		}

		public static string GetFolderAndDocPath(DocumentFile entry)
		{
			string nameFile = ReplaceIllegalPathCharacters(entry.VisualFileName(), isFileName: true);
			// Both parts are cleaned separately, so the folder part keeps its separators while the
			// file name loses them.
			return Path.Combine(ReplaceIllegalPathCharacters(entry.FolderPath, isFileName: false), nameFile);
		}

		public static string GetDestFilePath(DocumentFile entry)
		{
			string destFilePath = Path.Combine(documentsFolderPath, GetFolderAndDocPath(entry));
			if (!IsInsideDocumentsFolder(destFilePath))
			{
				throw new InvalidOperationException("Document path is outside the documents folder.");
			}

			// Paths over 260 characters get the Windows long-path prefix so the file APIs accept
			// them.
			string longPathPrefix = @"\\?\";

			if (destFilePath.Length > 260 && !destFilePath.StartsWith(longPathPrefix))
			{
				destFilePath = longPathPrefix + destFilePath;
			}

			return destFilePath;
		}

		public static async Task<Stream> GetFileStreamAsync(DocumentFile f)
		{
			string fileName = GetDestFilePath(f);
			FileInfo file = new FileInfo(fileName);
			// Creates any missing parent folders before the stream opens in Create mode, which
			// replaces an existing file.
			EnsureDirectoryExists(file.Directory);
			return await GetFileStreamAsync(fileName, FileStreamMode.Create);
		}

		public static void DeleteFile(DocumentFile f)
		{
			string fileName = GetDestFilePath(f);
			// Any failure is ignored, including a path outside the documents folder.
			try
			{
				File.Delete(fileName);
			}
			catch (Exception)
			{
			}
		}

		public static async Task<long> GetFileSize(DocumentFile f)
		{
			long fileSize = 0;
			try
			{
				FileInfo fi = new FileInfo(GetDestFilePath(f));
				fileSize = fi.Length;
			}
			catch (Exception)
			{
				// A missing file, an unreadable path and a refused path all report a size of 0.
				return await Task.FromResult(fileSize);
			}

			return fileSize;
		}

		public static async Task<bool> RenameFolder(string oldPath, string newPath)
		{
			try
			{
				oldPath = Path.Combine(documentsFolderPath, oldPath);
				newPath = Path.Combine(documentsFolderPath, newPath);
				// Both paths are checked after joining, so a relative part with .. cannot leave
				// the documents folder.
				if (!IsInsideDocumentsFolder(oldPath) || !IsInsideDocumentsFolder(newPath))
				{
					return false;
				}

				//Get all files from old folder
				DirectoryInfo oldFolder = new DirectoryInfo(oldPath);
				if (!oldFolder.Exists)
				{
					// A missing source folder counts as success with nothing to move.
					return true;
				}

				EnsureDirectoryExists(new DirectoryInfo(newPath));

				// Only files directly in the old folder move. A file with the same name in the new
				// folder is deleted first so the move does not fail. Subfolders and the old folder
				// itself stay where they are.
				foreach (var file in await oldFolder.GetFilesAsync())
				{
					string destFile = System.IO.Path.Combine(newPath, Path.GetFileName(file.FullName));
					if (File.Exists(destFile))
					{
						File.Delete(destFile);
					}

					file.MoveTo(destFile);

				}

				return true;
			}
			catch (Exception)
			{
			}

			return false;
		}

		public static string DocumentsFolderPath
		{
			get { return documentsFolderPath; }
		}

		public static string BasePath
		{
			get { return basePath; }
		}

		public static string SettingsPath
		{
			get { return settingsPath; }
		}

		public static char DirectorySeparatorChar { get; internal set; }

		/// <summary>
		/// Caches the platform separator, which only code inside the assembly can change later.
		/// </summary>
		static LocalStorage()
		{
			DirectorySeparatorChar = Path.DirectorySeparatorChar;
		}

		public static async Task<Stream> GetFileStreamAsync(string path, FileStreamMode mode)
		{
			try
			{
				return await GetFileStreamAsyncInternal(path, mode);
			}
			catch (Exception)
			{
				throw;
			}
		}

		private static async Task<Stream> GetFileStreamAsyncInternal(string path, FileStreamMode mode)
		{
			FileInfo file = new FileInfo(path);
			if (file.Exists && mode == FileStreamMode.Create)
			{
				// Deleting first and then calling File.Create gives a fresh empty file for Create
				// mode.
				await file.DeleteAsync();
			}

			if (mode == FileStreamMode.Create)
			{
				return File.Create(path);
			}

			return new FileStream(path, GetFileMode(mode));
		}

		private static FileMode GetFileMode(FileStreamMode mode)
		{
			switch (mode)
			{
				case FileStreamMode.Create:
					return FileMode.Create;
				case FileStreamMode.Open:
					return FileMode.Open;
				case FileStreamMode.Append:
					return FileMode.Append;
				default:
					// An unknown mode value falls back to opening an existing file.
					return FileMode.Open;
			}
		}

		public static void SetDocumentFolderPath(string basPath, string documentPath, string settingsFolder)
		{
			basePath = basPath;
			documentsFolderPath = documentPath;
			settingsPath = settingsFolder;
		}

		public static void EnsureDirectoryExists(DirectoryInfo di)
		{
			if (di.Exists)
				return;

			// Recurses up to the nearest existing ancestor, then creates the folders from the top
			// down on the way back.
			EnsureDirectoryExists(di.Parent);
			di.Create();
		}

		public static string ReplaceIllegalPathCharacters(string str, bool isFileName)
		{
			var sb = new StringBuilder(str);

			foreach (char invalidChar in isFileName ? Path.GetInvalidFileNameChars() : Path.GetInvalidPathChars())
			{
				sb.Replace(invalidChar, '_');
			}

			// The colon is replaced in both modes, e.g. a:b becomes a_b.
			sb.Replace(':', '_');

			return sb.ToString();
		}

		#region Internal

		internal static bool FileExists(string filePath)
		{
			return File.Exists(filePath);
		}

		internal static bool DirectoryExists(string directoryPath)
		{
			return Directory.Exists(directoryPath);
		}

		private static bool IsInsideDocumentsFolder(string path)
		{
			char[] separators = { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
			// Both sides are normalized and end with one separator, so a root of C:\Docs accepts
			// C:\Docs\a but not C:\DocsOld, and the match ignores case. An empty documents path
			// falls back to the current directory.
			string root = Path.GetFullPath(string.IsNullOrEmpty(documentsFolderPath) ? "." : documentsFolderPath).TrimEnd(separators) + Path.DirectorySeparatorChar;
			string full = Path.GetFullPath(path).TrimEnd(separators) + Path.DirectorySeparatorChar;
			return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
		}

		#endregion
		#region helper Functions

		public static string CombinePath(params string[] args)
		{
			return Path.Combine(args);
		}

		public static async Task FolderCleanup(System.Collections.Generic.List<string> allowedFiles)
		{
			// Prunes the FOM subfolder of the documents folder.
			DirectoryInfo d = new DirectoryInfo(Path.Combine(documentsFolderPath, "FOM"));
			await FolderCleanup(allowedFiles, d);
		}

		public static async Task FolderCleanup(System.Collections.Generic.List<string> allowedFiles, DirectoryInfo baseFolder)
		{
			foreach (var file in await baseFolder.GetFilesAsync())
			{
				// The match is an exact, case-sensitive comparison with each file's full path.
				if (!allowedFiles.Any(f => file.GetPath() == f))
				{
					try
					{
						await file.DeleteAsync();
					}
					catch (Exception)
					{
					}
				}
			}

			var subFolders = await baseFolder.GetFoldersAsync();
			foreach (var sub in subFolders)
			{
				await FolderCleanup(allowedFiles, sub);
			}

			subFolders = await baseFolder.GetFoldersAsync();
			var files = await baseFolder.GetFilesAsync();
			// Listed again after the recursion, since subfolders may just have been removed. An
			// emptied folder is then deleted, the base folder included.
			if (subFolders.Count() == 0 && files.Count() == 0)
			{
				try
				{
					await baseFolder.DeleteAsync();
				}
				catch (Exception)
				{
				}
			}
		}

		public static async Task OldFoldersMove(string oldPath, string newPath)
		{
			DirectoryInfo oldFolder = new DirectoryInfo(oldPath);
			await FolderMove(oldFolder, newPath);
		}

		/// <summary>
		/// Files directly in oldFolder go to newPath; missing folders are created. The final
		/// cleanup uses an empty list, so any file still left behind is deleted along with the
		/// emptied folders.
		/// </summary>
		public static async Task FolderMove(DirectoryInfo oldFolder, string newPath)
		{
			try
			{
				EnsureDirectoryExists(new DirectoryInfo(newPath));
				foreach (var file in await oldFolder.GetFilesAsync())
				{
					try
					{
						// A file that cannot move, e.g. because its name already exists at the
						// destination, is skipped here.
						file.MoveTo(Path.Combine(newPath, file.Name));
					}
					catch (Exception)
					{
					}
				}

				foreach (var sub in await oldFolder.GetFoldersAsync())
				{
					string destFile = Path.Combine(newPath, sub.Name);
					EnsureDirectoryExists(new DirectoryInfo(destFile));
					// Each subfolder is merged into the subfolder of the same name under newPath.
					await FolderMove(sub, destFile);
				}

				await FolderCleanup(new System.Collections.Generic.List<string>(), oldFolder);
			}
			catch (Exception)
			{
			}
		}
		#endregion
	}
}
