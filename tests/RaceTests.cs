// Race jobs 10-17, 20, 21, 23 on level 1 (stadium loop: straights at x = +-30, corners of radius 30 about z = +-70),
// then the rules they rest on.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// Most cases start a session through Play.Fresh, Play.Menu or Go, issue text commands through a
/// Driver and step the game with Engine, then read results from Race.race, the HUD, the pause UI
/// and PlayerPrefs; HUDElement_TimeParts calls static helpers only.
/// </summary>
public class RaceTests
{
    // Menu -> mode -> time of day -> Okay -> Race for a returning player with extra preferences; run: through the countdown.
    static Driver Go(string mode, string tod = "Day", bool run = true, params string[] prefs)
    {
        // The extra prefs are written after the two defaults, so Job20's "Tutorials=47" comes
        // after "Tutorials=63" and that case expects the tutorial to appear.
        Driver d = Play.Fresh(prefs: dir => File.WriteAllLines(Path.Combine(dir, "PlayerPrefs.txt"),
            new[] { "Tutorials=63", "Social=0" }.Concat(prefs)));
        // Menu clicks go in this order; Time Trial and Quick Race both reach the track this way.
        foreach (string c in new[] { mode, tod, "Okay", "Race" }) d.Execute("click " + c);
        // Job10 shows "3" at the start, "2" after 1.5 s and racing after 3.1 s, so 4 s clears the
        // countdown with some margin.
        if (run) d.Execute("run 4");
        return d;
    }

    static Car Player => Race.race.player;
    static HUD Hud => GameObject.FindWithTag("HUD").GetComponent<HUD>();
    /// <summary>
    /// Takes the first PauseUI found, which assumes the scene holds one.
    /// </summary>
    static PauseUI Pause => (PauseUI)UnityEngine.Object.FindObjectsOfType(typeof(PauseUI))[0];
    /// <summary>
    /// Single throws when no car or more than one car has the name.
    /// </summary>
    static Car CarNamed(string name) => Race.race.cars.Single(c => c.name == name);
    /// <summary>
    /// The invariant culture keeps a '.' decimal separator in "tilt" commands on any machine
    /// locale.
    /// </summary>
    static string F(float v) => v.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// Gives mm:ss.t with truncated tenths: 75.25 gives 1 minute, 15 s and (int)752.5 % 10 = 2, so
    /// "01:15.2". Minutes never roll into hours, so 3725.75 gives "62:05.7".
    /// </summary>
    static string T(float t) => $"{(int)t / 60:D2}:{(int)t % 60:D2}.{(int)(t * 10) % 10}";

    // A widget as the player reads it: "Title: value", or null while hidden.
    static string Read(HUDElement e)
    {
        Text v = e.GetComponent<Text>(), t = e.title ? e.title.GetComponent<Text>() : null;
        // The title and a space come first only when a title exists and its text is not empty,
        // e.g. "Lap:" + " " + "1 / 3".
        return !v.enabled ? null : t && t.text.Length > 0 ? t.text + " " + v.text : v.text;
    }

    static string Pressed()
    {
        HUD h = Hud;
        // A button counts as pressed while its colour alpha is below 1. Missing buttons drop out
        // through Unity's null check, names keep this fixed order, and no press gives "".
        return string.Join(", ", new[] { ("gas", h.acceleratorUI), ("brake", h.brakeUI), ("left", h.steeringLeftUI), ("right", h.steeringRightUI) }
            .Where(x => x.Item2 && x.Item2.color.a < 1).Select(x => x.Item1));
    }

    static void Near(Vector3 expected, Vector3 actual, float within = 0.01f)
    {
        // Straight-line distance, strictly below the tolerance.
        Assert.True((actual - expected).magnitude < within, $"{actual} is not {expected}");
    }

    static float Yaw(Vector3 from, Vector3 to)
    {
        // Both vectors are copies, so flattening them leaves the caller's vectors alone.
        from.y = to.y = 0;
        // The sign comes from the up component of the cross product. Yaw(forward, right): cross =
        // (0, 1, 0), so +90, which makes clockwise seen from above positive.
        return Vector3.Angle(from, to) * Mathf.Sign(Vector3.Cross(from, to).y);
    }

    // A small autopilot: gas held below cap m/s, the device tilted toward the next waypoint, 0.1 s a step.
    static void Drive(Driver d, Func<bool> done, float seconds = 40, float cap = 99)
    {
        Car p = Player;
        // Checks done before each 0.1 s step, so a goal already met costs no step.
        for (float t = 0; t < seconds && !done(); t += 0.1f)
        {
            Vector3 to = p.waypoint.transform.position - p.transform.position;
            // Within 15 m of the current waypoint the car aims at the one after it instead.
            if (to.magnitude < 15) to = p.waypoint.next.transform.position - p.transform.position;
            // Holds the gas below the cap and sends "release" at or above it.
            d.Execute(p.speed < cap ? "touch gas" : "release");
            // Tilts by twice the heading error, clamped: 10° off gives tilt 20, and 20° off gives
            // 40, clamped to 30.
            d.Execute("tilt " + F(Mathf.Clamp(2 * Yaw(p.transform.forward, to), -30, 30)));
            Engine.Run(0.1f);
        }
        // Fails when the time budget runs out before done holds.
        Assert.True(done(), "autopilot ran out of time");
    }

    // Distance from the centre line of the level 1 loop.
    static float OffLine(Vector3 p)
    {
        float z = Mathf.Abs(p.z);
        // Straights run along |z| <= 70, where the distance is | |x| - 30 |. Past that, it is the
        // distance from a radius 30 circle about (0, 0, ±70). Examples: (32, 0, -30) gives 2, and
        // (0, 0, 100) gives |30 - 30| = 0. Taking |x| and |z| mirrors all four quarters.
        return z <= 70 ? Mathf.Abs(Mathf.Abs(p.x) - 30) : Mathf.Abs(new Vector3(p.x, 0, z - 70).magnitude - 30);
    }

    static void Zones(Car car, params int[] zones)
    {
        // Calls EnterZone directly in the given order, with no physics or triggers involved.
        foreach (int z in zones) car.EnterZone(Race.race.zones[z], Race.race);
    }

    // Rolls a car through the next zone in order: placed 4 m before it at 15 m/s, frames until it registers.
    static void Cross(Car car)
    {
        // A car in no zone yet goes to zone 2 first. After that (zone + 1) % 3 gives the cycle 2 →
        // 0 → 1 → 2.
        int zone = car.zone < 0 ? 2 : (car.zone + 1) % 3;
        // Zone 1 is approached heading -z and the others heading +z.
        Vector3 at = Race.race.zones[zone].transform.position, dir = zone == 1 ? Vector3.back : Vector3.forward;
        Play.Place(car, new Vector3(at.x, 0, at.z) - 4 * dir, dir);
        car.rigidbody.velocity = 15 * dir;
        // Gives the trigger up to 60 frames to register the crossing.
        for (int i = 0; i < 60 && car.zone != zone; i++) Engine.Frame();
        Assert.Equal(zone, car.zone);
    }

    [Fact]
    public void Job10_RaceStart_CarsLiveryCameraHudNightAndCountdown()
    {
        Driver d = Play.Menu();
        // The two Next clicks come before the Livery 2 check below.
        foreach (string c in new[] { "Quick Race", "Night", "Okay", "Next", "Next", "Race" }) d.Execute("click " + c);
        Car p = Player;
        Assert.Equal(1, Application.loadedLevel);
        Assert.Equal("Car 1", p.name);
        Assert.Equal(new[] { "Car 2", "Car 3", "Car 4" }, Race.race.cars.Where(c => c.GetComponent<AIController>()).Select(c => c.name).OrderBy(n => n));
        Assert.Equal(4, Race.race.cars.Length);
        Material body = p.GetComponentsInChildren<MeshRenderer>().Single(r => r.name == "Body").sharedMaterials[0];
        Assert.Equal("Livery 2(Clone)", body.name);
        // The body carries a clone of livery 2, not the shared asset.
        Assert.NotSame(p.liveries[2], body);
        Assert.Same(p, Hud.car);
        // The chase camera sits 2.25 m up and 5 m back in the car's own space.
        Near(p.transform.TransformPoint(new Vector3(0, 2.25f, -5)), Camera.main.transform.position);
        Assert.Equal(2, Race.race.GetComponent<TimeOfDay>().currentScenario);
        Assert.True(TimeOfDay.isNight);

        Assert.Equal(PauseModes.PreRace, Pause.mode);
        Assert.Equal("3", Play.Screen());
        // The countdown runs with the game clock frozen.
        Assert.Equal(0f, Time.timeScale);
        d.Execute("run 1.5");
        Assert.Equal("2", Play.Screen());
        Assert.Equal(0f, Time.timeScale);
        d.Execute("run 1.6");
        Assert.Equal(PauseModes.NotPaused, Pause.mode);
        Assert.Equal(1f, Time.timeScale);
        Assert.Equal("", Play.Screen());
        // Any "[error]" line logged during start-up fails the case.
        Assert.DoesNotContain(Debug.lines, l => l.StartsWith("[error]"));
    }

    [Fact]
    public void Job11_PlayerDriving_TiltAndPedals_WrongWayWarning()
    {
        Driver d = Go("Time Trial");
        Car p = Player;
        Play.Place(p, new Vector3(32, 0, -30), Vector3.back); // facing away from the next waypoint, the line at z = 0
        d.Execute("touch gas");
        d.Execute("tilt -10");
        d.Execute("run 0.1");
        Assert.Equal((1f, 0f), (p.inputThrottle, p.inputBrake));
        // Default tilt steering is degrees × 1.1 / 20: -10 gives -0.55.
        Assert.Equal(-10 / (20 / 1.1f), p.inputSteering, 4);
        Assert.Equal("gas", Pressed());
        d.Execute("tilt 0");
        d.Execute("run 2.5");
        Assert.Equal(0f, p.inputSteering);
        // Facing the wrong way is not reported yet at about 3 s of game time.
        Assert.NotEqual("Wrong Way", Read(Hud.lastLapUI));
        d.Execute("run 2");
        // Wrong Way appears only once game time passes 5 s; see
        // WrongWay_RaisedPast120_ClearedBelow90.
        Assert.True(Time.time > 5);
        Assert.Equal("Wrong Way", Read(Hud.lastLapUI));
        Assert.Equal(Color.red, Hud.lastLapUI.color);
        d.Execute("touch brake");
        d.Execute("run 0.1");
        Assert.Equal((0f, 1f), (p.inputThrottle, p.inputBrake));
        Assert.Equal("brake", Pressed());
    }

    [Fact]
    public void Job12_AiDriving_FollowsTheLoopRoundALap()
    {
        Go("Quick Race");
        Car[] ai = Race.race.cars.Where(c => c != Player).ToArray();
        for (int i = 0; i < 10; i++)
        {
            Engine.Run(2);
            foreach (Car c in ai) Assert.True(OffLine(c.transform.position) < 8, c.name + " off the track at " + c.transform.position);
        }
        // 20 s: each AI car has crossed the line and passed most of a lap's 16 waypoints since.
        foreach (Car c in ai) Assert.True(c.lap >= 0 && 16 * c.lap + c.waypointIndex >= 14, $"{c.name} lap {c.lap} waypoint {c.waypointIndex}");
    }

    [Fact]
    public void Job13_CarHandling_TorqueSteerBrakesSoundsSmokeLightsShadowWheels()
    {
        // LOD=1 at night is the setup whose blob shadow projector is checked at the end.
        Driver d = Go("Time Trial", "Night", prefs: "LOD=1");
        Car p = Player;
        Play.Place(p, new Vector3(30, 0, -60), Vector3.forward);
        d.Execute("run 0.5");
        // Audio source 0 is taken as the engine and source 2 as the tyres.
        AudioSource engine = p.GetComponents<AudioSource>()[0], tires = p.GetComponents<AudioSource>()[2];
        Material body = p.GetComponentsInChildren<MeshRenderer>().Single(r => r.name == "Body").material;
        Transform model = p.wheels[0].wheelModel;
        Quaternion still = model.localRotation;
        // Engine sound at idle.
        Assert.Equal((0.75f, 0.25f), (engine.pitch, engine.volume));

        d.Execute("touch gas");
        d.Execute("tilt -20");
        d.Execute("run 0.5"); // a burnout in a left turn: full throttle below 5 m/s
        // Wheels 0 and 1 get the drive torque and wheel 2 gets none. Wheels 2 and 3 steer and
        // brake below, so 0 and 1 are the rear pair.
        Assert.True(p.wheels[0].physics.motorTorque > 90 && p.wheels[1].physics.motorTorque > 90);
        Assert.Equal(0f, p.wheels[2].physics.motorTorque);
        Assert.True(p.oversteer < -0.25f, "oversteer " + p.oversteer);
        // Example: oversteer -0.3 gives 9.9°, turned against the left turn.
        Assert.Equal(-33 * p.oversteer, p.wheels[1].physics.steerAngle, 3); // the rear wheels counter-steer
        Assert.True(tires.isPlaying && tires.volume > 0.5f);
        Assert.True(p.wheels[0].GetComponentInChildren<ParticleSystem>().isPlaying);
        Assert.NotEqual(still, model.localRotation);

        d.Execute("tilt 0");
        d.Execute("run 2.5");
        Assert.True(p.speed > 10 && p.speed < 23);
        // Example: 19 m/s gives 0.75 + 3 × (1/3)² ≈ 1.083.
        Assert.Equal(0.75f + 3 * (p.speed / 57) * (p.speed / 57), engine.pitch, 3); // first gear: pitch with the squared speed share
        Assert.False(tires.isPlaying);
        d.Execute("tilt -15");
        d.Execute("run 0.3");
        float steer = p.wheels[2].physics.steerAngle;
        Assert.True(steer < 0);
        // The front steer angle is the speed-limited range times the current steering fraction.
        Assert.Equal(p.AvailSteer() * p.currentSteering, steer, 3);
        Assert.Equal(steer, Yaw(Vector3.right, p.wheels[2].wheelModel.localRotation * Vector3.right), 1); // the axle turns with the steering
        Assert.Equal(0f, body.GetFloat("_Brakes"));

        // Sets 40 m/s directly so the braking step starts fast.
        p.rigidbody.velocity = 40 * p.transform.forward; // at the end of a straight
        d.Execute("touch brake");
        d.Execute("run 0.3");
        Assert.Equal(1f, body.GetFloat("_Brakes"));
        // Brake torque scales linearly to 200 at full brake.
        Assert.Equal(200 * p.currentBrake, p.wheels[3].physics.brakeTorque, 2);
        // braking hard in a left turn: understeer, squeal, smoke from the outside (right) front wheel
        Assert.True(p.understeer > 0.25f && tires.isPlaying, "understeer " + p.understeer);
        // Wheel 3 is the right front, the outside wheel in this left turn.
        Assert.Equal((false, true), (p.wheels[2].GetComponentInChildren<ParticleSystem>().isPlaying, p.wheels[3].GetComponentInChildren<ParticleSystem>().isPlaying));

        d.Execute("release");
        d.Execute("run 0.2");
        Assert.Equal(0f, body.GetFloat("_Brakes"));
        Projector blob = p.GetComponentInChildren<Projector>();
        Assert.True(blob.enabled); // blob shadows at night on this level of detail
        // The shadow projector sits 3 m above the car and points straight down.
        Near(p.transform.position + 3 * Vector3.up, blob.transform.position);
        Assert.True(Vector3.Angle(blob.transform.forward, Vector3.down) < 0.1f);
    }

    [Fact]
    public void Job14_LapsAndSplits_LapTimesGhostsAndHudReadouts()
    {
        Driver d = Go("Quick Race");
        Car p = Player;
        HUD h = Hud;
        // Drives past the line until lap 0 is 2 s old, so the current-lap readout has a value to
        // show.
        Drive(d, () => p.lap == 0 && Time.time - p.lapStart > 2);
        float start = p.lapStart;
        // No lap has been completed yet, so the last lap stays infinite.
        Assert.Equal(float.PositiveInfinity, p.lastLap);
        Assert.Equal("Lap: 1 / 3", Read(h.timerUI));
        Assert.Equal("Current Lap: " + T(Time.time - start), Read(h.lastLapUI));
        Assert.Equal(Color.yellow, h.lastLapUI.color);

        Drive(d, () => p.lap == 1);
        // Lets the HUD refresh after the lap change.
        d.Execute("run 0.05");
        Assert.Equal(p.lapStart - start, p.lastLap, 3);
        Assert.Equal(p.lastLap, p.bestLap);
        float best = Race.race.cars.Where(c => c.lap >= 1).Min(c => c.bestLap);
        Assert.Equal(best, Race.race.bestLap);
        float[] mine = Race.race.personalBestGhost, ghost = Race.race.bestGhost;
        // Ghost arrays hold 16 waypoint splits and then the lap time at index 16.
        Assert.Equal(p.bestLap, mine[16]);
        Assert.Equal(best, ghost[16]);
        // Splits must rise strictly and stay below the lap time.
        for (int i = 0; i < 16; i++) Assert.True(mine[i] > (i > 0 ? mine[i - 1] : 0) && mine[i] < mine[16], "split " + i);
        Assert.Equal("Lap: 2 / 3", Read(h.timerUI));
        Assert.Equal("Last Lap: " + T(p.lastLap), Read(h.lastLapUI));
        // A lap equal to the race best shows magenta, and only a slower lap shows green.
        Assert.Equal(p.lastLap > best ? Color.green : Color.magenta, h.lastLapUI.color);
    }

    [Fact]
    public void Job15_PositionsAndGaps_HudAndPauseLeaderboard()
    {
        Driver d = Go("Quick Race");
        Car p = Player;
        // Waits until every car is on lap 0 and 10 s have passed, so the ordering can be checked
        // by waypoints alone.
        Drive(d, () => Race.race.cars.All(c => c.lap == 0) && Time.time > 10);
        Car[] board = Race.race.leaderboard;
        for (int i = 0; i < 4; i++)
        {
            Assert.Equal(i, board[i].position);
            if (i == 0) continue;
            Car a = board[i - 1], b = board[i];
            // On the same lap a higher waypoint index leads. On a tie, the car nearer its waypoint
            // leads or stays level.
            Assert.True(a.waypointIndex > b.waypointIndex || a.waypointIndex == b.waypointIndex &&
                (a.waypoint.transform.position - a.transform.position).sqrMagnitude <= (b.waypoint.transform.position - b.transform.position).sqrMagnitude);
        }
        int pos = p.position;
        Assert.Equal($"Position: {pos + 1} / 4", Read(Hud.positionUI));
        Func<Car, Car, string> gap = (a, b) => T(HUD.CalculateTimeGap(a, b));
        Assert.Equal(pos > 0 ? "Car Ahead: " + gap(board[pos - 1], p) : null, Read(Hud.aheadUI));
        Assert.Equal(pos < 3 ? "Car Behind: " + gap(p, board[pos + 1]) : null, Read(Hud.behindUI));

        d.Execute("key escape");
        var rows = new[] { "Paused", "Pos", "Laps", "Gap" }.ToList();
        // Rows show the leader when it is not adjacent, then the car ahead, the player and the car
        // behind, with missing ones marked -1 and dropped. Example: pos 0 gives rows 0 and 1, and
        // pos 2 gives 0, 1, 2 and 3.
        foreach (int i in new[] { pos > 1 ? 0 : -1, pos - 1, pos, pos < 3 ? pos + 1 : -1 }.Where(i => i >= 0))
        {
            rows.Add((i + 1).ToString());
            // The laps column reads 0 because every car is still on lap 0.
            rows.Add("0");
            // The player's own row has no gap. Cars ahead are measured from them to the player,
            // and cars behind from the player to them.
            if (i != pos) rows.Add(i < pos ? gap(board[i], p) : gap(p, board[i]));
        }
        rows.AddRange(new[] { "[Continue Racing]", "[Reset Car to Track]", "[Exit to Main Menu]" });
        Assert.Equal(string.Join("\n", rows), Play.Screen());
    }

    [Fact]
    public void Job16_TimeTrialResult_NewRecordThenSlowerRun()
    {
        Driver d = Go("Time Trial");
        Assert.Single(Race.race.cars);
        // With no stored record, dashes stand in for the time.
        Assert.Equal("Personal Best: --:--.--", Read(Hud.timerUI));
        Drive(d, () => Player.lap == 1);
        float record = Player.lastLap;
        Assert.Equal($"New Personal Best!\nLap Time: {T(record)}\nPersonal Best: {T(record)}\n[Main Menu]", Play.Screen());
        // The new record is written to PlayerPrefs under this key.
        Assert.Equal(record, PlayerPrefs.GetFloat("TimeTrialRecord1", 0));

        foreach (string c in new[] { "Main Menu", "Time Trial", "Okay", "Race" }) d.Execute("click " + c);
        d.Execute("run 4");
        Assert.Equal("Personal Best: " + T(record), Read(Hud.timerUI));
        // A 20 m/s cap and a 60 s budget make this run slower than the first.
        Drive(d, () => Player.lap == 1, 60, 20);
        Assert.True(Player.lastLap > record);
        Assert.Equal($"Time Trial Complete\nLap Time: {T(Player.lastLap)}\nPersonal Best: {T(record)}\n[Main Menu]", Play.Screen());
        // The slower lap leaves the stored record unchanged.
        Assert.Equal(record, PlayerPrefs.GetFloat("TimeTrialRecord1", 0));
    }

    [Fact]
    public void Job17_QuickRaceResult_SecondBehindTheWinner()
    {
        Go("Quick Race");
        Car p = Player, leader = CarNamed("Car 2");
        while (leader.lap < 3) Cross(leader);
        Assert.True(leader.doneRace);
        while (p.lap < 3) Cross(p);
        Assert.Equal(PauseModes.RaceComplete, Pause.mode);
        // One frame lets the result screen draw.
        Engine.Frame();
        // Both race times share startTime, so the gap is just the difference between the two last
        // line crossings.
        float behind = (p.lapStart - Race.race.startTime) - (leader.lapStart - Race.race.startTime);
        Assert.Equal($"Position: 2 / 4\nBehind Leader: {T(behind)}\nRace Fastest Lap: {T(Race.race.bestLap)}\nYour Fastest Lap: {T(p.bestLap)}\n[Main Menu]",
            Play.Screen());
        Assert.True(Race.race.bestLap <= p.bestLap && Race.race.bestLap <= leader.bestLap);
    }

    [Fact]
    public void Job20_Pause_NotifyResumeResetAndExit()
    {
        Driver d = Go("Time Trial", run: false, prefs: "Tutorials=47"); // the controls tutorial not seen yet
        // A pending tutorial shows before the countdown.
        Assert.Equal(StringTable.Get(StringTags.TUTORIAL_CONTROLS) + "\n[Continue Racing]", Play.Screen());
        Assert.Equal(63, PlayerPrefs.GetInt("Tutorials", 0));
        d.Execute("click Continue Racing");
        Assert.Equal("Flying Start\n3", Play.Screen());
        d.Execute("run 3.2");
        Assert.Equal(1f, Time.timeScale);

        d.Execute("key escape");
        Assert.Equal("Paused\n[Continue Racing]\n[Reset Car to Track]\n[Exit to Main Menu]", Play.Screen());
        Assert.Equal(0f, Time.timeScale);
        d.Execute("click Continue Racing");
        Assert.Equal("Resuming\n3", Play.Screen());
        d.Execute("run 3.2");
        Assert.Equal((1f, ""), (Time.timeScale, Play.Screen()));

        // "key menu" opens the same pause menu as escape, which the click below relies on.
        d.Execute("key menu");
        // Puts the car off the straight at x = 30, facing across the track.
        Play.Place(Player, new Vector3(50, 0, 20), Vector3.right);
        d.Execute("click Reset Car to Track");
        Assert.Equal(1f, Time.timeScale);
        // The reset car lands near the line and faces the race direction, +z on this straight.
        Assert.True(OffLine(Player.transform.position) < 3 && Vector3.Angle(Player.transform.forward, Vector3.forward) < 1);

        d.Execute("key escape");
        d.Execute("click Exit to Main Menu");
        // Level 0 is the main menu.
        Assert.Equal(0, Application.loadedLevel);
        Assert.Contains("[Time Trial]", Play.Screen());
    }

    [Fact]
    public void Job21_Reset_StoppedCarIsPutBackOnTheTrack()
    {
        Driver d = Go("Time Trial");
        Car p = Player;
        d.Execute("touch gas");
        // Brief gas, then coasting, so the car is standing still when it is moved.
        d.Execute("run 1");
        d.Execute("release");
        d.Execute("run 0.5");
        Play.Place(p, new Vector3(37, 0, -20), Vector3.right); // off the track, across it, before the line
        // The car still sits where it was put after 7.5 s standing there.
        d.Execute("run 7.5");
        Near(new Vector3(37, 0, -20), p.transform.position);
        d.Execute("run 1");
        Vector3 at = p.transform.position;
        // Within the next second the car is back between z = -35 and 0, inside the track width
        // allowed for its half width, and on the ground.
        Assert.True(at.z > -35 && at.z < 0 && OffLine(at) < 6 - p.extents.x && Mathf.Abs(at.y) < 0.2f, "reset to " + at);
        Assert.True(Vector3.Angle(p.transform.forward, Vector3.forward) < 1);
        // A reset car starts at rest.
        Assert.True(p.rigidbody.velocity.magnitude < 0.1f);
    }

    [Fact]
    public void Job23_ChaseCamera_StaysBehindThePlayer()
    {
        Driver d = Go("Time Trial");
        Car p = Player;
        // Checks twice, once shortly after the countdown and again 5 s later.
        foreach (float until in new[] { 4f, 9f })
        {
            Drive(d, () => Time.time > until);
            // This is the ideal chase point, 5 m behind and 2.25 m above the car, matching Job10's
            // offset.
            Vector3 cam = Camera.main.transform.position, back = p.transform.position - 5 * p.transform.forward + 2.25f * Vector3.up;
            Assert.True((cam - back).magnitude < 2.5f, $"camera {cam}, car {p.transform.position}");
            Assert.True(Vector3.Angle(Camera.main.transform.forward, p.transform.position - cam) < 25);
        }
    }

    [Fact]
    public void EnterZone_CountsLapsOnlyInZoneOrder_FirstCrossingStartsTiming()
    {
        Go("Time Trial");
        Car p = Player;
        // Placing the car in the infield keeps real triggers from adding zone entries to the
        // direct calls.
        Play.Place(p, Vector3.zero, Vector3.forward); // the infield, away from the zones
        Zones(p, 0, 2);
        Assert.Equal((0, -1), (p.zone, p.lap)); // a first zone only sets the zone; 2 out of order
        // From zone 0 the order 1, 2, 0 is accepted, and reaching 0 starts lap 0 and its timing.
        Zones(p, 1, 2, 0);
        Assert.Equal((0, 0), (p.zone, p.lap));
        Assert.Equal(Time.time, p.lapStart);
        Assert.Equal(float.PositiveInfinity, p.lastLap);
        Engine.Run(2);
        // From zone 0: 2 is rejected, 0 repeats, 1 is accepted, the second 1 is a duplicate and 0
        // is rejected, so the car ends in zone 1 on lap 0.
        Zones(p, 2, 0, 1, 1, 0);
        Assert.Equal((1, 0), (p.zone, p.lap));
        // 2 then 0 completes lap 1 after the 2 s run.
        Zones(p, 2, 0);
        Assert.Equal(1, p.lap);
        Assert.Equal(2f, p.lastLap, 2);
        // A time trial ends after its first full lap.
        Assert.Equal(PauseModes.TimeTrialComplete, Pause.mode);
    }

    [Theory]
    [InlineData(0, 45)]
    [InlineData(2.78f, 27.5f)]
    [InlineData(5.56f, 10)]
    [InlineData(32.78f, 5.75f)]
    [InlineData(60, 1.5f)]
    [InlineData(-10, 10)] // reversing takes the low-speed branch
    public void AvailSteer_WidensBelowTwentyKphNarrowsAbove(float speed, float degrees)
    {
        Go("Time Trial", run: false);
        Play.Place(Player, new Vector3(30, 0, -30), Vector3.forward);
        Player.rigidbody.velocity = speed * Vector3.forward;
        Player.UpdateSpeed();
        Assert.Equal(degrees, Player.AvailSteer(), 2);
    }

    [Theory]
    [InlineData(6, "", -0.5f)]
    [InlineData(6, "L", 1)]
    [InlineData(6, "R", -1)]
    [InlineData(6, "LR", 0)]
    [InlineData(6, "LCR", -0.5f)]
    [InlineData(3, "", 0.5f)] // less room on the left: halfway to the right side
    public void ResetCar_PicksTheFreeSide(float spaceLeft, string occupied, float side)
    {
        // x = 30 + side * the room beside the line (6 m less the car's half width)
        Go("Quick Race", run: false);
        AIPoint head = Race.race.aiPointHead;
        // Both the head point and the one before it get the same left room.
        head.spaceLeft = head.prev.spaceLeft = spaceLeft;
        Car[] ai = Race.race.cars.Where(c => c != Player).ToArray();
        float room = 6 - Player.extents.x;
        for (int i = 0; i < 3; i++)
            Play.Place(ai[i], i < occupied.Length ? new Vector3(30 + room * ("LCR".IndexOf(occupied[i]) - 1), 0, -30) : new Vector3(-30, 0, 60 + 10 * i), Vector3.forward);
        Play.Place(Player, new Vector3(33, 0, -31), Vector3.right);
        Player.ResetCar();
        // -35 + 0.95 × 5 = -30.25.
        float z = -35 + 0.95f * 5f;
        // Free right only: +1. Free left only: -1. L and R taken: the centre. All three taken or
        // none taken: -0.5. With only 3 m of room on the left: +0.5.
        Near(new Vector3(30 + side * room, 0.1f, z), Player.transform.position);
        Near(Vector3.forward, Player.transform.forward);
    }

    [Theory]
    [InlineData(1, "gas left", 0, 1, 0, -1, "gas, left")]
    [InlineData(2, "brake right", 5, 0, 1, 1, "brake, right")]
    [InlineData(1, "gas brake", 0, -1, 0, 0, "brake")] // both pedals at a standstill: reverse
    [InlineData(1, "gas", -3, 0, 1, 0, "gas")]
    [InlineData(2, "brake", -3, -1, 0, 0, "brake")]
    [InlineData(1, "left right", 0, 0, 0, 1, "right")]
    public void PlayerController_TouchControls(int style, string touches, float speed, float throttle, float brake, float steer, string pressed)
    {
        Driver d = Go("Time Trial", prefs: "ControlStyle=" + style);
        Car p = Player;
        Play.Place(p, new Vector3(30, 0, -60), Vector3.forward);
        p.rigidbody.velocity = speed * Vector3.forward;
        // Two frames let the placed velocity settle into the car's speed reading.
        Engine.Frame(0.02f);
        Engine.Frame(0.02f);
        d.Execute("tilt 15"); // ignored while the layout has steering buttons
        d.Execute("touch " + touches);
        Engine.Frame(0.02f);
        // Both pedals at a standstill reverse, and only brake shows as pressed. Gas while rolling
        // back at -3 m/s brakes, and style 2's brake at -3 m/s reverses. Pressing left and right
        // together steers right.
        Assert.Equal((throttle, brake, steer), (p.inputThrottle, p.inputBrake, p.inputSteering));
        Assert.Equal(pressed, Pressed());
    }

    [Theory]
    [InlineData(null, 10, 0.55f)]
    [InlineData("2", 10, 1)]
    [InlineData("2", -5, -0.5f)]
    [InlineData("1", 30, 1)]
    [InlineData("0.5", -8, -0.2f)]
    public void PlayerController_TiltSteersDegreesOverTwentyBySensitivity(string sensitivity, float degrees, float steer)
    {
        Driver d = Go("Time Trial", prefs: sensitivity == null ? new string[0] : new[] { "TiltSens=" + sensitivity });
        d.Execute("tilt " + F(degrees));
        d.Execute("run 0.05");
        // Steering is clamp(degrees × sensitivity / 20, -1, 1) with a default of 1.1: 10 × 1.1 /
        // 20 = 0.55, and 30 × 1 / 20 = 1.5 clamps to 1.
        Assert.Equal(steer, Player.inputSteering, 4);
    }

    [Fact]
    public void WrongWay_RaisedPast120_ClearedBelow90()
    {
        Go("Time Trial");
        Car p = Player;
        PlayerController pc = p.GetComponent<PlayerController>();
        Vector3 at = new Vector3(30, 0, -30);
        // Angles are measured from +z, the race direction at this spot. Each call places the car
        // and runs 0.05 s.
        Action<float> face = deg => { Play.Place(p, at, Quaternion.Euler(0, deg, 0) * Vector3.forward); Engine.Run(0.05f); };
        face(130);
        // Runs to 4.5 s of game time, whatever the countdown used.
        Engine.Run(4.5f - Time.time);
        Assert.False(pc.wrongWay); // not within 5 s of the last waypoint time
        Engine.Run(1);
        Assert.True(pc.wrongWay);
        // Between 90° and 120° the flag keeps its previous state either way, as the 100° checks
        // before and after 80° show.
        face(100);
        Assert.True(pc.wrongWay);
        face(80);
        Assert.False(pc.wrongWay);
        face(100);
        Assert.False(pc.wrongWay);
        // Turning to either side counts: -125 passes 120 in magnitude.
        face(-125);
        Assert.True(pc.wrongWay);
    }

    [Fact]
    public void RaceOrder_FinishersLapsWaypointsDistance_QuickRaceFlags()
    {
        Go("Quick Race", run: false); // the countdown holds the cars still
        // Runs a frame so the leaderboard updates, then lists each name with its "Car " prefix cut
        // off.
        Func<string> order = () => { Engine.Frame(); return string.Join(",", Race.race.leaderboard.Select(c => c.name.Substring(4))); };
        Assert.Equal("2,3,4,1", order()); // the grid: nearest the line first
        Zones(Player, 2, 0);
        // A car that has crossed the line leads every car that has not.
        Assert.Equal("1,2,3,4", order());
        Car c4 = CarNamed("Car 4"), c3 = CarNamed("Car 3");
        Zones(c4, 2, 0);
        // Car 4 has also crossed the line, and placing it further on at z = 10 puts it ahead on
        // waypoint order.
        Play.Place(c4, new Vector3(30, 0, 10), Vector3.forward);
        Assert.Equal("4,1,2,3", order());
        // Car 3 starts lap 0, then lap 1, then reaches zone 2 before the line, which is still
        // green.
        Zones(c3, 2, 0, 1, 2, 0, 1, 2);
        Assert.Equal(Flags.Green, Race.race.flag);
        Zones(c3, 0);
        // Zone 0 takes Car 3 onto lap 2, the last of three laps.
        Assert.Equal(Flags.White, Race.race.flag); // the leader starts its last lap
        Zones(c4, 1, 2, 0, 1, 2, 0);
        Assert.Equal(Flags.White, Race.race.flag);
        Zones(c3, 1, 2, 0);
        // Car 3's third crossing finishes the race.
        Assert.Equal((Flags.Checkered, true), (Race.race.flag, c3.doneRace));
        Assert.Equal("3,4,1,2", order());
        Zones(c4, 1, 2, 0);
        Assert.True(c4.doneRace);
        // Finishers rank ahead of every running car and keep the order they finished in.
        Assert.Equal("3,4,1,2", order());
    }

    [Fact]
    public void CalculateTimeGap_Branches()
    {
        Driver d = Go("Quick Race");
        Car a = CarNamed("Car 2"), b = CarNamed("Car 3");
        Play.Place(a, new Vector3(-5, 0, -40), Vector3.forward);
        Play.Place(b, new Vector3(5, 0, -40), Vector3.forward);
        // A car that has not crossed the line has no gap, and -1 means none.
        Assert.Equal(-1, HUD.CalculateTimeGap(a, b)); // no crossing yet
        Zones(a, 2, 0);
        Zones(b, 2, 0);
        Engine.Run(1.5f);
        Zones(a, 1, 2, 0);
        // Car A is a lap ahead, but car B has no lap time to measure with yet.
        Assert.Equal(-1, HUD.CalculateTimeGap(a, b)); // lapped, no lap time yet
        Zones(b, 1, 2, 0);
        Zones(a, 1, 2, 0);
        Assert.Equal(1.5f, b.lastLap, 1);
        Assert.Equal(b.lastLap, HUD.CalculateTimeGap(a, b)); // lapped: the back marker's last lap

        // Pausing freezes the game clock, so waypoint times set relative to `now` keep their
        // meaning.
        d.Execute("key escape");
        // Both cars now have the same number of laps.
        Zones(b, 1, 2, 0);
        float now = Time.time;
        a.waypointTimes[16] = now - 3;
        b.waypointTimes[16] = now - 1;
        // Car B's time at the shared waypoint minus car A's: (now - 1) - (now - 3) = 2.
        Assert.Equal(2, HUD.CalculateTimeGap(a, b), 3); // same waypoint: the difference there
        Play.Place(a, new Vector3(30, 0, 40), Vector3.forward);
        Engine.Run(0.1f);
        Assert.Equal((0, 2), (b.waypointIndex, a.waypointIndex));
        a.waypointTimes[16] = now - 3;
        a.waypointTimes[0] = now - 4;
        Assert.Equal(4, HUD.CalculateTimeGap(a, b), 3); // the leader passed b's next waypoint 4 s ago
        b.waypointTimes[0] = 4;
        b.waypointTimes[2] = 0;
        Assert.Equal(2, HUD.CalculateTimeGap(a, b), 3); // less the leader's time beyond b's own split + 5 s
    }

    [Theory]
    [InlineData(5000.75f, 1, 23, 20, 7)]
    [InlineData(12.37f, 0, 0, 12, 3)]
    [InlineData(59.5f, 0, 0, 59, 5)]
    public void HUDElement_TimeParts(float t, int h, int m, int s, int tenths)
    {
        // 5000.75 s is 1 h, with 1400 s left = 23 min and 20 s, plus 7 tenths.
        Assert.Equal((h, m, s, tenths), (HUDElement.Hours(t), HUDElement.Minutes(t), HUDElement.Seconds(t), HUDElement.Tenths(t)));
    }

    [Theory]
    [InlineData(75.25f, -1, "01:15.2")]
    [InlineData(3725.75f, -1, "01:02:05")]
    [InlineData(75.25f, 2.75f, "01:15.2 (+02.7)")]
    [InlineData(75.25f, 65.25f, "01:15.2 (+01:05.2)")]
    [InlineData(3725.75f, 2.75f, "01:02:05 (+02.7)")]
    [InlineData(3725.75f, 65.25f, "01:02:05 (+01:05.2)")]
    [InlineData(75.25f, 3600, "01:15.2")]
    public void HUDElement_SetTimeFormats(float time, float delta, string text)
    {
        Play.Fresh();
        var e = new GameObject("Time", typeof(RectTransform), typeof(Text), typeof(HUDElement)).GetComponent<HUDElement>();
        if (delta < 0) e.SetTime(time);
        else e.SetTime(time, delta);
        // Times of an hour or more drop tenths and show hh:mm:ss. A delta shows as "(+...)", as
        // ss.t below a minute and as mm:ss.t from a minute up, with tenths truncated, so 2.75
        // shows "02.7". A delta of 3600 shows no delta at all.
        Assert.Equal(text, e.GetComponent<Text>().text);
    }

    [Fact]
    public void HUDElement_SetTimeWithDeltaShowsNewValues()
    {
        Play.Fresh();
        var e = new GameObject("Time", typeof(RectTransform), typeof(Text), typeof(HUDElement)).GetComponent<HUDElement>();
        e.SetTime(75.25f, 2.75f);
        e.SetTime(76.5f, 4.25f);
        // The second call replaces both the time and the delta.
        Assert.Equal("01:16.5 (+04.2)", e.GetComponent<Text>().text);
    }
}
