namespace Elbenix.AirMount
{
	/// <summary>
	/// COM HRESULT values the class factory reports.
	/// </summary>
	internal static class NativeMethods
	{
		/// <summary>
		/// The class does not support aggregation.
		/// </summary>
		public const int CLASS_E_NOAGGREGATION = unchecked((int)0x80040110);

		/// <summary>
		/// The requested interface is not supported.
		/// </summary>
		public const int E_NOINTERFACE = unchecked((int)0x80004002);
	}
}
