/*
 * Links the driver to the hub, keeps one session with the hub alive and turns polled events into
 * cover add and update notifications. Link resets state and calls Synchronize, which reads the
 * setup, obtains an id from the hub and arms a timer. fetch then polls with that id, applies the
 * events and re-arms itself, while resetOnline and the retry timer rebuild the session after a
 * lost link. A session counter, bumped by UnLink and resetOnline, lets late timer callbacks and
 * in-flight syncs see that they are stale and drop their result. Three locks split the work:
 * iInHttp guards link state, iInBusy serializes requests on the shared client, and iInSync lets
 * one synchronization run at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SOLNOTEC.Support;

namespace SOLNOTEC.Devices
{
    public class SOLNOTECTaHoma : BaseClass.SOLNOTECBaseActions
    {
        #region Constants

        /// <summary>
        /// Port used whenever a caller passes zero or a negative port, in Link and setHttp alike.
        /// </summary>
        public const int cPort = 8443;
        public const string cPath = "enduser-mobile-web/1/enduserAPI/";
        /// <summary>
        /// Timeout in seconds for the client that Link keeps; checkLogin uses its own 5-second
        /// client, and UnLink lowers the timeout to 3 before its last request.
        /// </summary>
        public const int cRequestSeconds = 10;
        /// <summary>
        /// Delay in seconds before each event poll; since fetch re-arms only after it finishes,
        /// polls are spaced by this delay plus the request time.
        /// </summary>
        public const int cFetchSeconds = 2;
        /// <summary>
        /// Delay in seconds before another Synchronize after a failed link or a lost session.
        /// </summary>
        public const int cRetrySeconds = 15;
        public const string cLabel = "Crestron Home";

        #endregion
        #region Internal variables

        private SOLNOTECHttp iHttp = null;
        private SOLNOTECTimer iEvents = null;
        private SOLNOTECTimer iWake = null;
        private string iId = null;
        private string iHost = null;
        private int iPort = 0;
        private string iToken = null;
        /// <summary>
        /// Session generation. UnLink and resetOnline increment it, and timers and syncs capture it
        /// and abandon their work when it no longer matches, so a callback from an old session
        /// can't touch the new one.
        /// </summary>
        private int iSession = 0;
        private volatile bool iIsReady = false;
        /// <summary>
        /// True when the last sync got no answer at all; Link then raises onInvalidIP.
        /// </summary>
        private volatile bool iIsUnanswered = false;
        /// <summary>
        /// Whether the begin/add/end announcement has been made since the last Link; Link clears it
        /// so the first successful merge always announces.
        /// </summary>
        private bool iFirst = false;
        private volatile bool iIsDisposed = false;
        /// <summary>
        /// Set when the hub refuses the token; Synchronize then answers false and no retry is
        /// scheduled until the next Link.
        /// </summary>
        private volatile bool iIsRefused = false;

        /// <summary>
        /// Held for the whole of Synchronize so that Link and the retry timer never synchronize at
        /// once.
        /// </summary>
        private readonly object iInSync = new object();
        /// <summary>
        /// Serializes requests on the shared client, whose Succeeded, Status and similar results
        /// describe only its last call, so they are copied out before the lock is released.
        /// </summary>
        private readonly object iInBusy = new object();
        /// <summary>
        /// Guards iHttp, iId, iSession, iIsReady and both timers; no request is sent while it is
        /// held.
        /// </summary>
        private readonly object iInHttp = new object();
        /// <summary>
        /// Covers keyed by device URL, compared without regard to case; locked on itself.
        /// </summary>
        private readonly Dictionary<string, TaHomaCover> iCovers = new Dictionary<string, TaHomaCover>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Cover for each execution id returned by a successful command, removed when that
        /// execution's terminal event arrives or the session resets; several ids may point to one
        /// cover.
        /// </summary>
        private readonly Dictionary<string, TaHomaCover> iPend = new Dictionary<string, TaHomaCover>();

        #endregion
        #region Constructors, destructor and its aux functions

        public SOLNOTECTaHoma() : base() { Model = av.ml(-159170933); }
        #endregion
   
        public List<TaHomaCover> Covers
        {
            get
            {
                // Returns a new sorted list on every call, so callers can iterate while events
                // change the dictionary.
                lock (iCovers) { return iCovers.Values.OrderBy((x) => { return x.Name; }).ToList(); }
            }
        }

        private string iGatewayID = string.Empty;

        public string GatewayID
        {
            get { return iGatewayID; }
        }

        private void setGatewayID(string value)
        {
            iGatewayID = value;
        }
        private string iProtocolVersion = string.Empty;

        public string ProtocolVersion
        {
            get { return iProtocolVersion; }
        }

        private void setProtocolVersion(string value)
        {
            iProtocolVersion = value;
        }

        public bool isReady { get { return iIsReady; } }

        #region Overrides

        public override string ToString()
        {
            return string.Format(av.ml(-159170914), GatewayID, iHost, iPort, ProtocolVersion, Covers.Count, isOnline ? av.ml(-159170979) : av.ml(-159170993));
        }

        public override void Dispose()
        {
            if (onConsole != null) { onConsole(av.ml(-159170976)); }
            // Set before UnLink so that a Link, sync or timer already running sees it and stops
            // instead of installing a new client.
            iIsDisposed = true;
            UnLink();
            base.Dispose();
        }

        #endregion


        /// <summary>
        /// Detaches all state under iInHttp first, bumping iSession so in-flight fetches and syncs
        /// discard their results. Only then, outside that lock, is the old id released on the hub
        /// and the client disposed.
        /// </summary>
        public void UnLink()
        {
            if (onConsole != null) { onConsole(string.Format(av.ml(-159170950), av.ml(-159171055), isLinked)); }
            try
            {
                string lId;
                SOLNOTECHttp lHttp;
                lock (iInHttp)
                {
                    ++iSession;
                    iIsReady = false;
                    lId = iId;
                    iId = null;
                    if (iEvents != null) { iEvents.Dispose(); }
                    iEvents = null;
                    if (iWake != null) { iWake.Dispose(); }
                    iWake = null;
                    lHttp = iHttp;
                    iHttp = null;
                }
                // Only a session that completed Synchronize has an id to release; the 3-second
                // timeout keeps an unreachable hub from stalling the teardown.
                if (lHttp != null && lId != null)
                {
                    lHttp.TimeOut = 3;
                    lock (iInBusy) { lHttp.postString(av.ml(-159171037) + lId + av.ml(-159171023), string.Empty, null, av.ml(-159174205)); }
                }
                lHttp?.Dispose();
                isLinked = false;
                isOnline = false;
            }
            catch (Exception e) { if (onException != null) { onException(av.ml(-159174184), e); } }
        }

        /// <summary>
        /// Pushes the new callback to the live client and every known cover; covers created later
        /// copy onConsole when they are made.
        /// </summary>
        public void setConsole(Action<string> console)
        {
            console?.Invoke(av.ml(-159174157));
            onConsole = console;
            SOLNOTECHttp lHttp = iHttp;
            if (lHttp != null) { lHttp.onConsole = console; }
            foreach (TaHomaCover x in Covers) { x.onConsole = console; }
        }

        #region Private functions

        /// <summary>
        /// A port of zero or less falls back to cPort, and a null token is sent as an empty bearer
        /// token.
        /// </summary>
        private SOLNOTECHttp setHttp(string host, int port, string token, int seconds)
        {
            var lHttp = new SOLNOTECHttp(false, true) { onConsole = onConsole, onException = onException };
            lHttp.Link(string.Format(av.ml(-159174250), host, (port <= 0) ? cPort : port, av.ml(-159174232)), seconds, av.ml(-159174205));
            lHttp.AddBearerAuthentication(token ?? string.Empty);
            return lHttp;
        }

        /// <summary>
        /// Probes credentials with a throwaway 5-second client without touching the link. Returns
        /// true on success, false only when the hub refuses the request, and null for no answer,
        /// any other status or an exception.
        /// </summary>
        public bool? checkLogin(string host, int port, string token)
        {
            if (onConsole != null) { onConsole(string.Format(av.ml(-159174319), av.ml(-159171055), host, port, (string.IsNullOrEmpty(token) ? string.Empty : "***"))); }
            try
            {
                using (var lHttp = setHttp(host, port, token, 5))
                {
                    lHttp.getString(av.ml(-159174286), 1);
                    if (onConsole != null) { onConsole(av.ml(-159174391) + (lHttp.Answered ? string.Format(av.ml(-159172419), lHttp.Status) : lHttp.NoAnswerReason)); }
                    if (lHttp.Succeeded) { return true; }
                    if (lHttp.Outcome == HttpOutcome.Refused) { return false; }
                }
            }
            catch (Exception e) { if (onException != null) { onException(av.ml(-159174353), e); } }
            return null;
        }

        /// <summary>
        /// Replaces any current link and returns whether the hub accepted it at once. If
        /// Synchronize gives true, Link returns true. If it gives false, the token was refused and
        /// no retry follows. If it gives null, Link returns false and schedules a retry after
        /// cRetrySeconds, raising onInvalidIP first when nothing answered.
        /// </summary>
        public bool Link(string host, int port, string token)
        {
            if (onConsole != null) { onConsole(string.Format(av.ml(-159174462), av.ml(-159171055), host, port, (string.IsNullOrEmpty(token) ? string.Empty : "***"))); }
            try
            {
                if (iIsDisposed) { return false; }
                UnLink();
                iHost = (host ?? string.Empty).Trim();
                iPort = (port <= 0) ? cPort : port;
                iToken = (token ?? string.Empty).Trim();
                Address = iHost;
                iIsRefused = iFirst = false;
                // Pending executions belong to the old session and would never receive their
                // terminal events.
                lock (iPend) { iPend.Clear(); }
                var lHttp = setHttp(iHost, iPort, iToken, cRequestSeconds);
                lock (iInHttp)
                {
                    // Dispose may have run since the first check; the new client is dropped rather
                    // than left installed after disposal.
                    if (iIsDisposed) { lHttp.Dispose(); return false; }
                    iHttp = lHttp;
                }
                isLinked = true;
                var lState = Synchronize();
                if (!lState.HasValue)
                {
                    if (iIsUnanswered) { onInvalidIP?.Invoke(); }
                    scheduleRetry();
                }
                return lState ?? false;
            }
            catch (Exception e) { if (onException != null) { onException(av.ml(-159174431), e); } }
            return false;
        }

        /// <summary>
        /// Reads the setup, obtains an id from the hub, installs it and starts polling. Returns
        /// true when online or already online, and false when the token is refused now or was
        /// refused before. Returns null on any other failure, including a session that changed in
        /// the meantime.
        /// </summary>
        private bool? Synchronize()
        {
            if (onConsole != null) { onConsole(av.ml(-159174402)); }
            lock (iInSync)
            {
                try
                {
                    SOLNOTECHttp lHttp;
                    int lSnapshot;
                    lock (iInHttp)
                    {
                        if (iIsDisposed || iHttp == null) { return null; }
                        if (iIsRefused) { return false; }
                        if (iIsReady) { return true; }
                        // The snapshot ties the id obtained below to this session.
                        lSnapshot = iSession;
                        lHttp = iHttp;
                    }
                    string lLine;
                    bool lSucceeded;
                    HttpOutcome lOutcome;
                    int lStatus;
                    string lReason;
                    lock (iInBusy)
                    {
                        lLine = lHttp.getString(av.ml(-159174512), 1);
                        lSucceeded = lHttp.Succeeded;
                        lOutcome = lHttp.Outcome;
                        lStatus = lHttp.Status;
                        lReason = lHttp.NoAnswerReason;
                    }
                    iIsUnanswered = lOutcome == HttpOutcome.NoAnswer;
                    // A refused token is final: iIsRefused blocks retries until the next Link.
                    if (lOutcome == HttpOutcome.Refused) { iIsRefused = true; onError?.Invoke(av.ml(-159174492)); onInvalidToken?.Invoke(); return false; }
                    if (!lSucceeded) { onError?.Invoke((lOutcome == HttpOutcome.NoAnswer) ? string.Format(av.ml(-159174609), iHost, iPort, lReason) : string.Format(av.ml(-159174535), lStatus)); return null; }
                    JObject lJson = JObject.Parse(lLine);
                    // Gateway details are stored before the id request, so serial and firmware are
                    // set even if the later steps fail.
                    setInformation(lJson[av.ml(-159173665)] as JArray);
                    string lId;
                    lock (iInBusy)
                    {
                        string lRaw = lHttp.postString(av.ml(-159173652), string.Empty, null, av.ml(-159174205));
                        lId = lHttp.Succeeded ? (string)JObject.Parse(lRaw)[av.ml(-159173638)] : null;
                    }
                    if (string.IsNullOrEmpty(lId)) { onError?.Invoke(av.ml(-159173747)); return null; }
                    bool lStale;
                    lock (iInHttp)
                    {
                        // UnLink, resetOnline or a new Link ran during the requests. The id is
                        // released on the client that obtained it and not installed, so the newer
                        // session stays untouched; the release waits until iInHttp is let go.
                        lStale = iIsDisposed || lSnapshot != iSession || !ReferenceEquals(lHttp, iHttp);
                        if (!lStale)
                        {
                            iId = lId;
                            iIsReady = isOnline = true;
                            // A successful sync cancels any pending retry timer.
                            if (iWake != null) { iWake.Dispose(); }
                            iWake = null;
                        }
                    }
                    if (lStale) { if (onConsole != null) { onConsole(av.ml(-159173703)); } releaseId(lHttp, lId); return null; }
                    primeEvents(lSnapshot);
                    // Device errors are reported but don't undo the session, which is already
                    // online and polling.
                    try { mergeDevices(lJson[av.ml(-159173775)] as JArray); }
                    catch (Exception u) { if (onException != null) { onException(av.ml(-159173881), u); } }
                    return true;
                }
                catch (Exception e) { if (onException != null) { onException(av.ml(-159174402), e); } }
            }
            return null;
        }

        /// <summary>
        /// Sends the same release request as UnLink; failures are only reported.
        /// </summary>
        private void releaseId(SOLNOTECHttp client, string id)
        {
            if (onConsole != null) { onConsole(av.ml(-159173855) + id); }
            try { lock (iInBusy) { client.postString(av.ml(-159171037) + id + av.ml(-159171023), string.Empty, null, av.ml(-159174205)); } }
            catch (Exception e) { if (onException != null) { onException(av.ml(-159173830), e); } }
        }

        /// <summary>
        /// Reads only the first gateway entry. A null or empty array leaves GatewayID,
        /// SerialNumber, ProtocolVersion and FirmwareVersion as they were, while missing fields in
        /// the entry set them to empty strings.
        /// </summary>
        private void setInformation(JArray gateways)
        {
            if (onConsole != null) { onConsole(string.Format(av.ml(-159173924), av.ml(-159171055), gateways?.Count ?? 0)); }
            JObject lNode = gateways?.FirstOrDefault() as JObject;
            if (lNode == null) { return; }
            setGatewayID((string)lNode[av.ml(-159173898)] ?? string.Empty);
            SerialNumber = GatewayID;
            setProtocolVersion((string)((lNode[av.ml(-159174010)] as JObject)?[av.ml(-159173997)]) ?? string.Empty);
            FirmwareVersion = ProtocolVersion;
        }

        /// <summary>
        /// Merges a device list into iCovers and raises notifications. New covers are collected for
        /// onAdd, and every known cover in the list goes to onUpdate whether or not it changed.
        /// Known covers missing from the list are updated only when Update(false)
        /// reports a change.
        /// </summary>
        private void mergeDevices(JArray devices)
        {
            if (onConsole != null) { onConsole(string.Format(av.ml(-159173975), av.ml(-159171055), devices?.Count ?? 0, iFirst)); }
            List<BaseClass.SOLNOTECBaseDevice> lAdded = new List<BaseClass.SOLNOTECBaseDevice>();
            List<BaseClass.SOLNOTECBaseDevice> lChanged = new List<BaseClass.SOLNOTECBaseDevice>();
            HashSet<string> lPresent = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (devices != null)
            {
                foreach (JToken token in devices)
                {
                    JObject lNode = token as JObject;
                    string lURL = (string)lNode?[av.ml(-159174077)];
                    if (string.IsNullOrEmpty(lURL)) { continue; }
                    TaHomaCover lDevice;
                    bool lFresh;
                    lock (iCovers)
                    {
                        lFresh = !iCovers.TryGetValue(lURL, out lDevice);
                        // A new cover is stored only after it passes the checks below, so a
                        // skipped entry leaves no trace.
                        if (lFresh) { lDevice = new TaHomaCover(this, lURL) { onConsole = onConsole }; }
                    }
                    // Entries where this field exists but isn't an object are ignored.
                    if (lNode[av.ml(-159174061)] != null && !(lNode[av.ml(-159174061)] is JObject)) { continue; }
                    // If the cover was already known, it stays in iCovers but is absent from
                    // lPresent, so it goes through the missing-cover pass below.
                    if (!lDevice.Update(lNode)) { if (onConsole != null) { onConsole(av.ml(-159174046) + lURL + av.ml(-159174017) + (string)lNode[av.ml(-159174138)] + av.ml(-159172533) + lDevice.UiClass + av.ml(-159174134)); } continue; }
                    lDevice.Address = iHost;
                    lDevice.SerialNumber = lURL;
                    // Availability defaults to on: only an explicit boolean false makes it off, so
                    // a missing field or a string such as "false" counts as on.
                    bool lOn = (lNode[av.ml(-159174089)] == null || (lNode[av.ml(-159174089)].Type != JTokenType.Boolean) || (bool)lNode[av.ml(-159174089)]);
                    lDevice.Update(lNode[av.ml(-159173177)] as JArray, lOn);
                    lPresent.Add(lURL);
                    lock (iCovers) { iCovers[lURL] = lDevice; }
                    (lFresh ? lAdded : lChanged).Add(lDevice);
                }
            }
            foreach (TaHomaCover x in Covers) { if (!lPresent.Contains(x.DeviceURL) && x.Update(false)) { lChanged.Add(x); } }
            // The group fires on the first merge after Link even with no new covers, and later
            // only when covers were added. Example: a first merge with three covers gives onBegin,
            // three onAdd and onEnd; a later merge with no new cover gives only onUpdate calls.
            if (!iFirst || lAdded.Count > 0) { iFirst = true; onBegin?.Invoke(); foreach (BaseClass.SOLNOTECBaseDevice x in lAdded) { onAdd?.Invoke(x); } onEnd?.Invoke(); }
            foreach (BaseClass.SOLNOTECBaseDevice x in lChanged) { onUpdate?.Invoke(x); }
        }

        /// <summary>
        /// Ends a session that lost its link, once. A snapshot that no longer matches means another
        /// path already reset or unlinked, so the call returns without reporting. The client is
        /// kept for the retry to reuse.
        /// </summary>
        private void resetOnline(int snapshot, string why)
        {
            if (onConsole != null) { onConsole(av.ml(-159173174) + why); }
            lock (iInHttp)
            {
                if (snapshot != iSession) { return; }
                ++iSession;
                iIsReady = false;
                iId = null;
                isOnline = false;
                if (iEvents != null) { iEvents.Dispose(); }
                iEvents = null;
            }
            onError?.Invoke(why);
            List<TaHomaCover> lExpired;
            // Distinct because one cover may have several pending executions; each affected cover
            // is expired as failed once.
            lock (iPend) { lExpired = iPend.Values.Distinct().ToList(); iPend.Clear(); }
            foreach (TaHomaCover x in lExpired) { x.OnMoveResponse(true); }
            // Covers whose expiry changed them are updated even when Update(false)
            // reports nothing.
            foreach (TaHomaCover x in Covers) { if (x.Update(false) || lExpired.Contains(x)) { onUpdate?.Invoke(x); } }
            scheduleRetry();
        }

        /// <summary>
        /// Replaces any pending retry timer, so at most one retry waits. Nothing is scheduled after
        /// disposal, after a refused token, or when no client is linked.
        /// </summary>
        private void scheduleRetry()
        {
            if (onConsole != null) { onConsole(av.ml(-159173150)); }
            lock (iInHttp)
            {
                if (iIsDisposed || iIsRefused || iHttp == null) { return; }
                if (iWake != null) { iWake.Dispose(); }
                iWake = new SOLNOTECTimer(wake, cRetrySeconds, false, false);
            }
        }

        /// <summary>
        /// Arms the next poll for this session. It does nothing if the session changed or is no
        /// longer ready, which is how polling stops.
        /// </summary>
        private void primeEvents(int snapshot)
        {
            if (onConsole != null) { onConsole(string.Format(av.ml(-159173247), av.ml(-159171055), snapshot)); }
            lock (iInHttp)
            {
                if (iIsDisposed || snapshot != iSession || !iIsReady) { return; }
                if (iEvents != null) { iEvents.Dispose(); }
                iEvents = new SOLNOTECTimer(() => fetch(snapshot), cFetchSeconds, false, false);
            }
        }

        /// <summary>
        /// Requests pending events with the session id, applies them and re-arms itself. A missing
        /// answer or a failed status ends the session through resetOnline, after which primeEvents
        /// finds the session changed and polling stops. Other exceptions are reported and polling
        /// goes on.
        /// </summary>
        private void fetch(int snapshot)
        {
            if (onConsole != null) { onConsole(string.Format(av.ml(-159173211), av.ml(-159171055), snapshot)); }
            SOLNOTECHttp lHttp;
            string lId;
            lock (iInHttp)
            {
                if (iIsDisposed || snapshot != iSession || !iIsReady) { return; }
                lId = iId;
                lHttp = iHttp;
            }
            if (lId == null || lHttp == null) { return; }
            try
            {
                string lLine;
                bool lSucceeded;
                bool lAnswered;
                int lStatus;
                string lReason;
                lock (iInBusy)
                {
                    lLine = lHttp.postString(av.ml(-159171037) + lId + av.ml(-159173199), string.Empty, null, av.ml(-159174205));
                    lSucceeded = lHttp.Succeeded;
                    lAnswered = lHttp.Answered;
                    lStatus = lHttp.Status;
                    lReason = lHttp.NoAnswerReason;
                }
                if (!lAnswered) { resetOnline(snapshot, string.Format(av.ml(-159173308), iHost, iPort, lReason)); return; }
                if (!lSucceeded) { resetOnline(snapshot, string.Format(av.ml(-159173263), lStatus)); return; }
                JArray lEvents = string.IsNullOrWhiteSpace(lLine) ? null : JToken.Parse(lLine) as JArray;
                bool lBehind = false;
                // Every event is applied before a single realign, however many events asked for
                // one.
                if (lEvents != null) { foreach (JToken token in lEvents) { if (applyEvent(token as JObject)) { lBehind = true; } } }
                if (lBehind) { realign(snapshot); }
            }
            catch (Exception e) { if (onException != null) { onException(av.ml(-159173327), e); } }
            primeEvents(snapshot);
        }

        /// <summary>
        /// Returns true only for the three kinds that need the whole device list read again. State
        /// events update the cover, two kinds go to Update(bool), and execution-state events
        /// settle a pending command; unknown kinds and errors return false.
        /// </summary>
        private bool applyEvent(JObject evt)
        {
            if (evt == null) { return false; }
            string lKind = (string)evt[av.ml(-159173431)] ?? string.Empty;
            string lURL = (string)evt[av.ml(-159174077)];
            if (onConsole != null) { onConsole(av.ml(-159173422) + lKind + av.ml(-159172390) + lURL); }
            try
            {
                if (lKind == av.ml(-159173528) || lKind == av.ml(-159173629) || lKind == av.ml(-159173606))
                {
                    return true;
                }
                if (lKind == av.ml(-159173389))
                {
                    TaHomaCover lCover = findCover(lURL);
                    if (lCover != null) { if (lCover.Update(evt[av.ml(-159173571)] as JArray, null)) { onUpdate?.Invoke(lCover); } }
                    return false;
                }
                if (lKind == av.ml(-159173487) || lKind == av.ml(-159173462))
                {
                    TaHomaCover lCover = findCover(lURL);
                    if (lCover != null && lCover.Update(lKind == av.ml(-159173487))) { onUpdate?.Invoke(lCover); }
                    return false;
                }
                if (lKind == av.ml(-159173559))
                {
                    string lState = (string)evt[av.ml(-159172658)] ?? string.Empty;
                    // Only these two terminal states settle an execution; other states are
                    // ignored.
                    if (!(lState == av.ml(-159172641) || lState == av.ml(-159172625))) { return false; }
                    string lExec = (string)evt[av.ml(-159172622)] ?? string.Empty;
                    TaHomaCover lCover;
                    // Ids from other clients or earlier sessions aren't in iPend and are ignored;
                    // removing the id under the lock means a duplicate terminal event is handled
                    // only once.
                    lock (iPend) { if (!iPend.TryGetValue(lExec, out lCover)) { return false; } iPend.Remove(lExec); }
                    if (lState == av.ml(-159172625)) { onError?.Invoke(av.ml(-159172735) + lCover.Name + av.ml(-159172704) + ((string)evt[av.ml(-159172693)] ?? av.ml(-159172795))); }
                    if (lCover.OnMoveResponse(lState == av.ml(-159172625))) { onUpdate?.Invoke(lCover); }
                    return false;
                }
            }
            catch (Exception e) { if (onException != null) { onException(av.ml(-159172792), e); } }
            return false;
        }

        /// <summary>
        /// Rereads the device list with the same request Synchronize uses and merges it. A failed
        /// request returns quietly and leaves link handling to fetch.
        /// </summary>
        private void realign(int snapshot)
        {
            if (onConsole != null) { onConsole(av.ml(-159172754)); }
            SOLNOTECHttp lHttp;
            string lRaw;
            lock (iInHttp) { if (snapshot != iSession) { return; } lHttp = iHttp; }
            if (lHttp == null) { return; }
            lock (iInBusy) { lRaw = lHttp.getString(av.ml(-159174512), 1); if (!lHttp.Succeeded) { return; } }
            mergeDevices((JToken.Parse(lRaw) as JObject)?[av.ml(-159173775)] as JArray);
        }

        private TaHomaCover findCover(string url)
        {
            if (onConsole != null) { onConsole(av.ml(-159172862) + url); }
            // Lookup ignores case, as iCovers does; a null or empty URL gives null.
            if (string.IsNullOrEmpty(url)) { return null; }
            lock (iCovers) { TaHomaCover lDevice; return iCovers.TryGetValue(url, out lDevice) ? lDevice : null; }
        }

        /// <summary>
        /// Returns whether the hub accepted the command, and fails without a request when the
        /// session isn't ready. The body holds a label and one action for the cover's URL with one
        /// command named by label. That command's parameter array holds the duration when given and
        /// is otherwise empty.
        /// </summary>
        private bool sendCommand(TaHomaCover cover, double position, string label, int? duration, bool instantly)
        {
            if (onConsole != null) { onConsole(string.Format(av.ml(-159172838), av.ml(-159171055), cover.Name, position, label, duration, instantly)); }
            SOLNOTECHttp lHttp;
            lock (iInHttp) { lHttp = iIsReady ? iHttp : null; }
            if (lHttp == null) { onError?.Invoke(av.ml(-159172913) + cover.Name + av.ml(-159172885)); return false; }
            JArray lCommands = new JArray();
            if (duration.HasValue) { lCommands.Add(duration.Value); }
            JObject lValue = new JObject
            {
                [av.ml(-159174138)] = av.ml(-159172870),
                [av.ml(-159172970)] = new JArray
                {
                    new JObject
                    {
                        [av.ml(-159174077)] = cover.DeviceURL,
                        [av.ml(-159172956)] = new JArray
                        {
                            new JObject
                            {
                                [av.ml(-159173431)] = label,
                                [av.ml(-159172939)] = lCommands
                            }
                        }
                    }
                }
            };
            string lId = null;
            bool succeeded;
            string lExplain;
            lock (iInBusy)
            {
                // The execution id is registered before iInBusy is released, so no poll can send
                // its request, and so receive this execution's events, before the id is in iPend.
                string lLine = lHttp.postString(av.ml(-159173052), lValue.ToString(Formatting.None), null, av.ml(-159174205));
                succeeded = lHttp.Succeeded;
                lExplain = lHttp.Answered ? string.Format(av.ml(-159172419), lHttp.Status) : lHttp.NoAnswerReason;
                if (succeeded) // marry the execution so that a terminal-only event is recognized
                {
                    lId = string.IsNullOrWhiteSpace(lLine) ? null : (string)((JToken.Parse(lLine) as JObject)?[av.ml(-159172622)]);
                    if (!string.IsNullOrEmpty(lId)) { lock (iPend) { iPend[lId] = cover; } } // play it safe: Don't worry for overwriting
                    if (instantly) { cover.OnMoveCommand(position); } // don't wait the next fetch
                }
            }
            if (!succeeded) { onError?.Invoke(av.ml(-159173033) + label + av.ml(-159173004) + cover.Name + av.ml(-159173000) + lExplain + av.ml(-159173117)); return false; }
            // Without an execution id no terminal event can be matched, so a cover moved locally
            // is settled at once as successful.
            if (string.IsNullOrEmpty(lId) && instantly) { cover.OnMoveResponse(false); }
            return true;
        }

        /// <summary>
        /// Applies the position locally at once and raises onUpdate only when the hub accepted the
        /// command; failures surface through onError or onException.
        /// </summary>
        internal void Move(TaHomaCover cover, double position, string label, int? duration)
        {
            if (onConsole != null) { onConsole(string.Format(av.ml(-159173109), av.ml(-159171055), cover.Name, position, label)); }
            try
            {
                if (sendCommand(cover, position, label, duration, true)) { onUpdate?.Invoke(cover); }
            }
            catch (Exception e) { if (onException != null) { onException(av.ml(-159173077), e); } }
        }

        /// <summary>
        /// Skips the local position step; on success tilt is derived from position through the
        /// cover's ClampValue. Returns false on refusal or exception.
        /// </summary>
        internal bool commandTilt(TaHomaCover cover, double position, string label, int duration)
        {
            if (onConsole != null) { onConsole(string.Format(av.ml(-159176256), av.ml(-159171055), cover.Name, position, duration)); }
            try
            {
                if (!sendCommand(cover, position, label, duration, false)) { return false; }
                cover.tilt = TaHomaCover.ClampValue(position);
                onUpdate?.Invoke(cover);
                return true;
            }
            catch (Exception e) { if (onException != null) { onException(av.ml(-159176224), e); } }
            return false;
        }

        /// <summary>
        /// Retry timer callback: another retry is scheduled only when Synchronize returns null, so
        /// success or a refused token ends the retries.
        /// </summary>
        private void wake()
        {
            if (!Synchronize().HasValue) { scheduleRetry(); }
        }
        #endregion

    }
}
