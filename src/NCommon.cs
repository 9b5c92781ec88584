/*
 * Shared declarations that let the DirectX playback side and its host talk to each other. The
 * enums name track kinds, the host properties read through IPlayerApiDX, events, callbacks and the
 * error codes passed to DirectXReady. A CAnnotationPlay carries one clip into
 * CreateVideoAnnotation, along with the player objects and forms opened for it. SingleLock ties a
 * monitor lock to a using block.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace NCommon
{
	public enum TAVQTrackType { avqVideo, avqRTP, avqQT }
	public enum TAnnotationType { program, student }
	public enum TTrackConvert { both, single }
	public enum TProperty { annotationId, annotationPeriod, annotationType, errorint, errorstr, pluginDirectXDir, fixVideoPeriodMs, wavaudiofile, mp3audiofile, wmaaudiofile }
	public enum TEventCall { annotationCreated, stream_closed, _ProgramWavReady, _dvdstarted, _dvdmajorframe }
	public enum TEventCallback { resync, directX_ready, eot, pause, invalidate }
	public enum TError { none, generic_ff_codecerror, quicktime_open_failed, dx_comexception, create_video_annotation_exception, create_video_exception, no_audio_on_track }

	/// <summary>
	/// The player's side, handed in by the host: properties in containers, events and callbacks.
	/// </summary>
	public interface IPlayerApiDX
	{
		uint GetPropertyContainer();
		void SetProperty(TProperty aProperty, object aValue);
		void SetProperty(TProperty aProperty, object aValue, uint aContainer);
		T GetProperty<T>(TProperty aProperty);
		void EventCall(TEventCall aEvent, uint aContainer);
		void AsyncEventCallback(TEventCallback aCallback);
		void DirectXReady(TError aError, TEventCall aEvent);
	}

	public interface IAnnotationPlay
	{
		short VideoWidth { get; }
		short VideoHeight { get; }
	}

	public class CAnnotationPlay : IAnnotationPlay
	{
		public uint iId;
		public string iFilename;
		// ms; negative while the length is unknown
		public long iPeriod;
		// the clip's position on the timeline, ms
		public long iStart;
		public TAVQTrackType iAVQTrackType;
		public TAnnotationType iAnnotationType;
		public NDxsPlay.Video iVideo;
		public NQtControl.CQtControl iQtMedia;
		public Form iForm;
		public Form iOwner;
		public short VideoWidth { get; set; }
		public short VideoHeight { get; set; }
	}

	public class CTimingConv
	{
		/// <summary>
		/// Converts 100 ns units to ms: a Video.Duration of 50,000,000 divided by 10000 gives 5000
		/// ms.
		/// </summary>
		public const int _100nanosec_per_millisec = 10000;
		/// <summary>
		/// A second holds 100 units of 10 ms.
		/// </summary>
		public const int _10millisec_per_1sec = 100;
	}

	/// <summary>
	/// Holds the lock of aLock for a using block.
	/// </summary>
	public class SingleLock : IDisposable
	{
		private object iLock;

		public SingleLock(object aLock)
		{
			iLock = aLock;
			Monitor.Enter(iLock);
		}

		public void Dispose()
		{
			// This must run once, on the thread that built the lock; otherwise Monitor.Exit throws
			// SynchronizationLockException.
			Monitor.Exit(iLock);
		}
	}
}
