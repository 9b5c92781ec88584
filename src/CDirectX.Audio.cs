/*
 * Mixes the sound of the clips of one track, or of both tracks, into a 16-bit stereo 44.1 kHz WAV
 * and hands that to ffmpeg for MP3 or WMA. MixTrack probes and decodes each clip into a temp
 * folder named with the process id, then MixItems sums those WAVs at their start times into the
 * track's temp WAV; the save helpers copy that file or pass it to Encode, whose target path comes
 * from a host property. A failing step returns its TError, and the later steps pass it on without
 * running ffmpeg.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using NDxsPlay;

namespace NDirectX
{
	public partial class CDirectX
	{
		/// <summary>
		/// Rate of every decoded clip and of the mix, so milliseconds turn into samples with one
		/// factor.
		/// </summary>
		private const int iSampleRate = 44100;

		private NCommon.TError ConvertTrackToWav(string file, NCommon.TTrackConvert convert)
		{
			// TTrackConvert.both selects the program track; every other value selects the student
			// track.
			NCommon.TAnnotationType type = NCommon.TAnnotationType.student;
			if (convert == NCommon.TTrackConvert.both)
				type = NCommon.TAnnotationType.program;
			NCommon.TError ret = MixTrack(type);
			if (ret == NCommon.TError.none)
				File.Copy(TrackWav(type), file, true);
			return ret;
		}

		private NCommon.TError ConvertProgramTrackToMp3()
		{
			return Encode(MixTrack(NCommon.TAnnotationType.program), TrackWav(NCommon.TAnnotationType.program), NCommon.TProperty.mp3audiofile, "libmp3lame", 0);
		}

		private NCommon.TError ConvertProgramTrackToWma(int profile)
		{
			return Encode(MixTrack(NCommon.TAnnotationType.program), TrackWav(NCommon.TAnnotationType.program), NCommon.TProperty.wmaaudiofile, "wmav2", profile);
		}

		private NCommon.TError ConvertStudentTrackToMp3()
		{
			return Encode(MixTrack(NCommon.TAnnotationType.student), TrackWav(NCommon.TAnnotationType.student), NCommon.TProperty.mp3audiofile, "libmp3lame", 0);
		}

		private NCommon.TError ConvertStudentTrackToWma(int profile)
		{
			return Encode(MixTrack(NCommon.TAnnotationType.student), TrackWav(NCommon.TAnnotationType.student), NCommon.TProperty.wmaaudiofile, "wmav2", profile);
		}

		private NCommon.TError MixTogether()
		{
			return MixTogether(iPlayerApi.GetProperty<string>(NCommon.TProperty.wavaudiofile));
		}

		private NCommon.TError MixTogetherMp3()
		{
			// Same folder as MixTrack's clip WAVs.
			string wav = TempName("PridelioTmp")+"\\both.wav";
			return Encode(MixTogether(wav), wav, NCommon.TProperty.mp3audiofile, "libmp3lame", 0);
		}

		private NCommon.TError MixTogetherWma(int profile)
		{
			string wav = TempName("PridelioTmp")+"\\both.wav";
			return Encode(MixTogether(wav), wav, NCommon.TProperty.wmaaudiofile, "wmav2", profile);
		}

		// the program mix and the student mix, summed, into aFile; both tracks must have sound
		private NCommon.TError MixTogether(string aFile)
		{
			List<MixItem> items = new List<MixItem>();
			// Every annotation type is mixed first; one with no sound ends the call with its error
			// and nothing is written.
			foreach (NCommon.TAnnotationType type in Enum.GetValues(typeof(NCommon.TAnnotationType)))
			{
				NCommon.TError ret = MixTrack(type);
				if (ret != NCommon.TError.none)
					return ret;
				MixItem item = new MixItem();
				item.strWav = TrackWav(type);
				item.iDuration = -1;
				item.TrackType = type;
				items.Add(item);
			}
			return MixItems(items, aFile);
		}

		// aName and the process id in the temp folder, joined as the save methods join them
		private string TempName(string aName)
		{
			string tempPath = Path.GetTempPath();
			// Avoids a doubled separator; RunTool later turns the backslashes into this system's
			// separator.
			if (tempPath.EndsWith("\\"))
				tempPath = tempPath.Remove(tempPath.Length-1, 1);
			return tempPath+"\\"+aName+Convert.ToString(Process.GetCurrentProcess().Id);
		}

		private string TrackWav(NCommon.TAnnotationType aType)
		{
			if (aType == NCommon.TAnnotationType.program)
				return TempName("PridelioTmpprog")+".wav";
			return TempName("PridelioTmpstud")+".wav";
		}

		// encodes aWav with aCodec into the file of aTarget, at aProfile kbit/s when one is set
		private NCommon.TError Encode(NCommon.TError aMixed, string aWav, NCommon.TProperty aTarget, string aCodec, int aProfile)
		{
			string output;
			if (aMixed != NCommon.TError.none)
				return aMixed;
			// A profile of 0 leaves the bit rate to ffmpeg.
			string rate = aProfile > 0 ? " -b:a "+aProfile+"k" : "";
			if (Module1.RunTool("ffmpeg", "-y -i \""+aWav+"\" -c:a "+aCodec+rate+" \""+iPlayerApi.GetProperty<string>(aTarget)+"\"", out output) != 0)
				return NCommon.TError.generic_ff_codecerror;
			return NCommon.TError.none;
		}

		/// <summary>
		/// Decodes the sound of the track's clips into the temp folder and mixes it into the
		/// track's temp WAV. RTP clips are live and stay out.
		/// </summary>
		private NCommon.TError MixTrack(NCommon.TAnnotationType aType)
		{
			List<MixItem> items = new List<MixItem>();
			string folder = TempName("PridelioTmp");
			string output;
			{ using (new NCommon.SingleLock(annotations)) {
				foreach (NCommon.CAnnotationPlay anno in annotations)
				{
					if (anno.iAnnotationType != aType || anno.iAVQTrackType == NCommon.TAVQTrackType.avqRTP)
						continue;
					// ffprobe prints one index per audio stream; empty output means the clip has
					// no sound and is skipped.
					if (Module1.RunTool("ffprobe", "-select_streams a -show_entries stream=index -of csv=p=0 \""+anno.iFilename+"\"", out output) != 0)
						return NCommon.TError.generic_ff_codecerror;
					if (output.Trim().Length == 0)
						continue;
					MixItem item = new MixItem();
					// Named by annotation id, so clips of one track never overwrite each other's
					// WAV.
					item.strWav = folder+"\\"+Convert.ToString(anno.iId)+".wav";
					item.iStart = (int)anno.iStart;
					item.iDuration = (int)anno.iPeriod;
					item.TrackType = aType;
					Directory.CreateDirectory(folder);
					if (Module1.RunTool("ffmpeg", "-y -i \""+anno.iFilename+"\" -vn -c:a pcm_s16le -ar "+iSampleRate+" \""+item.strWav+"\"", out output) != 0)
						return NCommon.TError.generic_ff_codecerror;
					items.Add(item);
				}
			}}
			// A track whose clips are all RTP or silent yields no_audio_on_track.
			if (items.Count == 0)
				return NCommon.TError.no_audio_on_track;
			return MixItems(items, TrackWav(aType));
		}

		/// <summary>
		/// Places each item at its iStart, cuts it at its iDuration (ms; negative keeps it whole)
		/// and writes the sum, clipped to 16 bits, as stereo PCM into aFile. A mono item goes to
		/// both channels.
		/// </summary>
		private NCommon.TError MixItems(List<MixItem> aItems, string aFile)
		{
			int end = 0;
			foreach (MixItem item in aItems)
			{
				item.fsWav = new FileStream(item.strWav, FileMode.Open, FileAccess.Read);
				item.brWav = new BinaryReader(item.fsWav);
				int frames = ReadWavHeader(item);
				if (item.iDuration >= 0)
					frames = Math.Min(frames, (int)((long)item.iDuration*iSampleRate/1000));
				// Example: iStart 1500 ms starts at frame 66150.
				item.iStartSample = (int)((long)item.iStart*iSampleRate/1000);
				item.iEndSample = item.iStartSample + frames;
				end = Math.Max(end, item.iEndSample);
			}
			using (BinaryWriter bw = new BinaryWriter(new FileStream(aFile, FileMode.Create)))
			{
				bw.Write(Encoding.ASCII.GetBytes("RIFF"));
				// RIFF size is the 36 header bytes after this field plus the data, 4 bytes per
				// stereo frame.
				bw.Write(36 + end*4);
				bw.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
				bw.Write(16);
				bw.Write((short)1);
				bw.Write((short)2);
				bw.Write(iSampleRate);
				bw.Write(iSampleRate*4);
				bw.Write((short)4);
				bw.Write((short)16);
				bw.Write(Encoding.ASCII.GetBytes("data"));
				bw.Write(end*4);
				for (int s = 0; s < end; s++)
				{
					int[] sum = new int[2];
					foreach (MixItem item in aItems)
					{
						if (s < item.iStartSample || s >= item.iEndSample)
							continue;
						int sample = 0;
						// At least two passes: for a mono item the second pass reuses the sample
						// of the first, and channels beyond two are read only to keep the reader
						// on frame boundaries.
						for (int c = 0; c < Math.Max(2, item.iChannels); c++)
						{
							if (c < item.iChannels)
								sample = item.brWav.ReadInt16();
							if (c < 2)
								sum[c] += sample;
						}
					}
					foreach (int value in sum)
						bw.Write((short)Math.Max(short.MinValue, Math.Min(short.MaxValue, value)));
				}
			}
			foreach (MixItem item in aItems)
				item.brWav.Close();
			return NCommon.TError.none;
		}

		// reads the chunks of the item's WAV up to its data; returns the data's length in frames
		private int ReadWavHeader(MixItem aItem)
		{
			// Skips "RIFF", its size and "WAVE".
			aItem.brWav.ReadBytes(12);
			while (true)
			{
				string id = Encoding.ASCII.GetString(aItem.brWav.ReadBytes(4));
				int size = aItem.brWav.ReadInt32();
				if (id == "data")
					return size/(2*aItem.iChannels);
				// Chunks are padded to an even length.
				byte[] chunk = aItem.brWav.ReadBytes(size + (size & 1));
				if (id == "fmt ")
					aItem.iChannels = BitConverter.ToInt16(chunk, 2);
			}
		}
	}
}
