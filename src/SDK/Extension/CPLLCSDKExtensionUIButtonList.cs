/*
 * A list of buttons named by an item, belonging to an owner.
 */
namespace SOLNOTEC.SDK.Extension
{
	public class CPLLCSDKExtensionUIButtonList
	{
		public CPLLCSDKExtensionUIButtonList(ICPLLCOwner owner, string item, int number)
		{
			Owner = owner;
			Item = item;
			Number = number;
		}

		public ICPLLCOwner Owner { get; private set; }
		public string Item { get; private set; }
		public int Number { get; private set; }
	}
}
