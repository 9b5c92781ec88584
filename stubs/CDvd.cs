// Stand-in for the DVD player (DirectShow's DVD navigator and a drive): no disc is read; the
// window shows the state that the commands set.
using System;
using System.Windows.Forms;

namespace DVDPlayerNET
{
	public class CDvd : Form
	{
		public string iState = "stopped";
		public int iChapter = 1;
		public string iMenu;
		public bool iFullScreen;
		public Keys iLastKey;
		private Label iLabel = new Label();

		public CDvd()
		{
			iLabel.Dock = DockStyle.Fill;
			Controls.Add(iLabel);
			ShowState();
		}

		public NCommon.TError Play()
		{
			iState = "playing";
			iMenu = null;
			ShowState();
			return NCommon.TError.none;
		}

		public void stop()
		{
			iState = "stopped";
			ShowState();
		}

		public void pause()
		{
			iState = "paused";
			ShowState();
		}

		public void fw()
		{
			iState = "fast forward";
			ShowState();
		}

		public void nextChapter()
		{
			iChapter++;
			ShowState();
		}

		public void prevChapter()
		{
			iChapter = Math.Max(1, iChapter - 1);
			ShowState();
		}

		public void rootmenu()
		{
			iMenu = "root menu";
			ShowState();
		}

		public void titlemenu()
		{
			iMenu = "title menu";
			ShowState();
		}

		public void close()
		{
			Close();
		}

		public void fullscreen()
		{
			iFullScreen = true;
			FormBorderStyle = FormBorderStyle.None;
			WindowState = FormWindowState.Maximized;
			ShowState();
		}

		public void dvd_key(KeyEventArgs e)
		{
			iLastKey = e.KeyCode;
			ShowState();
		}

		private void ShowState()
		{
			iLabel.Text = iState + ", chapter " + iChapter + ", menu: " + iMenu + ", full screen: " + iFullScreen + ", key: " + iLastKey;
		}
	}
}
