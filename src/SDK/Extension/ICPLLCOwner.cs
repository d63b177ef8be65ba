/*
 * The owner that a button list is built for; the caller hands it in.
 */
namespace SOLNOTEC.SDK.Extension
{
	public interface ICPLLCOwner
	{
	}
}
