/*
 * File-system helpers that report success as a bool instead of throwing. TryDelete and
 * TryDeleteDirectory retry with pauses and log only on their last attempt. TryDeleteDirectory
 * falls back to running TryDelete on each file, and CopyFolder copies a tree recursively.
 */
using System;
using System.IO;
using System.Threading;

namespace WELLELIN.Classes
{
	static class Archive
	{
		public static bool TryDelete(string filepath, int tries = 10)
		{
			// A missing file counts as deleted. If tries is 0 and the file exists, the loop is
			// skipped and false is returned.
			if(!File.Exists(filepath))
				return true;

			for (int i = 0; i < tries; i++)
			{
				try
				{
					File.Delete(filepath);

					// Success is judged by whether the file still exists, so a file present after
					// Delete leads to another attempt.
					if (!File.Exists(filepath))
						return true;
				}
				catch (Exception ex)
				{
					try
					{
						// Clearing attributes such as read-only can let the next attempt succeed
						// where Delete was refused.
						File.SetAttributes(filepath, FileAttributes.Normal);
					}
					catch (Exception ex2)
					{
						if(i == tries - 1)
							Logging.WriteLine("Could not set normal attributes to '" + filepath + "': " + ex2.ToString());
					}

					if (i == tries - 1)
						Logging.WriteLine("Could not delete file '" + filepath + "': " + ex.ToString());
				}

				// The pause follows every failed attempt, including the last, so ten tries take
				// about a second.
				Thread.Sleep(100);
			}

			return false;
		}

		public static bool TryDeleteDirectory(string directory, int tries = 5)
		{
			for (int i = 0; i < tries; i++)
			{
				try
				{
					// A missing directory counts as success.
					if (Directory.Exists(directory))
						Directory.Delete(directory, true);
					return true;
				}
				catch (Exception ex)
				{
					if (i == tries - 1)
						Logging.WriteLine("Could not delete directory '" + directory + "': " + ex.ToString());

					// After the third failed attempt, the files are deleted one by one, and the
					// next pass retries the whole directory. If the files can't be listed, the
					// method gives up at once.
					if (i == 2)
					{
						Logging.WriteLine("Could not delete directory '" + directory + "': " + ex.ToString());
						Logging.WriteLine("Deleting its files recursivly...");

						try
						{
							foreach (var file in Directory.GetFiles(directory, "*", SearchOption.AllDirectories))
								TryDelete(file);
						}
						catch (Exception ex2)
						{
							Logging.WriteLine("Could not list files for '" + directory + "': " + ex2.ToString());
							return false;
						}
					}
				}

				Thread.Sleep(1000);
			}

			return false;
		}

		public static bool CopyFolder(string sourceFolder, string destFolder)
		{
            try
            {
				if (!Directory.Exists(destFolder))
					Directory.CreateDirectory(destFolder);

				string[] files = Directory.GetFiles(sourceFolder);
				foreach (string file in files)
				{
					string name = Path.GetFileName(file);
					string dest = Path.Combine(destFolder, name);
					// File.Copy without overwrite throws when the target exists, and the method
					// then returns false. Files copied before the failure stay in place.
					File.Copy(file, dest);
				}

				string[] folders = Directory.GetDirectories(sourceFolder);
				foreach (string folder in folders)
				{
					string name = Path.GetFileName(folder);
					string dest = Path.Combine(destFolder, name);
					if (!CopyFolder(folder, dest))
						return false;
				}
			}
            catch
            {
				return false;
            }

			return true; 
		}
	}
}
