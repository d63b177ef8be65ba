/*
 * Base of a window cover: its kind, what it can do, where it is and how it moves, and the
 * controls the host calls. Positions and tilts run from 0 (closed) to 1 (open).
 */
namespace SOLNOTEC.BaseClass
{
    public enum SOLNOTECCoverCat
    {
        shade,
        curtain,
        garagedoor,
        gate
    }

    public enum SOLNOTECMoveState
    {
        Opening,
        Closing,
        Open,
        Closed,
        Stopped
    }

    public abstract class SOLNOTECCoverDevice : SOLNOTECListButtonsDevice
    {
        public SOLNOTECCoverCat Category { get; protected set; }
        public bool hasTransition { get; protected set; }
        public bool hasPosition { get; protected set; }
        public bool hasStop { get; protected set; }
        public bool hasTilt { get; protected set; }
        public bool hasOpenTilt { get; protected set; }
        public bool hasCloseTilt { get; protected set; }
        public bool hasFavorite { get; protected set; }
        public bool hasSaveFavorite { get; protected set; }
        public bool isInitialized { get; protected set; }
        /// <summary>
        /// Whether the cover is closed
        /// </summary>
        public bool isOn { get; protected set; }
        public double position { get; protected set; }
        public double tilt { get; set; }
        public SOLNOTECMoveState state { get; protected set; } = SOLNOTECMoveState.Stopped;

        public abstract void setOpen();
        public abstract void setClose();
        public abstract void setStop();
        public abstract void setPosition(double value);
        public abstract void setFavorite();
        public abstract void setTiltOpen();
        public abstract void setTiltClose();
        public abstract void setTiltPosition(double value);
    }
}
