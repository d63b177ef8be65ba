/*
 * Unit tests for TaHomaCover, each building a cover from hub-style JSON made by Definition and
 * then feeding it state lists made by States. Cover wraps a fresh unlinked driver unless one is
 * given, so control calls can be checked without a hub. The tests cover which device classes are
 * kept, the features and category read from the command list, how hub levels turn into the 0 to 1
 * position and tilt, how the movement state follows targets and replies, and the mode list built
 * over a cover.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Extension;
using Xunit;

public class CoverTests
{
    /// <summary>
    /// Has no members; the interlocked list only needs some ICPLLCOwner to hold.
    /// </summary>
    private class Owner : ICPLLCOwner { }

    /// <summary>
    /// With withStates false the states array is empty, which is what makes a cover stateless; with
    /// it true a single "position" entry is listed.
    /// </summary>
    internal static JObject Definition(string uiClass, string label, bool withStates, params string[] commands)
    {
        return new JObject
        {
            ["label"] = label,
            ["available"] = true,
            ["definition"] = new JObject
            {
                ["uiClass"] = uiClass,
                ["commandDefs"] = new JArray(commands.Select((x) => new JObject { ["commandName"] = x })),
                ["states"] = withStates ? new JArray(new JObject { ["name"] = "position" }) : new JArray()
            }
        };
    }

    /// <summary>
    /// Names and values alternate, so an odd count throws IndexOutOfRangeException;
    /// JToken.FromObject keeps each value's type, letting numbers, strings and booleans all be
    /// tried.
    /// </summary>
    private static JArray States(params object[] pairs)
    {
        var states = new JArray();
        for (int i = 0; i < pairs.Length; i += 2) { states.Add(new JObject { ["name"] = (string)pairs[i], ["value"] = JToken.FromObject(pairs[i + 1]) }); }
        return states;
    }

    internal static TaHomaCover Cover(JObject definition, SOLNOTECTaHoma driver = null)
    {
        var cover = new TaHomaCover(driver ?? new SOLNOTECTaHoma(), "io://1234/5678");
        cover.Update(definition);
        return cover;
    }

    [Fact]
    public void ControlWithoutLinkReportsAndChangesNothing()
    {
        string error = null;
        var driver = new SOLNOTECTaHoma { onError = (x) => error = x };
        var cover = Cover(Definition("RollerShutter", "Kitchen", true, "open", "close"), driver);
        // A hub position of 100 reads as 0, fully closed, so a working setOpen would have had to
        // change position or state; without a link it must only raise onError.
        cover.Update(States("position", 100), true);
        cover.setOpen();
        Assert.NotNull(error);
        Assert.Equal(0, cover.position);
        Assert.Equal(SOLNOTECMoveState.Closed, cover.state);
    }

    [Fact]
    public void InterlockListGivesOneModeAtATime()
    {
        var cover = Cover(Definition("Venetian", "Office", true, "open"));
        var list = new CPLLCSDKDeviceListInterlock(new Owner(), cover, "Mode");
        // The list is expected to start with an empty string rather than null before any mode is
        // set.
        Assert.Equal(string.Empty, list.Current);
        list.setMode("Day");
        Assert.Equal("Day", list.Current);
        list.setMode("Night");
        Assert.Equal("Night", list.Current);
    }

    /// <summary>
    /// Garage is kept with only "cycle", while Light is not a known class and Curtain offering only
    /// setPosition has neither open nor close.
    /// </summary>
    [Theory]
    [InlineData("RollerShutter", "open", true)]
    [InlineData("Garage", "cycle", true)]
    [InlineData("Light", "open", false)]
    [InlineData("Curtain", "setPosition", false)]
    public void DefinitionKeepsKnownClassesWithOpenOrClose(string uiClass, string command, bool kept)
    {
        var cover = new TaHomaCover(new SOLNOTECTaHoma(), "io://1");
        Assert.Equal(kept, cover.Update(Definition(uiClass, "x", true, command)));
    }

    [Fact]
    public void DefinitionSetsNameTypeAndFeatures()
    {
        // The label is trimmed, and the Venetian command list is expected to give position, tilt,
        // open tilt, stop and favorite.
        var blind = Cover(Definition("Venetian", "  Kitchen ", true, "open", "setClosureAndOrientation", "setOrientation", "my", "setMemorizedSimpleClosure"));
        Assert.Equal("Kitchen", blind.Name);
        Assert.Equal("Venetian", blind.coverType);
        Assert.True(blind.hasPosition && blind.hasTilt && blind.hasOpenTilt && blind.hasStop && blind.hasFavorite && !blind.isAwning);
        Assert.Equal(SOLNOTECCoverCat.shade, blind.Category);

        // An empty label falls back to the device class as the name.
        var awning = Cover(Definition("Awning", "", true, "open", "setClosure"));
        Assert.Equal("Awning", awning.Name);
        Assert.True(awning.isAwning && awning.hasPosition && !awning.hasTilt && !awning.hasStop);

        Assert.Equal(SOLNOTECCoverCat.curtain, Cover(Definition("Curtain", "c", true, "open")).Category);
        Assert.Equal(SOLNOTECCoverCat.gate, Cover(Definition("Gate", "g", true, "open")).Category);

        // Without states the cover counts as initialized at once, and setPosition or
        // setOrientation alone give it no position or tilt.
        var stateless = Cover(Definition("Shutter", "s", false, "open", "setPosition", "setOrientation"));
        Assert.True(stateless.isStateless && stateless.isInitialized && !stateless.hasPosition && !stateless.hasTilt);
    }

    [Fact]
    public void StatesInvertLevelsAndTakeAvailability()
    {
        var blind = Cover(Definition("Venetian", "b", true, "open", "setPosition", "setOrientation"));
        // Hub levels invert: position 30 gives 1 - 30/100 = 0.7 and orientation "25" gives 0.75;
        // moving up from 0 means Opening, and false here leaves the cover unavailable.
        Assert.True(blind.Update(States("position", 30, "closureOrientation", "25", "completeClosureStatus", 100), false));
        Assert.Equal(0.7, blind.position, 3);
        Assert.Equal(0.75, blind.tilt, 3);
        Assert.False(blind.isAvailable);
        Assert.Equal(SOLNOTECMoveState.Opening, blind.state);
        // The same position again first settles the state to Stopped and reports a change, and
        // only the third identical update reports none.
        Assert.True(blind.Update(States("position", 30), null));
        Assert.Equal(SOLNOTECMoveState.Stopped, blind.state);
        Assert.False(blind.Update(States("position", 30), null));
        blind.Update(States("state", "off"), true);
        Assert.False(blind.isAvailable);
        Assert.True(blind.Update(true));

        var awning = Cover(Definition("Awning", "a", true, "open", "setClosure"));
        // For an awning the hub scale runs the other way: 0 means closed, so isOn is set.
        awning.Update(States("position", 0, "completeClosureStatus", 100), true);
        Assert.True(awning.isOn);
        Assert.Equal(SOLNOTECMoveState.Closed, awning.state);

        var door = Cover(Definition("Garage", "g", true, "open"));
        // A garage door with no level reads "opening": completeClosed gives 0 and undetermined
        // 0.5, while the blind keeps its 0.7 and ignores the field.
        door.Update(States("opening", "completeClosed"), true);
        Assert.Equal(0, door.position);
        door.Update(States("opening", "undetermined"), true);
        Assert.Equal(0.5, door.position, 3);
        blind.Update(States("opening", "completeClosed"), true);
        Assert.Equal(0.7, blind.position, 3);
    }

    [Fact]
    public void MovementPointsToTheTargetThenSettles()
    {
        var blind = Cover(Definition("RollerShutter", "b", true, "open", "setPosition"));
        blind.Update(States("position", 70), true);
        Assert.Equal(SOLNOTECMoveState.Opening, blind.state);
        blind.Update(States("position", 70), true);
        Assert.Equal(SOLNOTECMoveState.Stopped, blind.state);
        // Target 0.8 is above the current 0.3, so the state turns Opening before the hub reports
        // any move.
        blind.OnMoveCommand(0.8);
        Assert.Equal(SOLNOTECMoveState.Opening, blind.state);
        blind.Update(States("position", 50, "stopState", "on"), null);
        Assert.Equal(SOLNOTECMoveState.Opening, blind.state);
        // Hub 20 is 0.8, the target, and stopState "off" settles it; a later 60 (0.4) lies below
        // and reads as Closing.
        blind.Update(States("position", 20, "stopState", "off"), null);
        Assert.Equal(SOLNOTECMoveState.Stopped, blind.state);
        blind.Update(States("position", 60), null);
        Assert.Equal(SOLNOTECMoveState.Closing, blind.state);
        // With no target pending, hub 0 (1.0) reads as Open and hub 100 (0.0) as Closed.
        blind.Update(States("position", 0, "stopState", false), null);
        Assert.Equal(SOLNOTECMoveState.Open, blind.state);
        blind.Update(States("position", 100, "stopState", false), null);
        Assert.Equal(SOLNOTECMoveState.Closed, blind.state);
    }

    [Fact]
    public void StatelessCoverSnapsToTheTargetUnlessSuppressed()
    {
        var gate = Cover(Definition("Gate", "g", false, "open", "close"));
        gate.OnMoveCommand(1);
        // A stateless cover takes its target as its position once the reply comes, so 1 gives
        // Open.
        Assert.True(gate.OnMoveResponse(false));
        Assert.Equal(1, gate.position);
        Assert.Equal(SOLNOTECMoveState.Open, gate.state);
        gate.OnMoveCommand(0);
        Assert.Equal(SOLNOTECMoveState.Closing, gate.state);
        // A suppressed reply leaves the position at 1 and drops the pending Closing to Stopped.
        gate.OnMoveResponse(true);
        Assert.Equal(1, gate.position);
        Assert.Equal(SOLNOTECMoveState.Stopped, gate.state);
    }
}
