// Stand-in for VLC's player control: it plays nothing and shows, as its text, the address it was given.
using System;
using System.Windows.Forms;

namespace NDxsPlay
{
	public class VlcControl : Label
	{
		public void Play(string aMrl, string[] aOptions)
		{
			Text = aMrl;
		}
	}
}
