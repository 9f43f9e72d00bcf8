/*
 * Checks a server for a newer release, works out which local files differ from it, downloads those
 * files into a staging folder and swaps them into the application directory. The calls run in
 * order: Detect stores the server response, GetFiles builds the change list from it, Download
 * fetches each listed entry, Update moves the files into place, and Restart relaunches the
 * process. All of this state is static and shared, so one update runs per process.
 */
namespace Gallefen.Apps.Management
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.IO;
	using System.Net;
	using System.Windows.Forms;
	using Gallefen.Helper;

	public static class UpdateContext
	{
		private static string bridgeDirectory;

		private static string releaseDirectory;

		private static string downloadDirectory;

		private static string baseDirectory;

		private static UpdateResponse updateResponse;

		private static FileInformation[] files;

		private static UpdateInformation information;

		public static FileInformation[] Files
		{
			get
			{
				return UpdateContext.files;
			}
			private set
			{
				UpdateContext.files = value;
			}
		}

		public static UpdateInformation Information
		{
			get
			{
				return UpdateContext.information;
			}
			private set
			{
				UpdateContext.information = value;
			}
		}

		/// <summary>
		/// Runs once, before the first use of the class. It recursively deletes any Release folder
		/// left from an earlier run, including the old files that Update moved into bridge, so each
		/// session starts with empty staging folders.
		/// </summary>
		static UpdateContext()
		{
			UpdateContext.baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
			UpdateContext.releaseDirectory = AppContext.DataDirectory + "Release\\";
			UpdateContext.bridgeDirectory = UpdateContext.releaseDirectory + "bridge\\";
			UpdateContext.downloadDirectory = UpdateContext.releaseDirectory + "download\\";
			if (Directory.Exists(UpdateContext.releaseDirectory))
			{
				Directory.Delete(UpdateContext.releaseDirectory, true);
			}
		}

		/// <summary>
		/// Returns true only when the response carries an Update block. A response without one sets
		/// Information to null, and GetFiles then refuses to run.
		/// </summary>
		public static bool Detect()
		{
			UpdateRequest request = new UpdateRequest()
			{
				App = AppContext.AppCode,
				MID = AppContext.MachineID,
				Version = AppContext.Version
			};
			string reqData = request.Serialize();
			UpdateContext.updateResponse = new UpdateResponse(AppContext.SendRequest(100, reqData, 2, 3000));
			if (UpdateContext.updateResponse.Update == null)
			{
				UpdateContext.Information = null;
			}
			else
			{
				UpdateContext.Information = new UpdateInformation()
				{
					Version = UpdateContext.updateResponse.Update.Version,
					IsMustUpdate = UpdateContext.updateResponse.Update.IsMust,
					Description = UpdateContext.updateResponse.Update.Description,
					ReleaseTime = UpdateContext.updateResponse.Update.ReleaseTime
				};
			}
			return UpdateContext.Information != null;
		}

		/// <summary>
		/// Creates any missing parent folders and writes the file under download, keeping its
		/// relative path. Network or disk errors pass straight to the caller.
		/// </summary>
		public static void Download(FileInformation file)
		{
			string downloadPath = UpdateContext.CombineWithin(UpdateContext.downloadDirectory, file.FilePath);
			if (!Directory.Exists(System.IO.Path.GetDirectoryName(downloadPath)))
			{
				Directory.CreateDirectory(System.IO.Path.GetDirectoryName(downloadPath));
			}
			using (WebClient webClient = new WebClient())
			{
				webClient.DownloadFile(new Uri(file.DownloadUrl), downloadPath);
			}
		}

		/// <summary>
		/// Requires a prior successful Detect. It lists a server file when the local copy is
		/// missing or its MD5 differs, so unchanged files are neither downloaded nor moved.
		/// </summary>
		public static void GetFiles()
		{
			if (UpdateContext.Information == null)
			{
				throw new InvalidOperationException("找不到可更新的版本");
			}
			List<FileInformation> fileInformations = new List<FileInformation>();
			foreach (UpdateResponse.UpdateFile file in UpdateContext.updateResponse.Update.Files)
			{
				// Each of the three calls throws if the path would escape its root. The two calls
				// whose results are discarded still check the download and bridge paths before the
				// entry is listed.
				string basePath = UpdateContext.CombineWithin(UpdateContext.baseDirectory, file.Path);
				UpdateContext.CombineWithin(UpdateContext.downloadDirectory, file.Path);
				UpdateContext.CombineWithin(UpdateContext.bridgeDirectory, file.Path);
				if (!File.Exists(basePath) || DataHelper.GetMD5String(basePath) != file.MD5)
				{
					fileInformations.Add(new FileInformation()
					{
						FileSize = file.Size,
						FilePath = file.Path,
						DownloadUrl = file.DownloadUrl
					});
				}
			}
			UpdateContext.Files = fileInformations.ToArray();
		}

		/// <summary>
		/// Resolves relativePath under directory and rejects rooted paths, any path that climbs out
		/// of the root, and paths that resolve to the root itself. With root C:\App\, "lib\a.dll"
		/// gives C:\App\lib\a.dll, "..\x.dll" resolves to C:\x.dll and throws, and "" resolves to
		/// C:\App\, whose equal length throws.
		/// </summary>
		private static string CombineWithin(string directory, string relativePath)
		{
			string root = System.IO.Path.GetFullPath(string.IsNullOrEmpty(directory) ? "." : directory);
			// The trailing separator stops a sibling folder such as C:\AppX from passing the
			// prefix test.
			if (!root.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
			{
				root += System.IO.Path.DirectorySeparatorChar;
			}
			string full = System.IO.Path.GetFullPath(System.IO.Path.Combine(root, relativePath ?? string.Empty));
			if (System.IO.Path.IsPathRooted(relativePath ?? string.Empty) || !full.StartsWith(root, StringComparison.OrdinalIgnoreCase) || full.Length == root.Length)
			{
				throw new InvalidOperationException("更新文件路径无效");
			}
			return full;
		}

		public static void Restart()
		{
			// Application.Restart starts a new instance, and Kill then ends this one at once
			// without normal shutdown.
			Application.Restart();
			Process.GetCurrentProcess().Kill();
		}

		public static void Update()
		{
			if (UpdateContext.Files == null)
			{
				throw new InvalidOperationException("找不到可更新的版本");
			}
			// The running executable's file name is appended to the list when it is missing,
			// compared without case. The added entry has no download URL, so it is moved only if a
			// file already sits at its download path.
			bool isListed = false;
			string fileName = System.IO.Path.GetFileName(Process.GetCurrentProcess().MainModule.FileName);
			foreach (FileInformation file in UpdateContext.Files)
			{
				if (file.FilePath.ToLower() == fileName.ToLower())
				{
					isListed = true;
					break;
				}
			}
			if (!isListed)
			{
				UpdateContext.Files = (new List<FileInformation>(UpdateContext.Files)
				{
					new FileInformation()
					{
						FilePath = fileName
					}
				}).ToArray();
			}
			foreach (FileInformation file in UpdateContext.Files)
			{
				string basePath = UpdateContext.CombineWithin(UpdateContext.baseDirectory, file.FilePath);
				string bridgePath = UpdateContext.CombineWithin(UpdateContext.bridgeDirectory, file.FilePath);
				string downloadPath = UpdateContext.CombineWithin(UpdateContext.downloadDirectory, file.FilePath);
				if (!Directory.Exists(System.IO.Path.GetDirectoryName(bridgePath)))
				{
					Directory.CreateDirectory(System.IO.Path.GetDirectoryName(bridgePath));
				}
				// The current file is moved aside to bridge only when a replacement exists, so
				// entries that were never downloaded stay untouched.
				if (File.Exists(basePath) && File.Exists(downloadPath))
				{
					File.Move(basePath, bridgePath);
				}
				if (!Directory.Exists(System.IO.Path.GetDirectoryName(basePath)))
				{
					Directory.CreateDirectory(System.IO.Path.GetDirectoryName(basePath));
				}
				if (File.Exists(downloadPath))
				{
					File.Move(downloadPath, basePath);
				}
			}
		}

		public static void UIUpdate()
		{
			UpdateView.RunWithProgress();
		}

		public class FileInformation
		{
			private int fileSize;

			private string filePath;

			private string downloadUrl;

			public int FileSize
			{
				get
				{
					return this.fileSize;
				}
				internal set
				{
					this.fileSize = value;
				}
			}

			public string FilePath
			{
				get
				{
					return this.filePath;
				}
				internal set
				{
					this.filePath = value;
				}
			}

			internal string DownloadUrl
			{
				get
				{
					return this.downloadUrl;
				}
				set
				{
					this.downloadUrl = value;
				}
			}
		}

		public class UpdateInformation
		{
			private string version;

			private bool isMustUpdate;

			private string description;

			private DateTime releaseTime;

			public string Description
			{
				get
				{
					return this.description;
				}
				internal set
				{
					this.description = value;
				}
			}

			public bool IsMustUpdate
			{
				get
				{
					return this.isMustUpdate;
				}
				internal set
				{
					this.isMustUpdate = value;
				}
			}

			public DateTime ReleaseTime
			{
				get
				{
					return this.releaseTime;
				}
				internal set
				{
					this.releaseTime = value;
				}
			}

			public string Version
			{
				get
				{
					return this.version;
				}
				internal set
				{
					this.version = value;
				}
			}
		}
	}
}

/// <summary>
/// Declares the user32 calls for bringing a window to the front and changing how it is shown.
/// ShowWindow takes a value from the enum below.
/// </summary>
internal static class WindowNativeMethods
{
	[System.Runtime.InteropServices.DllImport("User32.dll", EntryPoint = "SetForegroundWindow")]
	public static extern bool SetForegroundWindow(System.IntPtr hWnd);

	[System.Runtime.InteropServices.DllImport("User32.dll", EntryPoint = "ShowWindow")]
	public static extern System.IntPtr ShowWindow(System.IntPtr hWnd, WindowShowStyle command);

	/// <summary>
	/// Only the normal-show command is defined, so ShowWindow can be called with that single style.
	/// </summary>
	public enum WindowShowStyle
	{
		SW_SHOWNORMAL = 1
	}
}
