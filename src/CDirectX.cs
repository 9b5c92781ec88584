/*
 * Plays local media for the host through NCommon.IPlayerApiDX: it opens video, RTP and QuickTime
 * annotations, keeps the ones it adds in a list, and reports back through properties, synchronous
 * EventCall calls and asynchronous callbacks. Data goes to the host in two steps: a property
 * container, or the global error properties, is filled first, and then the event that reads them
 * is fired. Each export method runs one mix or conversion routine of this class and reports any
 * error. It then signals directX_ready, deletes this process's temporary files on success, and
 * ends with DirectXReady. The DVD methods create a CDvd form when there is none and forward each
 * command to it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using DVDPlayerNET;
using NDxsPlay;
using NQtControl;

namespace NDirectX
{
	/// <summary>
	/// Summary description for CDirectX.
	/// </summary>
	public partial class CDirectX : IDisposable
	{
		///////////////////////////////////////////////////////////////////////////////////
		////////// member data     
		private NCommon.IPlayerApiDX iPlayerApi;
		/// <summary>
		/// Encoding profile, set only through SetProfile, and passed unchanged to the WMA mix and
		/// conversion routines.
		/// </summary>
		private int iProfile;
		/// <summary>
		/// The constructor sets both of these read flags to false.
		/// </summary>
		private Boolean fixAudioPeriodRead;
		private Boolean fixVideoPeriodRead;
		private int fixAudioPeriodMs;
		private int fixVideoPeriodMs;

		/// <summary>
		/// The stored form becomes the Owner of each VideoBox that CreateVideoAnnotationHandler
		/// builds; if it is never set, the boxes get no owner.
		/// </summary>
		public void SetGuiForm(Form aGuiForm)
		{
			iGuiForm = aGuiForm;
		}
		private Form iGuiForm;
		/// <summary>
		/// Holds the annotations that CreateVideoAnnotationHandler added. CloseStream and
		/// GetAnnotations lock on this list. ReleaseResources disposes the media of each entry and
		/// then sets the list to null.
		/// </summary>
		private List<NCommon.CAnnotationPlay> annotations;

		public float fPlayRate;
		public float fPrevPlayRate;
		/// <summary>
		/// Created in the constructor and closed in ReleaseResources.
		/// </summary>
		public Mutex mut;
		/// <summary>
		/// Delegate types whose signatures match CreateNewVideoBox and
		/// CreateVideoAnnotationHandler.
		/// </summary>
		private delegate VideoBox CreateNewVideoBoxDelegate();
		private delegate object CreateVideoAnnotationDelegate(NCommon.CAnnotationPlay anno, uint props);
		public bool bAdinternal;

		/// <summary>
		/// StartDvdPlayer creates this form, as do PlayDvd and any DVD command that finds it null;
		/// ReleaseResources disposes it.
		/// </summary>
		DVDPlayerNET.CDvd iDvdForm;
		Form iParentForm;

		/// <summary>
		/// Describes one audio source for mixing: its WAV path with the open stream and reader, its
		/// start and duration, its channel count, the sample range to read, and its track type.
		/// </summary>
		public class MixItem
		{
			public string strWav;
			public FileStream fsWav;
			public BinaryReader brWav;
			public int iStart;
			public int iDuration;
			public int iChannels;
			public int iStartSample;
			public int iEndSample;
			public NCommon.TAnnotationType TrackType;
		}

		/// <summary>
		/// Forwards the key to the DVD form; unlike the other DVD commands, this one never creates
		/// the form, so a DVD method must have run first.
		/// </summary>
		public void dvd_key (KeyEventArgs e) {
			iDvdForm.dvd_key(e);
		}

		// needed to close buffered streams
		public void CloseStream()
		{
			{ using (new NCommon.SingleLock(annotations)) {
				// Only RTP annotations get a stream_closed event, and each one gets a fresh
				// property container that carries its own id.
				foreach (NCommon.CAnnotationPlay tmp in annotations)
				{
					if (tmp.iAVQTrackType == NCommon.TAVQTrackType.avqRTP)
					{
						uint props = iPlayerApi.GetPropertyContainer();
						iPlayerApi.SetProperty(NCommon.TProperty.annotationId, (long)tmp.iId, props);
						iPlayerApi.EventCall(NCommon.TEventCall.stream_closed, props);
					}
				}
			}}
		}


		///////////////////////////////////////////////////////////////////////////////////
		////////// constructor 

		public CDirectX(NCommon.IPlayerApiDX aPlayerApi)
		{
			// The host interface is kept for every later property and event call. The annotation
			// list starts empty.
			iPlayerApi = aPlayerApi;
			mut = new Mutex();
			bAdinternal = false;
			annotations = new List<NCommon.CAnnotationPlay>();
			fixAudioPeriodRead = false;
			fixVideoPeriodRead = false;
		}

		///////////////////////////////////////////////////////////////////////////////////
		////////// destructor 
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		private void ReleaseResources()
		{
			// The null check lets this run after annotations has been cleared. Video and QuickTime
			// objects are disposed, but the list itself is not locked here.
			if( annotations != null)
			{
				foreach (NCommon.CAnnotationPlay tmp in annotations)
				{
					if (tmp.iVideo != null)
						tmp.iVideo.Dispose();
					if (tmp.iQtMedia != null)
						tmp.iQtMedia.Dispose();
				}
			}
			if( iDvdForm != null)
				iDvdForm.Dispose();
			// The mutex is closed and the references are dropped, so the instance must not be used
			// after disposal.
			mut.Close();
			iPlayerApi = null;
			annotations = null;
		}

		/// <summary>
		/// Builds a WAV path in the temp folder from the file name after the last backslash: dots
		/// become hyphens and -temp.wav is appended. For example, D:\a\clip.avi with TEMP set to
		/// C:\Tmp gives C:\Tmp\clip-avi-temp.wav. TEMP is tried first, then TMP; if neither is set,
		/// the input path is returned unchanged.
		/// </summary>
		public string getTempWav(string infile)
		{
			string outfile = null;
			int i;
			string tmppath;
			string temppath;
			string fs = "\\";

			temppath      = null;
			outfile = null;
			
			// The scan runs backwards so that only the last separator counts; the file name is
			// everything after it.
			for (i=infile.Length-1; i>=0; i--)
			{
				if (infile.Substring(i,1).Equals(fs))
				{
					outfile = infile.Substring(i+1, infile.Length-(i+1));
					break;
				}
			}
			outfile = outfile.Replace(".","-");
			outfile = outfile + "-temp.wav";
			tmppath = Environment.GetEnvironmentVariable("TEMP");
			if (tmppath == null) 
			{
				tmppath = Environment.GetEnvironmentVariable("TMP");
				if (tmppath == null) 
				{
					return infile;
				} 
				else 
				{
					temppath = tmppath + "\\" + outfile;
					return temppath;
				}
            }
            else 
			{
				temppath = tmppath + "\\" + outfile;
				return temppath;
			}
		}
		///////////////////////////////////////////////////////////////////////////////////
		////////// mapps 
		// get the annotaions
		public List<NCommon.IAnnotationPlay> GetAnnotations()
		{
			// Copies the entries into a new list while holding the lock, so the caller iterates
			// its own list; the annotation objects themselves are the same references, not copies.
			List<NCommon.IAnnotationPlay> listAnno = null;
			{ using (new NCommon.SingleLock(annotations)) {
				listAnno = new List<NCommon.IAnnotationPlay>();
				NCommon.CAnnotationPlay lAnno = null;
				foreach (NCommon.CAnnotationPlay lpAnno in annotations)
				{
					lAnno = lpAnno;
					listAnno.Add(lAnno);
				}
				return listAnno;
			}}
		}

		///////////////////////////////////////////////////////////////////////////////////
		////////// member functions 

		public void SetProfile (int aProfile){
			iProfile= aProfile;
		}
		/// <summary>
		/// CreateControl forces the box to be created, including its window handle, before it is
		/// returned.
		/// </summary>
		private VideoBox CreateNewVideoBox()
		{
			VideoBox vb = null;
			vb = new VideoBox();
			vb.CreateControl();
			return vb;
		}
		/// <summary>
		/// Opens the media of one annotation according to its track type, attaches it to a new
		/// VideoBox, and fills in its period and video size. It then adds the annotation to the
		/// list, writes annotationPeriod and annotationType into props, and fires
		/// annotationCreated. A codec or QuickTime open failure sends stream_closed, sets the error
		/// properties, requests resync and returns that error without adding the annotation.
		/// Exceptions caught by the outer handlers set the error properties, request resync, and
		/// the method returns TError.none.
		/// </summary>
		private object CreateVideoAnnotationHandler(NCommon.CAnnotationPlay anno, uint props)
		{
			VideoBox tempform = null, tempform2 = null;
			VideoBox vb = null;
			string rtpvidurl = null;
			string[] optionsVLC;
			string stream_url = null;
			int iBackHandle = 0;
			int rc = 0;
			Int32 vidW, vidH;
			vidW = vidH = 0;

			try {
				if(anno.iAVQTrackType == NCommon.TAVQTrackType.avqVideo) {
					tempform = new VideoBox();
					tempform.CreateControl();
					// The GUI form, when set, becomes the Owner of the box.
					if(this.iGuiForm!=null) {
						tempform.Owner = this.iGuiForm;
					}
					try {
						// An existing Video object is reused. Otherwise a new one is built from
						// the file, the pluginDirectXDir property and the box.
						if (anno.iVideo == null) {
							anno.iVideo = new Video(anno.iFilename, iPlayerApi.GetProperty<string>(NCommon.TProperty.pluginDirectXDir), tempform);
						}
						anno.iForm = tempform;
						anno.iOwner = tempform;
                    }
                    catch (COMException) {
						// On a COM failure the partly built video and its box are disposed. The
						// host then gets stream_closed for this annotation, followed by the codec
						// error.
						if (anno.iVideo != null) {
							anno.iVideo.Dispose();
						}
						anno.iVideo= null;
						tempform.Dispose();
						uint props1 = iPlayerApi.GetPropertyContainer();
						iPlayerApi.SetProperty(NCommon.TProperty.annotationId, (long)anno.iId, props1);
						iPlayerApi.EventCall(NCommon.TEventCall.stream_closed, props1);
						iPlayerApi.SetProperty(NCommon.TProperty.errorstr, "UnSupported fileformat. Check codecs");
						iPlayerApi.SetProperty(NCommon.TProperty.errorint, (long)NCommon.TError.generic_ff_codecerror);
						iPlayerApi.AsyncEventCallback(NCommon.TEventCallback.resync);
						return NCommon.TError.generic_ff_codecerror;
					}
					// A negative period means it is unknown. It is then computed as the video
					// duration divided by CTimingConv._100nanosec_per_millisec, plus the value
					// from ReadVideoPeriodFixValue. A period that is already set is kept.
					if(anno.iPeriod < 0)
				        anno.iPeriod = (long)((anno.iVideo.Duration / NCommon.CTimingConv._100nanosec_per_millisec) + ReadVideoPeriodFixValue());

					// The video is paused after opening, and its dimensions are stored as short
					// values.
					anno.iVideo.Pause();
					anno.VideoHeight = (short) anno.iVideo.DimensionsY;
					anno.VideoWidth  = (short) anno.iVideo.DimensionsX;
					// With no picture height, the form and owner are cleared, so the annotation is
					// kept without a display box.
					if(anno.VideoHeight <= 0) {
						anno.iForm = null;
						anno.iOwner = null;
					}
				} else if (anno.iAVQTrackType == NCommon.TAVQTrackType.avqRTP) {
					// For RTP, the SDP text is downloaded from the annotation's filename and the
					// stream address is taken from it. The box's embedded player then plays that
					// address with no options. Only iForm is set here; iOwner and iPeriod are left
					// as they were.
					vb = new VideoBox();
					if(this.iGuiForm!=null) {
						vb.Owner = this.iGuiForm;
					}
					anno.iForm = vb;
					// Download SDP file from given URL:     
					stream_url = vb.DownloadSDPFromURL(anno.iFilename);
					rtpvidurl = vb.FindRTPAddressFromSDP(stream_url); 
                    // Play the video from the detected address:
					vb.ShowVLCControl();
					optionsVLC = new string[0];
					vb.vlcControl.Play(rtpvidurl, optionsVLC);
				} else if (anno.iAVQTrackType == NCommon.TAVQTrackType.avqQT) { // quicktime source
					// The QuickTime control is created with the annotation id and initialised. A
					// file is opened into the box's window handle only when InitQtPlayer returns
					// 0.
					tempform2 = new VideoBox();
					if(this.iGuiForm!=null) {
						tempform2.Owner = this.iGuiForm;
					}
					anno.iForm = tempform2;
					anno.iOwner = tempform2;
					anno.iQtMedia = new CQtControl((int)anno.iId);
					iBackHandle = anno.iQtMedia.InitQtPlayer();
					if(iBackHandle == 0) {
						anno.iQtMedia.Owner(tempform2);
						IntPtr Ih = anno.iForm.Handle;
						rc = anno.iQtMedia.QtOpenFile(anno.iFilename,Ih);
					}
					// Either a non-zero init result or a non-zero open result counts as failure.
					// The init check is needed because rc stays 0 when the open step was skipped.
					if (iBackHandle != 0 || rc != 0)  {
						if(anno.iQtMedia != null) {
							anno.iQtMedia.Dispose();
						}
						anno.iQtMedia = null;
						tempform2.Dispose();
						anno.iForm = null;
						anno.iOwner = null;

						uint props1 = iPlayerApi.GetPropertyContainer();
						iPlayerApi.SetProperty(NCommon.TProperty.annotationId, (long)anno.iId, props1);
						iPlayerApi.EventCall(NCommon.TEventCall.stream_closed, props1);
						iPlayerApi.SetProperty(NCommon.TProperty.errorint, (long)NCommon.TError.quicktime_open_failed);
						iPlayerApi.SetProperty(NCommon.TProperty.errorstr, "Quicktime movie cannot be opened, Check if quicktime is installed");
						iPlayerApi.AsyncEventCallback(NCommon.TEventCallback.resync);
						return NCommon.TError.quicktime_open_failed;
					}
					rc = anno.iQtMedia.QtPause();
                    try {
						// An unknown period is taken as the QuickTime size scaled by
						// CTimingConv._10millisec_per_1sec. If that throws, only files ending in
						// .sdp get a period of 1000; any other file keeps its negative period.
						if(anno.iPeriod < 0)
							anno.iPeriod   = (long)(anno.iQtMedia.QtGetSize()*NCommon.CTimingConv._10millisec_per_1sec);
                    } catch (Exception) {
						if(anno.iFilename.ToLowerInvariant().EndsWith(".sdp")) {
							anno.iPeriod   = 1000;
                        }
                    }
					anno.iQtMedia.QtGetVideoDimesion(ref vidW,ref vidH);
					anno.VideoHeight = (short) vidH;
					anno.VideoWidth  = (short) vidW;
					// Only a size of 0 by 0 clears the form and owner, whereas the video branch
					// tests the height alone.
					if(vidW == 0 && vidH == 0) {
						anno.iForm = null;
						anno.iOwner = null;
					}
				}
				// Every track type reaches this step, including types that match no branch above;
				// such annotations are added with no media opened.
				annotations.Add(anno);
				iPlayerApi.SetProperty(NCommon.TProperty.annotationPeriod,
					anno.iPeriod,
					props);
				iPlayerApi.SetProperty(NCommon.TProperty.annotationType, anno.iAVQTrackType, props);
				iPlayerApi.EventCall(NCommon.TEventCall.annotationCreated, props);
            }
            catch (COMException e) {
                iPlayerApi.SetProperty(
					NCommon.TProperty.errorint, 
					(long)NCommon.TError.dx_comexception);
				iPlayerApi.SetProperty(
					NCommon.TProperty.errorstr, 
					e.Message);
				iPlayerApi.AsyncEventCallback(
					NCommon.TEventCallback.resync);
            }
            catch (NotSupportedException e) {
                iPlayerApi.SetProperty(
					NCommon.TProperty.errorint, 
					(long)NCommon.TError.create_video_annotation_exception);
				iPlayerApi.SetProperty(
					NCommon.TProperty.errorstr, 
					e.Message);
				iPlayerApi.AsyncEventCallback(
					NCommon.TEventCallback.resync);
            }
            catch (System.Exception e) {
                iPlayerApi.SetProperty(
					NCommon.TProperty.errorint, 
					(long)NCommon.TError.create_video_exception);
				iPlayerApi.SetProperty(
					NCommon.TProperty.errorstr, 
					e.Message);
				iPlayerApi.AsyncEventCallback(
					NCommon.TEventCallback.resync);
            }
			return NCommon.TError.none;
		}


		/// <summary>
		/// This is the export sequence the other Both and Save methods repeat. It runs the mix; on
		/// failure it sets errorstr to empty and errorint to the code and requests resync. It
		/// always signals directX_ready. On success it deletes this process's temporary prog and
		/// stud WAV files and its temp folder. It ends by reporting the result through DirectXReady
		/// with _ProgramWavReady.
		/// </summary>
		public void BothAsWav()
		{ 
			string tempPath = null;
			NCommon.TError retVal;

			retVal = MixTogether();
			if(NCommon.TError.none != retVal) {
				iPlayerApi.SetProperty(
					NCommon.TProperty.errorstr, "");
				iPlayerApi.SetProperty(
					NCommon.TProperty.errorint,
					(long)retVal);
				iPlayerApi.AsyncEventCallback(
					NCommon.TEventCallback.resync);
			}
			iPlayerApi.AsyncEventCallback(
				NCommon.TEventCallback.directX_ready);
			// Cleanup runs only on success, so a failed mix leaves the temporary files in place.
			if(NCommon.TError.none == retVal) 
			{
				// GetTempPath may end with a backslash, which is removed so that the names joined
				// below have exactly one separator. For example, C:\Tmp\ becomes C:\Tmp, and with
				// process id 42 the folder is C:\Tmp\ followed by the fixed prefix and 42.
				tempPath = Path.GetTempPath();
				if(tempPath.EndsWith("\\"))
				{
					tempPath = tempPath.Remove(tempPath.Length-1, 1);
				}
				// Each file and folder name contains the current process id, so only this
				// process's temporary files are targeted.
				CleanupProgStud(tempPath+"\\"+"PridelioTmpprog"+
					Convert.ToString(Process.GetCurrentProcess().Id)+".wav",
					tempPath+"\\"+"PridelioTmpstud"+
					Convert.ToString(Process.GetCurrentProcess().Id)+".wav");
				CleanUpTempFolder(tempPath+"\\"+"PridelioTmp"+Convert.ToString(Process.GetCurrentProcess().Id));
			}
			iPlayerApi.DirectXReady(retVal, NCommon.TEventCall._ProgramWavReady);
		}

		/// <summary>
		/// Same sequence as BothAsWav, but running the MP3 mix routine.
		/// </summary>
		public void BothAsMp3()
		{ 
			string tempPath = null;
			NCommon.TError retVal;

			retVal = MixTogetherMp3();
			if(NCommon.TError.none != retVal) {
				iPlayerApi.SetProperty(
					NCommon.TProperty.errorstr, "");
				iPlayerApi.SetProperty(
					NCommon.TProperty.errorint,
					(long)retVal);
				iPlayerApi.AsyncEventCallback(
					NCommon.TEventCallback.resync);
			}
			iPlayerApi.AsyncEventCallback(
				NCommon.TEventCallback.directX_ready);
			if(NCommon.TError.none == retVal) 
			{
				tempPath = Path.GetTempPath();
				if(tempPath.EndsWith("\\"))
				{
					tempPath = tempPath.Remove(tempPath.Length-1, 1);
				}
				CleanupProgStud(tempPath+"\\"+"PridelioTmpprog"+
					Convert.ToString(Process.GetCurrentProcess().Id)+".wav",
					tempPath+"\\"+"PridelioTmpstud"+
					Convert.ToString(Process.GetCurrentProcess().Id)+".wav");
				CleanUpTempFolder(tempPath+"\\"+"PridelioTmp"+Convert.ToString(Process.GetCurrentProcess().Id));
			}
			iPlayerApi.DirectXReady(retVal, NCommon.TEventCall._ProgramWavReady);
		}

		/// <summary>
		/// Same sequence, but running the WMA mix routine, which receives the profile set through
		/// SetProfile.
		/// </summary>
		public void BothAsWma()
		{ 
			string tempPath = null;
			NCommon.TError retVal;

			retVal = MixTogetherWma(iProfile);
			if(NCommon.TError.none != retVal) {
				iPlayerApi.SetProperty(
					NCommon.TProperty.errorstr, "");
				iPlayerApi.SetProperty(
					NCommon.TProperty.errorint,
					(long)retVal);
				iPlayerApi.AsyncEventCallback(
					NCommon.TEventCallback.resync);
			}
			iPlayerApi.AsyncEventCallback(
				NCommon.TEventCallback.directX_ready);
			if(NCommon.TError.none == retVal) 
			{
				tempPath = Path.GetTempPath();
				if(tempPath.EndsWith("\\"))
				{
					tempPath = tempPath.Remove(tempPath.Length-1, 1);
				}
				CleanupProgStud(tempPath+"\\"+"PridelioTmpprog"+
					Convert.ToString(Process.GetCurrentProcess().Id)+".wav",
					tempPath+"\\"+"PridelioTmpstud"+
					Convert.ToString(Process.GetCurrentProcess().Id)+".wav");
				CleanUpTempFolder(tempPath+"\\"+"PridelioTmp"+Convert.ToString(Process.GetCurrentProcess().Id));
			}
			iPlayerApi.DirectXReady(retVal, NCommon.TEventCall._ProgramWavReady);
		}

		/// <summary>
		/// Converts both tracks to the WAV path held in the wavaudiofile property. Unlike the other
		/// export methods, it signals directX_ready before touching the error properties and sets
		/// errorint even when the result is none. It always writes the fixed failure text and
		/// requests no resync.
		/// </summary>
		public void SaveAsWav()
		{
			string tempPath = null;
			NCommon.TError retVal;
			string waveConvertedFile = null;
			waveConvertedFile = iPlayerApi.GetProperty<string>(NCommon.TProperty.wavaudiofile);
			retVal = ConvertTrackToWav(waveConvertedFile, NCommon.TTrackConvert.both);
			iPlayerApi.AsyncEventCallback(
				NCommon.TEventCallback.directX_ready);
			iPlayerApi.SetProperty(
				NCommon.TProperty.errorint, (long)retVal);
			iPlayerApi.SetProperty(
				NCommon.TProperty.errorstr,
				"Saving Program track to Wav Failed. No audio on Program track");
			if(NCommon.TError.none == retVal) 
			{
				tempPath = Path.GetTempPath();
				if(tempPath.EndsWith("\\"))
				{
					tempPath = tempPath.Remove(tempPath.Length-1, 1);
				}
				CleanupProgStud(tempPath+"\\"+"PridelioTmpprog"+
					Convert.ToString(Process.GetCurrentProcess().Id)+".wav",
					tempPath+"\\"+"PridelioTmpstud"+
					Convert.ToString(Process.GetCurrentProcess().Id)+".wav");
				CleanUpTempFolder(tempPath+"\\"+"PridelioTmp"+Convert.ToString(Process.GetCurrentProcess().Id));
			}
			iPlayerApi.DirectXReady(retVal, NCommon.TEventCall._ProgramWavReady);
		}

		/// <summary>
		/// Same sequence as BothAsWav, converting the program track to MP3.
		/// </summary>
		public void SaveAsMp3()
		{
			string tempPath = null;
			NCommon.TError retVal;

			retVal = ConvertProgramTrackToMp3();
			if(NCommon.TError.none != retVal) {
				iPlayerApi.SetProperty(
					NCommon.TProperty.errorstr, "");
				iPlayerApi.SetProperty(
					NCommon.TProperty.errorint,
					(long)retVal);
				iPlayerApi.AsyncEventCallback(
					NCommon.TEventCallback.resync);
			}
			iPlayerApi.AsyncEventCallback(
				NCommon.TEventCallback.directX_ready);
			if(NCommon.TError.none == retVal) 
			{
				tempPath = Path.GetTempPath();
				if(tempPath.EndsWith("\\"))
				{
					tempPath = tempPath.Remove(tempPath.Length-1, 1);
				}
				CleanupProgStud(tempPath+"\\"+"PridelioTmpprog"+
					Convert.ToString(Process.GetCurrentProcess().Id)+".wav",
					tempPath+"\\"+"PridelioTmpstud"+
					Convert.ToString(Process.GetCurrentProcess().Id)+".wav");
				CleanUpTempFolder(tempPath+"\\"+"PridelioTmp"+Convert.ToString(Process.GetCurrentProcess().Id));
			}
			iPlayerApi.DirectXReady(retVal, NCommon.TEventCall._ProgramWavReady);
		}

		/// <summary>
		/// Same sequence, converting the program track to WMA with iProfile.
		/// </summary>
		public void SaveAsWma()
		{ 
			string tempPath = null;
			NCommon.TError retVal;
			retVal = ConvertProgramTrackToWma(iProfile);
			if(NCommon.TError.none != retVal) {
				iPlayerApi.SetProperty(
					NCommon.TProperty.errorstr, "");
				iPlayerApi.SetProperty(
					NCommon.TProperty.errorint,
					(long)retVal);
				iPlayerApi.AsyncEventCallback(
					NCommon.TEventCallback.resync);
			}
			iPlayerApi.AsyncEventCallback(
				NCommon.TEventCallback.directX_ready);
			if(NCommon.TError.none == retVal) 
			{
				tempPath = Path.GetTempPath();
				if(tempPath.EndsWith("\\"))
				{
					tempPath = tempPath.Remove(tempPath.Length-1, 1);
				}
				CleanupProgStud(tempPath+"\\"+"PridelioTmpprog"+
					Convert.ToString(Process.GetCurrentProcess().Id)+".wav",
					tempPath+"\\"+"PridelioTmpstud"+
					Convert.ToString(Process.GetCurrentProcess().Id)+".wav");
				CleanUpTempFolder(tempPath+"\\"+"PridelioTmp"+Convert.ToString(Process.GetCurrentProcess().Id));
			}
			iPlayerApi.DirectXReady(retVal, NCommon.TEventCall._ProgramWavReady);
		}

		/// <summary>
		/// Converts a single track (TTrackConvert.single) to the wavaudiofile path, with the full
		/// error sequence of BothAsWav.
		/// </summary>
		public void SaveStudentAsWav()
		{
			string tempPath = null;
			NCommon.TError retVal;
			string waveConvertedFile = null;
			waveConvertedFile = iPlayerApi.GetProperty<string>(NCommon.TProperty.wavaudiofile);
			retVal = ConvertTrackToWav(waveConvertedFile, NCommon.TTrackConvert.single);
			if(NCommon.TError.none != retVal) {
				iPlayerApi.SetProperty(
					NCommon.TProperty.errorstr, "");
				iPlayerApi.SetProperty(
					NCommon.TProperty.errorint,
					(long)retVal);
				iPlayerApi.AsyncEventCallback(
					NCommon.TEventCallback.resync);
			}
			iPlayerApi.AsyncEventCallback(
				NCommon.TEventCallback.directX_ready);
			if(NCommon.TError.none == retVal) 
			{
				tempPath = Path.GetTempPath();
				if(tempPath.EndsWith("\\"))
				{
					tempPath = tempPath.Remove(tempPath.Length-1, 1);
				}
				CleanupProgStud(tempPath+"\\"+"PridelioTmpprog"+
					Convert.ToString(Process.GetCurrentProcess().Id)+".wav",
					tempPath+"\\"+"PridelioTmpstud"+
					Convert.ToString(Process.GetCurrentProcess().Id)+".wav");
				CleanUpTempFolder(tempPath+"\\"+"PridelioTmp"+Convert.ToString(Process.GetCurrentProcess().Id));
			}
			iPlayerApi.DirectXReady(retVal, NCommon.TEventCall._ProgramWavReady);
		}

		/// <summary>
		/// Same sequence, converting the student track to MP3.
		/// </summary>
		public void SaveStudentAsMp3()
		{
			string tempPath = null;
			NCommon.TError retVal;

			retVal = ConvertStudentTrackToMp3();
			if(NCommon.TError.none != retVal) {
				iPlayerApi.SetProperty(
					NCommon.TProperty.errorstr, "");
				iPlayerApi.SetProperty(
					NCommon.TProperty.errorint,
					(long)retVal);
				iPlayerApi.AsyncEventCallback(
					NCommon.TEventCallback.resync);
			}
			iPlayerApi.AsyncEventCallback(
				NCommon.TEventCallback.directX_ready);
			if(NCommon.TError.none == retVal) 
			{
				tempPath = Path.GetTempPath();
				if(tempPath.EndsWith("\\"))
				{
					tempPath = tempPath.Remove(tempPath.Length-1, 1);
				}
				CleanupProgStud(tempPath+"\\"+"PridelioTmpprog"+
					Convert.ToString(Process.GetCurrentProcess().Id)+".wav",
					tempPath+"\\"+"PridelioTmpstud"+
					Convert.ToString(Process.GetCurrentProcess().Id)+".wav");
				CleanUpTempFolder(tempPath+"\\"+"PridelioTmp"+Convert.ToString(Process.GetCurrentProcess().Id));
			}
			iPlayerApi.DirectXReady(retVal, NCommon.TEventCall._ProgramWavReady);
		}

		/// <summary>
		/// Same sequence, converting the student track to WMA with iProfile.
		/// </summary>
		public void SaveStudentAsWma()
		{ 
			string tempPath = null;
			NCommon.TError retVal;
			retVal = ConvertStudentTrackToWma(iProfile);
			if(NCommon.TError.none != retVal) {
				iPlayerApi.SetProperty(
					NCommon.TProperty.errorstr, "");
				iPlayerApi.SetProperty(
					NCommon.TProperty.errorint,
					(long)retVal);
				iPlayerApi.AsyncEventCallback(
					NCommon.TEventCallback.resync);
			}
			iPlayerApi.AsyncEventCallback(
				NCommon.TEventCallback.directX_ready);
			if(NCommon.TError.none == retVal) 
			{
				tempPath = Path.GetTempPath();
				if(tempPath.EndsWith("\\"))
				{
					tempPath = tempPath.Remove(tempPath.Length-1, 1);
				}
				CleanupProgStud(tempPath+"\\"+"PridelioTmpprog"+
					Convert.ToString(Process.GetCurrentProcess().Id)+".wav",
					tempPath+"\\"+"PridelioTmpstud"+
					Convert.ToString(Process.GetCurrentProcess().Id)+".wav");
				CleanUpTempFolder(tempPath+"\\"+"PridelioTmp"+Convert.ToString(Process.GetCurrentProcess().Id));
			}
			iPlayerApi.DirectXReady(retVal, NCommon.TEventCall._ProgramWavReady);
		}

		/// <summary>
		/// Always creates and shows a new DVD form, replacing any earlier reference, and then
		/// reports _dvdstarted.
		/// </summary>
		public void StartDvdPlayer()
		{
            iDvdForm = new CDvd();
			iDvdForm.Show();
			iPlayerApi.DirectXReady(NCommon.TError.none, NCommon.TEventCall._dvdstarted);
		}

		/// <summary>
		/// Reuses a live DVD form, or creates and shows a new one when there is none or the old one
		/// was disposed, and then plays. The result is reported with _dvdmajorframe. Success is
		/// followed by eot; failure sets errorint and requests resync.
		/// </summary>
		public void PlayDvd()
		{
			NCommon.TError ret = NCommon.TError.none;
			if( iDvdForm !=null)
			{
				if(!iDvdForm.IsDisposed)
				{
					ret = iDvdForm.Play();
				}
				else
				{
					iDvdForm = new CDvd();
					iDvdForm.Show();
					ret = iDvdForm.Play();
				}
			}
			else
			{
				iDvdForm = new CDvd();
				iDvdForm.Show();
			    ret = iDvdForm.Play();
			}
			iPlayerApi.DirectXReady(ret, NCommon.TEventCall._dvdmajorframe);
			if(ret == NCommon.TError.none ){
				iPlayerApi.AsyncEventCallback(NCommon.TEventCallback.eot);
			}
			else {
                iPlayerApi.SetProperty(NCommon.TProperty.errorint,  (long)ret);
				iPlayerApi.AsyncEventCallback(NCommon.TEventCallback.resync);
            }
		}

		/// <summary>
		/// Unlike PlayDvd, a disposed form is not replaced here and the stop is simply skipped. A
		/// null form is created and shown first. invalidate is sent in every case.
		/// </summary>
		public void StopDvd()
		{
			if( iDvdForm !=null)
			{
				if(!iDvdForm.IsDisposed)
				{
					iDvdForm.stop();
				}
			}
			else
			{
				iDvdForm = new CDvd();
				iDvdForm.Show();
				iDvdForm.stop();
			}
			iPlayerApi.AsyncEventCallback(NCommon.TEventCallback.invalidate);
		}

		/// <summary>
		/// Same pattern as StopDvd, and the host always receives pause.
		/// </summary>
		public void PauseDvd()
		{
			if( iDvdForm !=null)
			{
				if(!iDvdForm.IsDisposed)
				{
					iDvdForm.pause();
				}
			}
			else
			{
				iDvdForm = new CDvd();
				iDvdForm.Show();
				iDvdForm.pause();
			}
			iPlayerApi.AsyncEventCallback(NCommon.TEventCallback.pause);
		}

		/// <summary>
		/// Same pattern as StopDvd, but with no callback to the host.
		/// </summary>
		public void FwDvd()
		{
			if( iDvdForm !=null)
			{
				if(!iDvdForm.IsDisposed)
				{
					iDvdForm.fw();
				}
			}
			else
			{
				iDvdForm = new CDvd();
				iDvdForm.Show();
				iDvdForm.fw();
			}
		}

		/// <summary>
		/// Same pattern as FwDvd.
		/// </summary>
		public void NextChDvd()
		{
			if( iDvdForm !=null)
			{
				if(!iDvdForm.IsDisposed)
				{
					iDvdForm.nextChapter();
				}
			}
			else
			{
				iDvdForm = new CDvd();
				iDvdForm.Show();
				iDvdForm.nextChapter();
			}
		}

		/// <summary>
		/// Same pattern as FwDvd.
		/// </summary>
		public void PrevChDvd()
		{
			if( iDvdForm !=null)
			{
				if(!iDvdForm.IsDisposed)
				{
					iDvdForm.prevChapter();
				}
			}
			else
			{
				iDvdForm = new CDvd();
				iDvdForm.Show();
				iDvdForm.prevChapter();
			}
		}

		/// <summary>
		/// Same pattern as FwDvd.
		/// </summary>
		public void RootMenuDvd()
		{
			if( iDvdForm !=null)
			{
				if(!iDvdForm.IsDisposed)
				{
					iDvdForm.rootmenu();
				}
			}
			else
			{
				iDvdForm = new CDvd();
				iDvdForm.Show();
				iDvdForm.rootmenu();
			}
		}

		/// <summary>
		/// Same pattern as FwDvd.
		/// </summary>
		public void TitleMenuDvd()
		{
			if( iDvdForm !=null)
			{
				if(!iDvdForm.IsDisposed)
				{
					iDvdForm.titlemenu();
				}
			}
			else
			{
				iDvdForm = new CDvd();
				iDvdForm.Show();
				iDvdForm.titlemenu();
			}
		}

	

		/// <summary>
		/// Same pattern as StopDvd, followed by invalidate in every case.
		/// </summary>
		public void CloseDvd()
		{
			if( iDvdForm !=null)
			{
				if(!iDvdForm.IsDisposed)
				{
					iDvdForm.close();
				}
			}
			else
			{
				iDvdForm = new DVDPlayerNET.CDvd();
				iDvdForm.Show();
				iDvdForm.close();
			}
			iPlayerApi.AsyncEventCallback(NCommon.TEventCallback.invalidate);
		}

		/// <summary>
		/// Same pattern as FwDvd.
		/// </summary>
		public void FullScreenDvd()
		{
			if( iDvdForm !=null)
			{
				if(!iDvdForm.IsDisposed)
				{
					iDvdForm.fullscreen();
				}
			}
			else
			{
				iDvdForm = new DVDPlayerNET.CDvd();
				iDvdForm.Show();
				iDvdForm.fullscreen();
			}
		}
		// helper program

		private void CleanupProgStud(string aProg, string aStud) {
			// Both files are passed to Module1.TryDeleteFile with the same arguments.
			Module1.TryDeleteFile(aProg, 1, 300);
			Module1.TryDeleteFile(aStud, 1, 300);
		}
		private void CleanUpTempFolder(string path )
		{

			// the sad part is that there can be alien recordings inside the folder:
			// in this case we fail to remove the folder.
			try
			{
				// Deletes the folder recursively. Only an IOException is caught and written to
				// debug output; other exceptions, such as an access error, propagate to the
				// caller.
				Directory.Delete(path, true);
			}
			catch (IOException ei)
			{
				System.Diagnostics.Debug.WriteLine(ei.Message);
				System.Diagnostics.Debug.WriteLine("Error: NDirectX::CDirectX::CleanUpTempFolder");
			}
		}


		///////////////////////////////////////////////////////////////////////////////////
		////////// Dispose 

		protected virtual void Dispose(bool disposing)
		{
			// The video and QuickTime objects of the annotations, the DVD form and the mutex are
			// released, then the references are cleared.
			if( disposing ) { ReleaseResources(); }
		}

		/// <summary>
		/// Runs the release through Dispose(true) and tells the runtime that no finalization is
		/// needed for this instance.
		/// </summary>
		public void Dispose()
		{
			Dispose( true );
			GC.SuppressFinalize(this);
		}
	}
}
