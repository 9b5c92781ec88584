using System;
using System.Net;
using System.Windows.Forms;

namespace NDxsPlay
{
	/// <summary>
	/// The window of a clip; an RTP clip plays in its vlcControl.
	/// </summary>
	public class VideoBox : Form
	{
		public VlcControl vlcControl;

		public string DownloadSDPFromURL(string aUrl)
		{
			using (WebClient client = new WebClient())
			{
				return client.DownloadString(aUrl);
			}
		}

		/// <summary>
		/// "rtp://@" + the address of the c= line, without its /ttl, + ":" + the port of the
		/// m=video line.
		/// </summary>
		public string FindRTPAddressFromSDP(string aSdp)
		{
			string address = null, port = null;
			foreach (string line in aSdp.Split('\n'))
			{
				string[] words = line.Trim().Split(' ');
				if (words[0].StartsWith("c="))
					address = words[words.Length-1].Split('/')[0];
				else if (words[0] == "m=video")
					port = words[1].Split('/')[0];
			}
			return "rtp://@" + address + ":" + port;
		}

		public void ShowVLCControl()
		{
			vlcControl = new VlcControl();
			vlcControl.Dock = DockStyle.Fill;
			Controls.Add(vlcControl);
			vlcControl.Visible = true;
		}
	}
}
