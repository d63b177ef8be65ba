/*
 * A device that a button list can be built for, named by its cover type.
 */
namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECListButtonsDevice : SOLNOTECBaseDevice
    {
        public string coverType { get; protected set; } = string.Empty;
    }
}
