using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace NDxsPlay
{
	public class Module1
	{
		/// <summary>
		/// Deletes aFile. After an IOException it waits aWaitMs and tries again, up to aRetries
		/// times; false when the file could not be deleted.
		/// </summary>
		public static bool TryDeleteFile(string aFile, int aRetries, int aWaitMs)
		{
			for (int i = 0; ; i++)
			{
				try
				{
					File.Delete(aFile);
					return true;
				}
				catch (IOException)
				{
					if (i >= aRetries)
						return false;
					Thread.Sleep(aWaitMs);
				}
			}
		}

		/// <summary>
		/// Runs ffmpeg or ffprobe and returns its exit code; aOutput is what it printed. The
		/// backslashes of the paths in aArgs become this system's separator.
		/// </summary>
		public static int RunTool(string aTool, string aArgs, out string aOutput)
		{
			ProcessStartInfo info = new ProcessStartInfo(aTool, "-v error " + aArgs.Replace('\\', Path.DirectorySeparatorChar));
			info.UseShellExecute = false;
			info.RedirectStandardInput = true;
			info.RedirectStandardOutput = true;
			using (Process p = Process.Start(info))
			{
				aOutput = p.StandardOutput.ReadToEnd();
				p.WaitForExit();
				return p.ExitCode;
			}
		}
	}
}
