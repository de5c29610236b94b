/*
 * Carries a snapshot of download progress in one of two shapes: a batch of files with per-file and
 * overall byte counts, or a single zip file with only a name and overall sizes. The getters turn
 * these into fractions and percentages, and StatusText builds the message for either shape.
 */
using System;

namespace EvvoMex.Shared
{
	public class DownloadProgressEventArgs : EventArgs
	{
		public DownloadProgressEventArgs(int totalFiles, int totalFilesDownloaded, double totalBatchSize, double totalBatchDownloaded, string currentFileName, double currentFileSize, double currentFileDownloaded, int failedCount)
		{
			TotalFiles = totalFiles;
			TotalFilesDownloaded = totalFilesDownloaded;
			TotalBatchSize = totalBatchSize;
			TotalBatchDownloaded = totalBatchDownloaded;
			CurrentFileSize = currentFileSize;
			CurrentFileDownloaded = currentFileDownloaded;
			FailedCount = failedCount;
			CurrentFileName = currentFileName;
		}

		/// <summary>
		/// Set only by the zip constructor, and switches StatusText to the short single-file
		/// message.
		/// </summary>
		bool ZipFile;
		/// <summary>
		/// In zip form, the file counts, failure count and current-file sizes stay zero, so only
		/// the batch figures carry meaning.
		/// </summary>
		public DownloadProgressEventArgs(string fileName, double totalSize, double downloadedSize)
		{
			ZipFile = true;
			CurrentFileName = fileName;
			TotalBatchSize = totalSize;
			TotalBatchDownloaded = downloadedSize;
		}


		/// <summary>
		/// A zero total means the size is unknown, so the zip message leaves out the percentage.
		/// </summary>
		public bool ProgressIndeterminate
		{
			get { return TotalBatchSize == 0; }
		}
		public int TotalFiles { get; }
		public int TotalFilesDownloaded { get; }
		public int FailedCount { get; }
		public double TotalBatchSize { get; }
		public double TotalBatchDownloaded { get; }
		public string CurrentFileName { get; }
		public double CurrentFileSize { get; }
		public double CurrentFileDownloaded { get; }

		public double CurrentFilePercentage
		{
			get
			{
				return CurrentFileDownloaded / CurrentFileSize;
			}
		}

		public double TotalBatchPercentage
		{
			get
			{
				return TotalBatchDownloaded / TotalBatchSize;
			}
		}

		public string StatusText
		{
			get
			{
				if (ZipFile)
				{
					string statusZip = "";
					if (!this.ProgressIndeterminate)
					{
						// The 0.#% format multiplies by 100 and keeps one decimal, e.g. 0.1234
						// gives 12.3%.
						statusZip = $"{ this.TotalBatchPercentage:0.#%}";
					}

					return $"Downloading: {  this.CurrentFileName } { statusZip }";
				}
				string failedStr = "";
				// The failure note is added only when at least one file failed.
				if (this.FailedCount > 0)
					failedStr = $" { this.FailedCount } failed.";

				return $"Downloading: { this.CurrentFileName } { this.CurrentFilePercentage:0.#%}\nOverall progress { Helpers.FormatFileSize(this.TotalBatchDownloaded)} of { Helpers.FormatFileSize(this.TotalBatchSize)}" +
						$". Completed {this.TotalFilesDownloaded} of { this.TotalFiles } files." + failedStr;
			}
		}

		public int ProgressPercentage
		{
			get
			{
				// Kept between 0 and 100, so an unknown total gives 0. For example, 512 of 1024
				// gives 50.
				return Math.Max(0, Math.Min(100, (int)(this.TotalBatchPercentage * 100)));
			}
		}
	}
}
