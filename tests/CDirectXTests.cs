/*
 * xUnit tests that drive CDirectX through CHost.Run command lines, with clips that ffmpeg makes
 * from lavfi sources in a temp folder. They check the host's log, the annotation list, the tones
 * in saved WAVs, the codecs of encoded files and the state of the DVD window. Tests run one at a
 * time because they share that folder, environment variables and the check for leftover temp files
 * of this process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using NDirectX;
using NDxsPlay;
using NExample;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NTests
{
	public class CDirectXTests
	{
		private static string iDir = Path.Combine(Path.GetTempPath(), "ndirectx-tests");

		// a clip made by ffmpeg from lavfi sources, made once
		private static string Media(string aName, string aArgs)
		{
			string file = Path.Combine(iDir, aName), output;
			Directory.CreateDirectory(iDir);
			if (!File.Exists(file))
				Assert.Equal(0, Module1.RunTool("ffmpeg", aArgs + " \"" + file + "\"", out output));
			return file;
		}

		private static string TextFile(string aName, string aText)
		{
			string file = Path.Combine(iDir, aName);
			Directory.CreateDirectory(iDir);
			File.WriteAllText(file, aText);
			return file;
		}

		private static string Avi(int aHz, int aSeconds)
		{
			// A 320x240 test picture with a sine of aHz, aSeconds long, with 16-bit PCM sound.
			return Media(aHz + "-" + aSeconds + ".avi", "-f lavfi -i testsrc=size=320x240:rate=25 -f lavfi -i sine=frequency=" + aHz + " -t " + aSeconds + " -c:a pcm_s16le");
		}

		private static string Wav(int aHz)
		{
			return Media(aHz + ".wav", "-f lavfi -i sine=frequency=" + aHz + " -t 1");
		}

		private static CHost NewHost()
		{
			Form form = new Form();
			form.Show();
			return new CHost(form);
		}

		private static List<NCommon.IAnnotationPlay> Annotations(CHost aHost)
		{
			return (List<NCommon.IAnnotationPlay>)aHost.Run("GetAnnotations");
		}

		[Fact]
		public void GetTempWavTriesTempThenTmpThenKeepsTheFile()
		{
			CHost host = NewHost();
			// The expected paths require TEMP first, then TMP, then the clip's own path when
			// neither is set.
			Environment.SetEnvironmentVariable("TEMP", "/t1");
			Environment.SetEnvironmentVariable("TMP", "/t2");
			Assert.Equal("/t1\\clip-avi-temp.wav", host.Run("getTempWav C:\\a\\clip.avi"));
			Environment.SetEnvironmentVariable("TEMP", null);
			Assert.Equal("/t2\\clip-avi-temp.wav", host.Run("getTempWav C:\\a\\clip.avi"));
			Environment.SetEnvironmentVariable("TMP", null);
			Assert.Equal("C:\\a\\clip.avi", host.Run("getTempWav C:\\a\\clip.avi"));
		}

		[Fact]
		public void OpensVideoAndSoundClips()
		{
			CHost host = NewHost();
			// Adds 20 ms to each length: 2000 becomes 2020 and 1000 becomes 1020. The "set" itself
			// logs nothing.
			host.Run("set fixVideoPeriodMs 20");
			Assert.Equal(NCommon.TError.none, host.Run("video " + Avi(440, 2) + " program 0"));
			Assert.Equal(NCommon.TError.none, host.Run("video " + Wav(880) + " student 500"));
			Assert.Equal(new[] {
				"EventCall annotationCreated annotationPeriod=2020 annotationType=avqVideo",
				"EventCall annotationCreated annotationPeriod=1020 annotationType=avqVideo" }, host.iLog);
			List<NCommon.IAnnotationPlay> annotations = Annotations(host);
			Assert.Equal(2, annotations.Count);
			Assert.Equal(320, annotations[0].VideoWidth);
			// A sound-only clip gets no window.
			Assert.Null(((NCommon.CAnnotationPlay)annotations[1]).iForm);
		}

		[Fact]
		public void OpensQuickTimeMovie()
		{
			CHost host = NewHost();
			string mov = Media("2.mov", "-f lavfi -i testsrc=size=160x120 -f lavfi -i sine -t 2 -c:v mpeg4");
			Assert.Equal(NCommon.TError.none, host.Run("qt " + mov + " program 0"));
			// No correction is set here, so the length stays 2000.
			Assert.Equal(new[] { "EventCall annotationCreated annotationPeriod=2000 annotationType=avqQT" }, host.iLog);
			Assert.Equal(120, Annotations(host)[0].VideoHeight);
		}

		[Fact]
		public void PlaysRtpClipAndClosesOnlyItsStream()
		{
			CHost host = NewHost();
			string sdp = TextFile("clip.sdp", "v=0\r\nc=IN IP4 127.0.0.1/127\r\nm=audio 5002 RTP/AVP 0\r\nm=video 5004 RTP/AVP 96\r\n");
			host.Run("video " + Wav(880) + " program 0");
			host.Run("rtp file://" + sdp + " program 0");
			VideoBox box = (VideoBox)((NCommon.CAnnotationPlay)Annotations(host)[1]).iForm;
			Assert.Equal("rtp://@127.0.0.1:5004", box.vlcControl.Text);
			host.iLog.Clear();
			// Only the RTP clip, id 2, is closed; the WAV clip with id 1 stays.
			host.Run("CloseStream");
			Assert.Equal(new[] { "EventCall stream_closed annotationId=2" }, host.iLog);
		}

		[Fact]
		public void ReportsClipsThatCannotBeOpened()
		{
			CHost host = NewHost();
			string text = TextFile("clip.txt", "no media");
			Assert.Equal(NCommon.TError.generic_ff_codecerror, host.Run("video " + text + " program 0"));
			// The expected order of errorstr and errorint differs between the two failures.
			Assert.Equal(NCommon.TError.quicktime_open_failed, host.Run("qt " + iDir + "/missing.mov program 0"));
			Assert.Equal(new[] {
				"EventCall stream_closed annotationId=1",
				"SetProperty errorstr=UnSupported fileformat. Check codecs",
				"SetProperty errorint=generic_ff_codecerror",
				"AsyncEventCallback resync",
				"EventCall stream_closed annotationId=2",
				"SetProperty errorint=quicktime_open_failed",
				"SetProperty errorstr=Quicktime movie cannot be opened, Check if quicktime is installed",
				"AsyncEventCallback resync" }, host.iLog);
			// Clips that failed to open are not kept, though they used ids 1 and 2.
			Assert.Empty(Annotations(host));
		}

		// a program AVI of 440 Hz at 0 and at 1.5 s, a student WAV of 880 Hz at 0.5 s
		private static CHost TwoTracks()
		{
			CHost host = NewHost();
			host.Run("video " + Avi(440, 1) + " program 0");
			host.Run("video " + Avi(440, 1) + " program 1500");
			host.Run("video " + Wav(880) + " student 500");
			host.Run("set wavaudiofile " + iDir + "/out.wav");
			host.Run("set mp3audiofile " + iDir + "/out.mp3");
			host.Run("set wmaaudiofile " + iDir + "/out.wma");
			// Sets the 64 kbit/s that the WMA case expects.
			host.Run("SetProfile 64");
			// Cleared so that Save sees only the lines of the save.
			host.iLog.Clear();
			return host;
		}

		// runs a save, which must succeed and leave no temp WAV or folder
		private static void Save(CHost aHost, string aSave)
		{
			aHost.Run(aSave);
			Assert.Contains("AsyncEventCallback directX_ready", aHost.iLog);
			// The save reports success as the last line.
			Assert.Equal("DirectXReady none _ProgramWavReady", aHost.iLog[aHost.iLog.Count-1]);
			// Neither the temp folder nor the track WAVs named with this process id may be left
			// behind.
			Assert.Empty(Directory.GetFileSystemEntries(Path.GetTempPath(), "PridelioTmp*" + Process.GetCurrentProcess().Id + "*"));
		}

		// the tone of each half second from 0.1 s on, by zero crossings of the left channel
		[Theory]
		[InlineData("SaveAsWav", new[] { 440, 440, 0, 440, 440 })]
		[InlineData("SaveStudentAsWav", new[] { 0, 880, 880 })]
		[InlineData("BothAsWav", new[] { 440, 880, 880, 440, 440 })]
		public void SavesTrackMixAsWav(string aSave, int[] aTones)
		{
			Save(TwoTracks(), aSave);
			byte[] wav = File.ReadAllBytes(iDir + "/out.wav");
			// One 0.5 s step is 22050 frames of 4 bytes after the 44-byte header; SaveAsWav runs
			// to 2.5 s, five steps.
			Assert.Equal(aTones.Length * 22050 * 4, wav.Length - 44);
			for (int k = 0; k < aTones.Length; k++)
			{
				int crossings = 0;
				// From 0.1 s to 0.4 s of each step, 13230 frames; a frame is 4 bytes, so 48+s*4 is
				// the next frame's left sample.
				for (int s = 4410 + k * 22050; s < 17640 + k * 22050; s++)
					if ((BitConverter.ToInt16(wav, 44 + s * 4) < 0) != (BitConverter.ToInt16(wav, 48 + s * 4) < 0))
						crossings++;
				// A tone of f Hz crosses zero 2f times per second, 0.6f in 0.3 s; 264 crossings
				// give 440.
				Assert.InRange(crossings / 0.6, aTones[k] - 5, aTones[k] + 5);
			}
		}

		[Theory]
		[InlineData("SaveStudentAsMp3", "out.mp3", "mp3,128000")]
		[InlineData("BothAsWma", "out.wma", "wmav2,64000")]
		public void EncodesTrackMix(string aSave, string aFile, string aStream)
		{
			string output;
			Save(TwoTracks(), aSave);
			// The student MP3 gets no profile and ends at ffmpeg's 128000; the WMA gets 64000 from
			// SetProfile.
			Module1.RunTool("ffprobe", "-show_entries stream=codec_name,bit_rate -of csv=p=0 " + iDir + "/" + aFile, out output);
			Assert.Equal(aStream, output.Trim());
		}

		[Fact]
		public void TrackWithoutSoundIsReported()
		{
			CHost host = NewHost();
			host.Run("video " + Avi(440, 1) + " program 0");
			host.iLog.Clear();
			// Only a program clip exists, so the student track has no sound and the errorstr line
			// is empty.
			host.Run("SaveStudentAsWav");
			Assert.Equal(new[] {
				"SetProperty errorstr=",
				"SetProperty errorint=no_audio_on_track",
				"AsyncEventCallback resync",
				"AsyncEventCallback directX_ready",
				"DirectXReady no_audio_on_track _ProgramWavReady" }, host.iLog);
		}

		private static DVDPlayerNET.CDvd Dvd(CHost aHost)
		{
			// The DVD window is private, so it is read by reflection.
			return (DVDPlayerNET.CDvd)typeof(CDirectX).GetField("iDvdForm", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(aHost.iDirectX);
		}

		[Fact]
		public void DrivesTheDvdWindow()
		{
			CHost host = NewHost();
			// Chapter goes 1, 2, 3, 2; FwDvd is the last state change, TitleMenuDvd the last menu.
			foreach (string command in new[] { "StartDvdPlayer", "PlayDvd", "PauseDvd", "FwDvd", "NextChDvd", "NextChDvd", "PrevChDvd", "RootMenuDvd", "TitleMenuDvd", "dvd_key Down", "FullScreenDvd" })
				host.Run(command);
			DVDPlayerNET.CDvd dvd = Dvd(host);
			Assert.Equal("fast forward", dvd.iState);
			Assert.Equal(2, dvd.iChapter);
			Assert.Equal("title menu", dvd.iMenu);
			Assert.Equal(Keys.Down, dvd.iLastKey);
			Assert.True(dvd.iFullScreen);
			// Stopping leaves the window open; CloseDvd disposes it.
			host.Run("StopDvd");
			Assert.Equal("stopped", dvd.iState);
			host.Run("CloseDvd");
			Assert.True(dvd.IsDisposed);
			Assert.Equal(new[] {
				"DirectXReady none _dvdstarted",
				"DirectXReady none _dvdmajorframe",
				"AsyncEventCallback eot",
				"AsyncEventCallback pause",
				"AsyncEventCallback invalidate",
				"AsyncEventCallback invalidate" }, host.iLog);
		}

		[Fact]
		public void PlayDvdAfterCloseDvdMakesANewWindow()
		{
			CHost host = NewHost();
			host.Run("StartDvdPlayer");
			DVDPlayerNET.CDvd closed = Dvd(host);
			host.Run("CloseDvd");
			host.Run("PlayDvd");
			// PlayDvd after CloseDvd must open a new window, not reuse the disposed one.
			Assert.NotSame(closed, Dvd(host));
			Assert.False(Dvd(host).IsDisposed);
			Assert.Equal("playing", Dvd(host).iState);
		}
	}
}
