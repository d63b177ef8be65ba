/*
 * A button list for a device, built in the constructor through newList for the owner handed in.
 */
using System;
using SOLNOTEC.SDK.Extension;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Device
{
	public class CPLLCSDKDeviceButtonList
	{
		public Action<string> onConsole;

		private readonly ICPLLCOwner owner;
		protected CPLLCSDKExtensionUIButtonList _list;

		public CPLLCSDKDeviceButtonList(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number)
		{
			this.owner = owner;
			Device = device;
			_list = newList(item, number);
		}

		public SOLNOTECListButtonsDevice Device { get; private set; }

		protected virtual CPLLCSDKExtensionUIButtonList newList(string item, int number)
		{
			return new CPLLCSDKExtensionUIButtonList(This(), item, number);
		}

		/// <summary>
		/// The owner that the lists made here belong to.
		/// </summary>
		protected ICPLLCOwner This()
		{
			return owner;
		}
	}
}
