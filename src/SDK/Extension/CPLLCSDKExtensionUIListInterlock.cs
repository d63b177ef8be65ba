/*
 * An interlocked button list for a cover type: one mode is current at a time.
 */
namespace SOLNOTEC.SDK.Extension
{
	public class CPLLCSDKExtensionUIListInterlock : CPLLCSDKExtensionUIButtonList
	{
		public CPLLCSDKExtensionUIListInterlock(ICPLLCOwner owner, string coverType, int levelRange, string item, int number) : base(owner, item, number)
		{
			CoverType = coverType;
			LevelRange = levelRange;
		}

		public string CoverType { get; private set; }
		public int LevelRange { get; private set; }

		/// <summary>
		/// The mode last set, or null until one is.
		/// </summary>
		public string Current { get; private set; }

		/// <summary>
		/// Makes the mode current, releasing the one before it.
		/// </summary>
		public void setMode(string mode)
		{
			Current = mode;
		}
	}
}
