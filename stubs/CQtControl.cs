// Stand-in for the QuickTime player control: it shows nothing; a Video reads the movie's length
// and picture size.
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using NDxsPlay;

namespace NQtControl
{
	public class CQtControl : IDisposable
	{
		private Form iOwner;
		private Video iVideo;

		public CQtControl(int aId)
		{
		}

		public int InitQtPlayer()
		{
			return 0;
		}

		public void Owner(Form aOwner)
		{
			iOwner = aOwner;
		}

		public int QtOpenFile(string aFile, IntPtr aHandle)
		{
			try
			{
				iVideo = new Video(aFile, null, iOwner);
				return 0;
			}
			catch (COMException)
			{
				return 1;
			}
		}

		public int QtPause()
		{
			return 0;
		}

		// tenths of a second
		public double QtGetSize()
		{
			return iVideo.Duration / 1000000;
		}

		public void QtGetVideoDimesion(ref int aWidth, ref int aHeight)
		{
			aWidth = iVideo.DimensionsX;
			aHeight = iVideo.DimensionsY;
		}

		public void Dispose()
		{
		}
	}
}
