/*
 * Console driver for CDirectX: CHost implements NCommon.IPlayerApiDX, keeps properties in numbered
 * containers and logs each callback, and Run turns one text command into a property write, a new
 * clip annotation or a reflective call of a CDirectX method. Main reads commands from standard
 * input until it ends, prints each result or error, and pumps window messages between commands so
 * the forms update.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Forms;
using NDirectX;

namespace NExample
{
	/// <summary>
	/// The player's side: a property store per container (0 holds the host's own), and a line for
	/// each call that the component makes.
	/// </summary>
	public class CHost : NCommon.IPlayerApiDX
	{
		/// <summary>
		/// Every callback line in order; the tests clear and compare it.
		/// </summary>
		public List<string> iLog = new List<string>();
		public CDirectX iDirectX;
		/// <summary>
		/// Container number to its properties; containers are never removed, so their count is the
		/// next free number.
		/// </summary>
		private Dictionary<uint, Dictionary<NCommon.TProperty, object>> iProps = new Dictionary<uint, Dictionary<NCommon.TProperty, object>>();
		private uint iIds;

		public CHost(Form aGuiForm)
		{
			iProps[0] = new Dictionary<NCommon.TProperty, object>();
			iDirectX = new CDirectX(this);
			iDirectX.SetGuiForm(aGuiForm);
		}

		private void Say(string aLine)
		{
			iLog.Add(aLine);
			Console.WriteLine(aLine);
		}

		private string Show(NCommon.TProperty aProperty, object aValue)
		{
			// errorint is shown as its TError name, so the log reads "errorint=no_audio_on_track"
			// instead of a number.
			return " " + aProperty + "=" + (aProperty == NCommon.TProperty.errorint ? (NCommon.TError)(long)aValue : aValue);
		}

		public uint GetPropertyContainer()
		{
			// With only the host's container 0 present the first call returns 1, the next 2, and
			// so on.
			uint container = (uint)iProps.Count;
			iProps[container] = new Dictionary<NCommon.TProperty, object>();
			return container;
		}

		public void SetProperty(NCommon.TProperty aProperty, object aValue)
		{
			// Only this overload logs; writes from the component go to container 0 and show up as
			// "SetProperty" lines.
			SetProperty(aProperty, aValue, 0);
			Say("SetProperty" + Show(aProperty, aValue));
		}

		public void SetProperty(NCommon.TProperty aProperty, object aValue, uint aContainer)
		{
			// Silent write, used by Run's "set" so test setup leaves no log line.
			iProps[aContainer][aProperty] = aValue;
		}

		public T GetProperty<T>(NCommon.TProperty aProperty)
		{
			object value;
			// Reads container 0 only; a missing key gives default(T), e.g. 0 for an unset
			// fixVideoPeriodMs.
			if (!iProps[0].TryGetValue(aProperty, out value))
				return default(T);
			return (T)Convert.ChangeType(value, typeof(T));
		}

		public void EventCall(NCommon.TEventCall aEvent, uint aContainer)
		{
			string text = "EventCall " + aEvent;
			foreach (KeyValuePair<NCommon.TProperty, object> pair in iProps[aContainer])
				text += Show(pair.Key, pair.Value);
			Say(text);
		}

		public void AsyncEventCallback(NCommon.TEventCallback aCallback)
		{
			Say("AsyncEventCallback " + aCallback);
		}

		public void DirectXReady(NCommon.TError aError, NCommon.TEventCall aEvent)
		{
			Say("DirectXReady " + aError + " " + aEvent);
		}

		/// <summary>
		/// Runs one command: "set property value", "video|qt|rtp file program|student startMs", or
		/// a public method of CDirectX with its arguments. Returns what the call returned.
		/// </summary>
		public object Run(string aLine)
		{
			string[] words = aLine.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
			long number;
			if (words[0] == "set")
			{
				// A number is stored as a long, anything else as the word itself; GetProperty
				// later converts, e.g. long 20 to int 20.
				SetProperty((NCommon.TProperty)Enum.Parse(typeof(NCommon.TProperty), words[1]), long.TryParse(words[2], out number) ? (object)number : words[2], 0);
				return null;
			}
			if (words[0] == "video" || words[0] == "qt" || words[0] == "rtp")
			{
				NCommon.CAnnotationPlay anno = new NCommon.CAnnotationPlay();
				// Ids start at 1 and rise even when opening the clip fails.
				anno.iId = ++iIds;
				anno.iFilename = words[1];
				anno.iPeriod = -1;
				// Case is ignored, so "video", "qt" and "rtp" name avqVideo, avqQT and avqRTP.
				anno.iAVQTrackType = (NCommon.TAVQTrackType)Enum.Parse(typeof(NCommon.TAVQTrackType), "avq" + words[0], true);
				anno.iAnnotationType = (NCommon.TAnnotationType)Enum.Parse(typeof(NCommon.TAnnotationType), words[2]);
				anno.iStart = long.Parse(words[3]);
				// Each clip gets its own new container, and CreateVideoAnnotation fills it.
				object ret = iDirectX.CreateVideoAnnotation(anno, GetPropertyContainer());
				if (anno.iForm != null)
					anno.iForm.Show();
				return ret;
			}
			// Any other first word is a public CDirectX method, each following word converted to
			// the type of its parameter.
			MethodInfo method = typeof(CDirectX).GetMethod(words[0]);
			ParameterInfo[] parameters = method.GetParameters();
			object[] args = new object[parameters.Length];
			for (int i = 0; i < args.Length; i++)
			{
				// A KeyEventArgs argument is built from a Keys name such as "Down".
				if (parameters[i].ParameterType == typeof(KeyEventArgs))
					args[i] = new KeyEventArgs((Keys)Enum.Parse(typeof(Keys), words[i+1]));
				else
					args[i] = Convert.ChangeType(words[i+1], parameters[i].ParameterType);
			}
			return method.Invoke(iDirectX, args);
		}
	}

	public class Program
	{
		/// <summary>
		/// Windows Forms needs a single-threaded apartment on the main thread.
		/// </summary>
		[STAThread]
		static void Main()
		{
			Form form = new Form();
			form.Show();
			CHost host = new CHost(form);
			string line;
			while ((line = Console.ReadLine()) != null)
			{
				if (line.Trim().Length == 0)
					continue;
				try
				{
					object ret = host.Run(line);
					// GetAnnotations gives a list; each clip is printed with id, file, length in
					// ms and picture size.
					if (ret is List<NCommon.IAnnotationPlay>)
						foreach (NCommon.CAnnotationPlay anno in (List<NCommon.IAnnotationPlay>)ret)
							Console.WriteLine("= " + anno.iId + " " + anno.iFilename + " " + anno.iPeriod + " ms " + anno.VideoWidth + "x" + anno.VideoHeight);
					else if (ret != null)
						Console.WriteLine("= " + ret);
				}
				catch (Exception e)
				{
					// GetBaseException unwraps the TargetInvocationException that Invoke throws,
					// so the method's own message shows.
					Console.WriteLine("! " + e.GetBaseException().Message);
				}
				// Lets the forms process their queued messages between commands.
				Application.DoEvents();
			}
		}
	}
}
