namespace NDirectX
{
	public partial class CDirectX
	{
		/// <summary>
		/// Opens the clip of anno as an annotation and fills props. It runs on the thread of the
		/// GUI form when one is set.
		/// </summary>
		public object CreateVideoAnnotation(NCommon.CAnnotationPlay anno, uint props)
		{
			if (iGuiForm != null)
				return iGuiForm.Invoke(new CreateVideoAnnotationDelegate(CreateVideoAnnotationHandler), anno, props);
			return CreateVideoAnnotationHandler(anno, props);
		}

		// the configured correction of a video's length in ms, read from the host once
		private int ReadVideoPeriodFixValue()
		{
			if (!fixVideoPeriodRead)
			{
				fixVideoPeriodMs = iPlayerApi.GetProperty<int>(NCommon.TProperty.fixVideoPeriodMs);
				fixVideoPeriodRead = true;
			}
			return fixVideoPeriodMs;
		}
	}
}
