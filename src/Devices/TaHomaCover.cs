/*
 * Represents one cover device on the gateway and keeps its capabilities, position, tilt, movement
 * state and availability in step with the gateway's JSON. Update(JObject) runs first on the device
 * definition. It collects the supported command names, derives the category and features, and
 * tells the caller whether to keep the device. Update(JArray, bool?) then folds reported states
 * into position and tilt. The control overrides turn 0..1 requests into gateway commands and
 * inverted 0..100 levels and hand them to the driver's Move; OnMoveCommand records a target,
 * OnMoveResponse settles the state after sending, and both share lastPosition and movementObserved
 * with _observeMovement to choose Opening, Closing, Open, Closed or Stopped.
 */
namespace SOLNOTEC.Devices
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using SOLNOTEC.BaseClass;
    using Newtonsoft.Json.Linq;

    /// <summary>
    /// Tahoma device representing a shade covering
    /// </summary>
    public class TaHomaCover : SOLNOTECCoverDevice
    {
        /// <summary>
        /// Positions closer than this on the 0..1 scale count as the same, and a position at or
        /// below it counts as closed.
        /// </summary>
        private const double PositionTolerance = 0.005;

        /// <summary>
        /// Positions at or above this count as fully open, giving a band at the top of the range
        /// that mirrors the closed tolerance at the bottom.
        /// </summary>
        private const double FullyOpenThreshold = 0.995;

        /// <summary>
        /// Owning driver; every control override sends its request through its Move method.
        /// </summary>
        private SOLNOTECTaHoma driver;

        /// <summary>
        /// Case-insensitive set of command names from the latest definition. Update(JObject) builds
        /// a fresh set and swaps the reference in one assignment, so HasCommand reads either the
        /// old set or the new one in full.
        /// </summary>
        private volatile HashSet<string> capabilities = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Target of the last move request on the 0..1 scale, or -1 when none is pending;
        /// OnMoveCommand sets it and it is cleared when the movement settles.
        /// </summary>
        private double lastPosition = -1;

        /// <summary>
        /// Set from the stopState value in Update(JArray) and cleared for stateless devices in
        /// OnMoveResponse; while it is true, a pending target keeps the state pointing towards that
        /// target.
        /// </summary>
        private bool movementObserved; // true if actuator movement has been detected following a command

        /// <summary>
        /// The device URL doubles as the ID, and the device starts out available with transitions
        /// supported until the gateway reports otherwise.
        /// </summary>
        internal TaHomaCover(SOLNOTECTaHoma _driver, string URL)
        {
            driver = _driver;
            DeviceURL = URL;

            ID = URL;
            Manufacturer = "Velux";
            isAvailable = true;
            hasTransition = true;

            int p = URL.IndexOf(@"://", StringComparison.Ordinal);
            Protocol = p > 0 ? URL.Substring(0, p) : string.Empty;
        }

        /// <summary>
        /// URL on gateway for this device
        /// </summary>
        public string DeviceURL { get; private set; }

        /// <summary>
        /// UI class as defined by TaHoma
        /// </summary>
        public string UiClass { get; private set; } = string.Empty;

        /// <summary>
        /// Widget type as defined by TaHoma
        /// </summary>
        public string Widget { get; private set; } = string.Empty;

        /// <summary>
        /// String defining the type of control
        /// </summary>
        public string Controllable { get; private set; } = string.Empty;

        /// <summary>
        /// Communications protocol to controller
        /// </summary>
        public string Protocol { get; private set; } = string.Empty;

        /// <summary>
        /// Is covering configured as an awning
        /// </summary>
        public bool isAwning { get; private set; }

        /// <summary>
        /// Is covering "stateless" - that is to say - can't query or control position
        /// </summary>
        public bool isStateless { get; private set; }

        /// <summary>
        /// The current list of commands from TaHoma
        /// </summary>
        public IEnumerable<string> Commands => capabilities.ToList();

        /// <summary>
        /// ToString Override
        /// </summary>
        /// <returns>A string describing the object</returns>
        public override string ToString()
        {
            // Position and tilt are printed only when the device supports them, and are otherwise
            // shown as n/a.
            return $"{ID} {Name} ({UiClass}, {Widget}) cat={Category} state={state}" +
                   " pos=" + (hasPosition ? $"{position}" : "n/a") +
                   " tilt=" + (hasTilt ? $"{tilt}" : "n/a") +
                   " " + (isAvailable ? "online" : "offline");
        }

        /// <summary>
        /// Gets the internal device category from the UI class in the JSON (and converts UI class to something easier to work with).
        /// </summary>
        /// <param name="uiClass">The value of the UICClass property in the device definition</param>
        /// <param name="category">An enum of the SOLNOTECCoverCat type indicating the type of cover</param>
        /// <param name="isAwning">Whether this a curtain type that rolls up at the bottom</param>
        /// <returns>A cleaned-up covering type - or <c>null</c> if the device is not of a type suitable for this driver</returns>
        internal static string GetDefaultCoverType(string uiClass, out SOLNOTECCoverCat category, out bool isAwning)
        {
            // These defaults stand for every class that does not set its own, including unknown
            // classes that return null: category shade and not an awning.
            category = SOLNOTECCoverCat.shade;
            isAwning = false;

            // A null class is matched as empty and falls to the default; matching is
            // case-sensitive.
            switch (uiClass ?? string.Empty)
            {
                case "RollerShutter":
                    return @"Roller Shutter";
                case @"BlindExternal":
                    return "Blind";
                case @"Shutter":
                    return @"Shutter";
                case @"Venetian":
                    return @"Venetian";
                case @"Window":
                    return @"Window";
                case @"Markise":
                    return @"Markise";
                case @"Curtain":
                    category = SOLNOTECCoverCat.curtain;
                    return @"Curtain";
                case @"Awning":
                    isAwning = true;
                    return @"Awning";
                case @"Wind":
                    return "Wind Sensor";
                case @"Rain":
                    return "Rain Sensor";
                case @"Weather":
                    return "Weather Station";
                case @"Garage":
                    category = SOLNOTECCoverCat.garagedoor;
                    return "Garage Door";
                case @"Gate":
                    category = SOLNOTECCoverCat.gate;
                    return "Gate";
                default:
                    break;
            }

            // null tells Update(JObject) the device is not a type this driver handles, which makes
            // it return false.
            return null;
        }

        /// <summary>
        /// Parses device controller definition from TaHoma
        /// </summary>
        /// <param name="definition">The controller definintion part of the JSON</param>
        /// <returns><c>true</c> if this is a device the driver can deal with, <c>false</c> if it can't - the device should be disregarded</returns>
        internal bool Update(JObject definition)
        {
            string label = (string) definition[@"label"] ?? string.Empty;
            onConsole?.Invoke($"Cover {DeviceURL} updating from definition (label={label})");

            // The nested definition object holds uiClass, widget, the command list and the state
            // list. When it is absent, uiClass and widgetName fall back to the outer object and
            // both lists count as missing.
            JObject innerDefinition = definition[@"definition"] as JObject;

            this.UiClass = (string) innerDefinition?[@"uiClass"] ?? (string) definition[@"uiClass"] ?? string.Empty;
            this.Widget = (string) innerDefinition?[@"widget"] ?? (string) definition[@"widgetName"] ?? string.Empty;
            this.Controllable = (string) definition[@"controllableName"] ?? string.Empty;

            // Blank or missing command names are skipped, and names that differ only in case
            // collapse into one entry.
            HashSet<string> newSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            JArray cmdDefs = innerDefinition?[@"commandDefs"] as JArray;
            if (cmdDefs != null)
            {
                foreach (JObject cmdDef in cmdDefs.OfType<JObject>())
                {
                    string commandName = (string) cmdDef[@"commandName"];
                    if (!string.IsNullOrEmpty(commandName))
                    {
                        newSet.Add(commandName);
                    }
                }
            }

            // The new set must be in place before the HasCommand checks below, which read it.
            capabilities = newSet;

            string type = GetDefaultCoverType(UiClass, out var category, out bool isAwn);
            Category = category;
            isAwning = isAwn;
            // Model takes the cleaned-up name, or the raw UI class when the class is not
            // recognised.
            Model = coverType = type ?? UiClass;

            JArray states = innerDefinition?[@"states"] as JArray;
            // A definition with no states means the device never reports its position, so it gets
            // no position or tilt control whatever commands it lists.
            isStateless = states == null || states.Count <= 0;
            // Position control needs one of three commands, and setClosure counts only for
            // awnings; these are the same commands setPosition chooses between.
            hasPosition = !isStateless && (HasCommand(@"setClosureAndOrientation") ||
                                           (isAwn && HasCommand(@"setClosure")) ||
                                           HasCommand("setPosition"));
            // Stop is offered only when the device has the my command, which setStop sends.
            hasStop = HasCommand("my");
            hasTilt = !isStateless && HasCommand("setOrientation");
            hasOpenTilt = hasTilt;
            hasCloseTilt = hasTilt;
            hasFavorite = HasCommand("setMemorizedSimpleClosure");
            hasSaveFavorite = false;

            if (isStateless)
            {
                // Stateless devices never receive position reports that would initialise them, so
                // they count as initialised straight away.
                isInitialized = true;
            }

            UpdateModelFromLabel(label);

            // The device is kept only if its UI class is recognised and it has at least one of the
            // commands that setOpen or setClose can fall back on.
            return type != null &&
                   (HasCommand(@"open") ||
                    HasCommand("close") ||
                    HasCommand(@"cycle") ||
                    HasCommand(@"dy") ||
                    HasCommand(@"c15") ||
                    HasCommand(@"c16"));
        }
        
        /// <summary>
        /// Sees if covering supports command
        /// </summary>
        /// <param name="command">Actual command string</param>
        /// <returns><c>true</c> if supported, <c>false</c> otherwise</returns>
        internal bool HasCommand(string command)
        {
            return capabilities.Contains(command);
        }

        /// <summary>
        /// Updates device label from hub
        /// </summary>
        /// <param name="label">Label given to device in Velux app</param>
        /// <returns><c>true</c> if label has changed - so a new version of the binary config should be saved</returns>
        internal bool UpdateModelFromLabel(string label)
        {
            onConsole?.Invoke($"Cover {DeviceURL} updating from label ({label})"); 

            // A blank label falls back to the Model; otherwise the trimmed label becomes the Name,
            // so "  Kitchen " gives "Kitchen".
            string t = string.IsNullOrWhiteSpace(label) ? Model : label.Trim();
            // The comparison is ordinal and case-sensitive, so a label that changes only in case
            // still reports a change.
            bool changed = t != Name;
            Name = t;
            return changed;
        }

        /// <summary>
        /// Updates covering state from TaHoma states
        /// </summary>
        /// <param name="states">JSON array from the JSON definition representing device states</param>
        /// <param name="online">JSON online definition - whether the device is online, or <c>null</c> to not touch <c>available</c></param>
        /// <returns><c>true</c> if device state changed, <c>false</c> if not</returns>
        internal bool Update(JArray states, bool? online)
        {
            onConsole?.Invoke($"{Name}: Update({states?.Count ?? 0}, {online})");

            // The summary is taken before anything changes, so the return value compares state,
            // position, tilt, availability and the movement flag before and after.
            string oldState = GetStateSummary();
            if (online.HasValue)
            {
                // A null online argument leaves availability as it is.
                isAvailable = online.Value;
            }

            // With no states, only the availability can have changed.
            if (states == null)
            {
                return oldState != GetStateSummary();
            }

            // Stays -1 unless a state gives a usable level. Levels use the gateway's scale, where
            // 0 is open and 100 is closed.
            double deviceLevel = -1; // device reported position - regardless of what we were last trying to do
            bool hasMovement = false;

            // Entries that are not objects are skipped, and when several states give a level, the
            // last one in the array wins.
            foreach (JObject st in states.OfType<JObject>())
            {
                string stName = (string)st[@"name"] ?? string.Empty;
                var stValue = st[@"value"];

                // States without a value are ignored rather than read as zero.
                if (stValue == null)
                {
                    continue;
                }

                switch (stName)
                {
                    case @"position":
                        if (isAwning) // awnings report their position via "completeClosureStatus"
                        {
                            break;
                        }

                        deviceLevel = StateToValue(stValue);
                        break;

                    case @"completeClosureStatus":
                        // For other devices completeClosureStatus is ignored, so each device type
                        // takes its level from exactly one state.
                        if (!isAwning)
                        {
                            break;
                        }

                        deviceLevel = StateToValue(stValue);
                        break;

                    case @"closureOrientation":
                        // Orientation uses the same 0..100 scale, and -1 from an unparsable value
                        // is ignored.
                        double closureOrientation = StateToValue(stValue);
                        if (hasTilt && closureOrientation >= 0)
                        {
                            // Inverted onto 0..1 like position: orientation 25 gives tilt 0.75,
                            // and anything above 100 gives 0.
                            tilt = 1.0 - Math.Min(100, closureOrientation) / 100.0;
                        }

                        break;

                    case @"stopState":
                        hasMovement = true;
                        // A boolean is used as it is. Any other token counts as moving only when
                        // its text is "on" in any case, so "off" or null clears the flag. Seeing
                        // the state at all is recorded in hasMovement.
                        movementObserved = stValue.Type != JTokenType.Boolean ? ((string)stValue)?.Equals(@"on", StringComparison.OrdinalIgnoreCase) == true : (bool)stValue;
                        break;

                    case @"state":
                        // Any value other than "off" in any case marks the device available,
                        // overriding the online argument applied above.
                        isAvailable = !string.Equals((string)stValue, @"off", StringComparison.OrdinalIgnoreCase);
                        break;

                    case @"criticalLevelStatus":
                    case @"opening":
                    case @"secured":
                        // These textual states are only a fallback for devices without position
                        // control; devices with it take their level from numeric reports.
                        if (hasPosition)
                        {
                            break;
                        }

                        // completeclosed maps to fully closed (100), open to fully open (0), and
                        // unknown or undetermined to the midpoint 50; any other value leaves the
                        // level as it was.
                        string stateText = ((string)stValue ?? string.Empty).ToLowerInvariant();
                        switch (stateText)
                        {
                            case "completeclosed":
                                deviceLevel = 100.0;
                                break;
                            case "open":
                                deviceLevel = 0.0;
                                break;
                            case "unknown":
                            case "undetermined":
                                deviceLevel = 50.0;
                                break;
                            default:
                                /* no action */
                                break;
                        }

                        break;

                    default:
                        break; // no action
                }
            }

            // The position before this update is kept for _observeMovement, which compares it with
            // the new one when no target is known.
            double originalPosition = position;
            if (deviceLevel >= 0)
            {
                // The gateway level is inverted onto 0..1 where 1 is open: level 30 gives 0.7, and
                // anything over 100 gives 0.
                position = 1.0 - Math.Min(100.0, deviceLevel) / 100.0;
                // isOn is true only when the cover is closed to within the tolerance.
                isOn = position <= PositionTolerance;
                // A real position report marks the device initialised, which _observeMovement
                // needs before it will settle a state.
                isInitialized = true;
            }

            // Movement is judged after the new position is stored, because _observeMovement reads
            // position.
            _observeMovement(originalPosition, hasMovement);

            return oldState != GetStateSummary();
        }

        /// <summary>
        /// Figures out whether the covering is moving
        /// </summary>
        /// <param name="orig">Old position</param>
        /// <param name="detected">Whether the device reported a movement state in this update</param>
        private void _observeMovement(double orig, bool detected)
        {
            onConsole?.Invoke($"{Name}: _observeMovement({orig},{detected}), obv={movementObserved}, lpos={lastPosition}");

            // The pending target counts as reached when the current position lies
            // within tolerance of lastPosition.
            bool targetReached = lastPosition >= 0 && Math.Abs(lastPosition - position) < PositionTolerance;

            // While a target is pending and not yet reached, the state points from the position
            // towards the target: target 0.8 at position 0.5 gives Opening, target 0.2 gives
            // Closing. This applies when the device reports moving, or when it sent no stopState
            // in this update.
            if (lastPosition >= 0 && !targetReached) // last position is fresh
            {
                if (movementObserved || !detected) // ... and something happened
                {
                    state = lastPosition > position // trace movement towards the target
                        ? SOLNOTECMoveState.Opening
                        : SOLNOTECMoveState.Closing;
                    return;
                }
            }

            // Without a target, a change of at least the tolerance since the previous position
            // sets the direction: a rise towards 1 is Opening and a fall is Closing.
            if (lastPosition < 0 && Math.Abs(position - orig) >= PositionTolerance) // last position is unknown - but current position is noticeably different to last time
            {
                if (movementObserved || !detected) // ... and something happened
                {
                    state = position > orig // trace movement based on observations
                        ? SOLNOTECMoveState.Opening // since we don't know the last target, this will have to do
                        : SOLNOTECMoveState.Closing;
                    return;
                }
            }

            // Otherwise, once the device is initialised and either no movement is flagged or the
            // target is reached, the target is dropped and the state settles by position: at or
            // below 0.005 Closed, at or above 0.995 Open, anything between Stopped. For example,
            // target 0.8 reached at 0.8 gives Stopped. An uninitialised device keeps its state.
            if (isInitialized && (!movementObserved || targetReached)) // clear any remaining state 
            {
                lastPosition = -1;
                state = position <= PositionTolerance
                    ? SOLNOTECMoveState.Closed
                    : position >= FullyOpenThreshold
                        ? SOLNOTECMoveState.Open
                        : SOLNOTECMoveState.Stopped;
            }
        }
        
        /// <summary>
        /// Abbreviated state summary of the device (for logging only)
        /// </summary>
        /// <returns>State dump</returns>
        private string GetStateSummary()
        {
            // Position and tilt are printed to one decimal, so callers comparing summaries treat
            // smaller changes as no change; 0.52 and 0.54 both print as 0.5.
            return $"{state} {position:F1}/{tilt:F1} avl={isAvailable} obv={movementObserved}";
        }

        /// <summary>
        /// Converts a TaHoma device state value to a double
        /// </summary>
        /// <param name="tok">The value (JSON token) to parse</param>
        /// <returns>the TaHoma device state value</returns>
        private static double StateToValue(JToken tok)
        {
            // Numeric tokens convert directly. Anything else is parsed as text with the invariant
            // culture, so "42.5" reads as 42.5 whatever the processor locale.
            if (tok.Type == JTokenType.Integer || tok.Type == JTokenType.Float)
            {
                return (double)tok;
            }

            // Text that does not parse gives -1, which callers treat as no reading because they
            // accept only values of 0 or more.
            return double.TryParse((string)tok, NumberStyles.Float, CultureInfo.InvariantCulture, out var r) ? r : -1;
        }

        /// <summary>
        /// Moves the covering to the observed target position and using this to figure out whether it's opening or closing
        /// </summary>
        /// <param name="pos">Position to target</param>
        internal void OnMoveCommand(double pos)
        {
            onConsole?.Invoke($"Set {Name} target={pos}");

            // The target is stored even when it is negative or equals the current position, so a
            // -1 request clears any pending target.
            lastPosition = pos;

            // A negative target, or one within tolerance of the current position, leaves the state
            // untouched.
            if (pos < 0 || Math.Abs(pos - position) < PositionTolerance)
            {
                return; // moving to wherever we are
            }

            // A higher target lies towards open, so position 0.3 with target 0.9 gives Opening.
            state = pos > position
                ? SOLNOTECMoveState.Opening
                : SOLNOTECMoveState.Closing;
        }

        /// <summary>
        /// Called after a request to move the device has been sent
        /// </summary>
        /// <param name="suppressSnap">Whether the position should not be snapped to the target - normally <c>false</c></param>
        /// <returns><c>true</c> if state has changed (i.e. Crestron should be told 'something has changed')</returns>
        internal bool OnMoveResponse(bool suppressSnap)
        {
            onConsole?.Invoke($"Set {Name} suppress={suppressSnap} at={lastPosition}");

            string oldState = GetStateSummary();

            // A stateless device never reports where it is, so after a move its position is taken
            // to be the requested target. This is skipped when snapping is suppressed or no target
            // was set.
            if (isStateless && !suppressSnap && lastPosition >= 0)
            {
                position = lastPosition;
                isOn = position <= PositionTolerance;
            }

            if (isStateless)
            {
                // A stateless device cannot report movement, so the flag is cleared to let the
                // state settle at once.
                movementObserved = false;
            }

            // When no movement has been reported, the move counts as finished: the target is
            // dropped and the state is set from the position. A stateless device sent setOpen
            // snaps to 1 and shows Open, while one whose snap was suppressed shows Stopped because
            // its position is not known.
            if (!movementObserved)
            {
                lastPosition = -1;
                state = isStateless && suppressSnap ? SOLNOTECMoveState.Stopped :
                        position <= PositionTolerance ? SOLNOTECMoveState.Closed :
                        position >= FullyOpenThreshold ? SOLNOTECMoveState.Open :
                        SOLNOTECMoveState.Stopped;
            }

            return oldState != GetStateSummary();
        }

        /// <summary>
        /// Updates covering device availbility from JSON
        /// </summary>
        /// <param name="isOnline"><c>true</c> for online, <c>false</c> for offline</param>
        /// <returns><c>true</c> if the availability of the device changed</returns>
        internal bool Update(bool isOnline)
        {
            onConsole?.Invoke($"Update {Name} online={isOnline}");

            bool hasChanged = isOnline != isAvailable;
            isAvailable = isOnline;
            return hasChanged;
        }

        /// <summary>
        /// Corrects a device position to be within 0..1
        /// </summary>
        /// <param name="value">Proposed new device position</param>
        /// <returns>Device position normalized to be within the legal range of 0..1</returns>
        internal static double ClampValue(double value)
        {
            // Values outside the range are pinned to its ends: -0.2 gives 0 and 1.3 gives 1.
            return value < 0 ? 0 : value > 1 ? 1 : value;
        }

        /// <summary>
        /// Corrects a device position to be within range for Tahoma
        /// </summary>
        /// <param name="value">Proposed new device position</param>
        /// <returns>Device position normalized to be within the legal range of 0..100</returns>
        internal static int ValueToTaHomaLevel(double value)
        {
            // Scales to whole percent after clamping, so 0.704 gives 70 and 1.5 gives 100.
            return (int)Math.Round(ClampValue(value) * 100);
        }

        #region --- SOLNOTECCoverDevice API Overrides----

        /// <summary>
        /// Requests opening covering – used by Crestron EISC and not by your driver
        /// </summary>
        public override void setOpen()
        {
            onConsole?.Invoke($"Cover {Name}: SetOpen"); 
            // Awnings try c16, then open, then cycle; other devices try open, then cycle. The
            // target 1 means fully open.
            driver.Move(this, 1, GetFirstAvailableCommand(isAwning ? @"c16" : null, @"open", @"cycle"), null);
        }
        
        /// <summary>
        /// Requests closing covering – used by Crestron EISC and not by your driver
        /// </summary>
        public override void setClose()
        {
            onConsole?.Invoke($"Cover {Name}: SetClose"); 
            // Mirrors setOpen with target 0: awnings try c15 first, then close, then dy.
            driver.Move(this, 0, GetFirstAvailableCommand(isAwning ? @"c15" : null, @"close", @"dy"), null);
        }

        /// <summary>
        /// Requests stopping covering – used by Crestron EISC and not by your driver
        /// </summary>
        public override void setStop()
        {
            onConsole?.Invoke($"{Name}: SetStop ({hasStop})");

            if (hasStop)
            {
                // -1 is passed as the target, the value OnMoveCommand treats as having no target.
                driver.Move(this, -1, @"my", null);
            }
        }

        /// <summary>
        /// Sets covering position - where 0 is closed and 1 is open - used by Crestron EISC and not by your driver
        /// </summary>
        /// <param name="value">A value between 0 and 1 of the position to set</param>
        public override void setPosition(double value)
        {
            onConsole?.Invoke($"{Name}: SetPosition({value}), hasPosition is {hasPosition}");

            // Devices without position control can only be opened or closed fully, so a value
            // strictly between the two thresholds does nothing.
            if (!hasPosition)
            {
                if (value >= FullyOpenThreshold)
                {
                    setOpen();
                }
                else if (value <= PositionTolerance)
                {
                    setClose();
                }

                return;
            }

            // The level is inverted for the gateway: value 0.7 gives 70 and then level 30, and
            // value 1.2 is clamped to 1 and gives level 0.
            int level = 100 - ValueToTaHomaLevel(value);
            // The command is chosen from those the hasPosition test in Update(JObject) accepts:
            // setClosure for awnings first, then setClosureAndOrientation, otherwise setPosition.
            if (isAwning && HasCommand(@"setClosure"))
            {
                driver.Move(this, ClampValue(value), @"setClosure", level);
            }
            else if (HasCommand("setClosureAndOrientation"))
            {
                driver.Move(this, ClampValue(value), @"setClosureAndOrientation", level);
            }
            else
            {
                driver.Move(this, ClampValue(value), @"setPosition", level);
            }
        }

        /// <summary>
        /// Requests moving covering to favorite position – used by Crestron EISC and not by your driver
        /// </summary>
        public override void setFavorite()
        {
            onConsole?.Invoke($"{Name}: SetFavorite ({hasFavorite})");
            if (hasFavorite)
            {
                // No target is passed, because the position this command leads to is not known
                // here.
                driver.Move(this, -1, @"setMemorizedSimpleClosure", null);
            }
        }
        
        /// <summary>
        /// Requests opening tilt of device (turns slats to be open position) – used by Crestron EISC and not by your driver
        /// </summary>
        public override void setTiltOpen()
        {
            onConsole?.Invoke($"{Name}: SetTiltOpen (from EISC) {hasTilt}");
            // Opening the tilt means orientation 1. It goes through setTiltPosition, so the
            // hasTilt check still applies.
            setTiltPosition(1.0);
        }

        /// <summary>
        /// Requests closing tilt of device (turns slats to be closed position) – used by Crestron EISC and not by your driver
        /// </summary>
        public override void setTiltClose()
        {
            onConsole?.Invoke($"{Name}: SetTiltClose (from EISC) {hasTilt}");
            setTiltPosition(0);
        }

        /// <summary>
        /// Sets tilt position to given raw value <c>double</c> – used by Crestron EISC and not by your driver
        /// </summary>
        /// <param name="value">Value between 0 and 1 of tilt to set</param>
        public override void setTiltPosition(double value)
        {
            onConsole?.Invoke($"{Name}: SetTiltPosition(from EISC) {value} {hasTilt}");
            if (!hasTilt)
            {
                return;
            }

            // Tilt uses the same inverted scale as position: value 1 sends orientation 0, which
            // Update(JArray) turns back into tilt 1.
            driver.commandTilt(this, value, @"setOrientation", 100 - ValueToTaHomaLevel(value));
        }

        #endregion

        /// <summary>
        /// Given a set of possible commands, returns first one that is supported by the device
        /// </summary>
        /// <param name="commandSet">A set of <c>string</c>s of candidate command names</param>
        /// <returns>The first name that matches a command the device supports</returns>
        private string GetFirstAvailableCommand(params string[] commandSet)
        {
            // Blank candidates are left out of the logged list.
            onConsole?.Invoke($"Cover {Name}: finding preferred command in {string.Join(",", commandSet.Where(a => !string.IsNullOrWhiteSpace(a)))}");
            // Candidates are tried in order. A null entry stands in for a device-specific first
            // choice and is skipped.
            foreach (string c in commandSet)
            {
                if (c == null || !HasCommand(c))
                {
                    continue;
                }

                return c;
            }

            // If nothing matches, the last non-blank candidate is sent anyway, such as cycle for
            // setOpen; open is used only when every candidate is blank.
            return commandSet.LastOrDefault(a => !string.IsNullOrWhiteSpace(a)) ?? "open";
        }
    }
}
