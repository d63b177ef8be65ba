/*
 * Builds an interlock-style button list for a cover device and forwards reads and mode changes to
 * it, logging each to the console; both members do nothing useful unless the base list is the
 * interlock list made here.
 */
using SOLNOTEC.SDK.Extension;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Device
{
	public class CPLLCSDKDeviceListInterlock : CPLLCSDKDeviceButtonList
	{
		public CPLLCSDKDeviceListInterlock(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number = 10) : base(owner, device, item, number) { }

		protected override CPLLCSDKExtensionUIButtonList newList(string item, int number)
		{
			onConsole?.Invoke("\t" + Device.Name + " [" + item + "," + number + "]");
			return new CPLLCSDKExtensionUIListInterlock(This(), Device.coverType, 100, item, number);
		}

		/// <summary>
		/// Yields an empty string, never null, when the list is absent, of another type, or has no
		/// current value.
		/// </summary>
		public string Current { get { return ((_list as CPLLCSDKExtensionUIListInterlock)?.Current) ?? string.Empty; } }

		/// <summary>
		/// The mode is logged even when no interlock list exists to receive it.
		/// </summary>
		public void setMode(string mode)
		{
			onConsole?.Invoke("Set list interlock for [" + Device.Name + "] : " + mode);
			(_list as CPLLCSDKExtensionUIListInterlock)?.setMode(mode);
		}
	}
}
