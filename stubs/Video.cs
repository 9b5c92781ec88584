// Stand-in for DirectShow playback (a filter graph on a window): it renders nothing; ffprobe reads
// the clip's length and picture size, and a clip that ffprobe cannot read throws as a graph would.
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace NDxsPlay
{
	public class Video : IDisposable
	{
		// 100 ns units
		public double Duration;
		public int DimensionsX;
		public int DimensionsY;

		public Video(string aFile, string aPluginDir, Control aOwner)
		{
			string output;
			if (Module1.RunTool("ffprobe", "-show_entries format=duration:stream=width,height -of default=nw=1 \"" + aFile + "\"", out output) != 0)
				throw new COMException("Cannot render " + aFile);
			foreach (string line in output.Split('\n'))
			{
				string[] pair = line.Trim().Split('=');
				int size;
				if (pair[0] == "duration")
					Duration = double.Parse(pair[1], CultureInfo.InvariantCulture) * 10000000;
				else if (pair[0] == "width" && int.TryParse(pair[1], out size))
					DimensionsX = size;
				else if (pair[0] == "height" && int.TryParse(pair[1], out size))
					DimensionsY = size;
			}
		}

		public void Pause()
		{
		}

		public void Dispose()
		{
		}
	}
}
