/*
 * Tests the world side of the race: the twilight-to-night blend, the level-of-detail settings
 * picked from the device or a preference, the resolution limit, the debug readout, wheel setup
 * from a mesh and editor helpers. Most tests start a game through the EnduranceTests helpers or
 * Play, drive it with Driver commands such as "click" and "run", then read Unity globals such as
 * RenderSettings, Camera.main, QualitySettings and shader globals. Device overwrites SystemInfo
 * for one test body and restores it in a finally block, so the overwritten values never leak into
 * other tests, even when an assertion throws.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using static EnduranceTests;

public class WorldTests
{
    /// <summary>
    /// Distinct shader names over every material on the car's mesh renderers, so a car switched
    /// wholly to one mode gives exactly one name.
    /// </summary>
    static string[] Shaders(Car car) { return car.GetComponentsInChildren<MeshRenderer>().SelectMany(m => m.sharedMaterials).Select(m => m.shader.name).Distinct().ToArray(); }
    /// <summary>
    /// Distinct enabled states of all lights under all cars: { true } means every one is on, {
    /// false } every one is off, and a mix gives two entries.
    /// </summary>
    static bool[] Headlights() { return Race.race.cars.SelectMany(c => c.GetComponentsInChildren<Light>()).Select(l => l.enabled).Distinct().ToArray(); }
    /// <summary>
    /// Looked up by tag on each read, so it always reflects the current scene.
    /// </summary>
    static Light TrackLight { get { return GameObject.FindWithTag("TrackLight").GetComponent<Light>(); } }

    // The stand-in's device, set for a test and put back after it.
    static void Device(int ram, int cores, string vendor, string device, Action test)
    {
        // The four values are saved as one tuple before being overwritten, and the finally block
        // writes them back in the same order.
        var saved = (SystemInfo.systemMemorySize, SystemInfo.processorCount, SystemInfo.graphicsDeviceVendor, SystemInfo.graphicsDeviceName);
        (SystemInfo.systemMemorySize, SystemInfo.processorCount, SystemInfo.graphicsDeviceVendor, SystemInfo.graphicsDeviceName) = (ram, cores, vendor, device);
        try { test(); }
        finally { (SystemInfo.systemMemorySize, SystemInfo.processorCount, SystemInfo.graphicsDeviceVendor, SystemInfo.graphicsDeviceName) = saved; }
    }

    [Fact]
    public void Job24_TimeOfDay_TwilightBlendsIntoNight()
    {
        Driver d = Resume(50396, prefs: "LOD=3"); // 25201 + 50396: 3 s before 21:00, when night starts
        TimeOfDay tod = Race.race.GetComponent<TimeOfDay>();
        // Scenario 1 is still twilight here: headlights and the track light are off, and the clip
        // and fog values match LOD 3 by day.
        Assert.Equal(1, tod.currentScenario);
        Assert.Equal(new[] { false }, Headlights());
        Assert.False(TrackLight.enabled);
        Assert.Equal((475f, 0.0035f), (Camera.main.farClipPlane, RenderSettings.fogDensity));
        // After 2.5 of the 3 s, the clip and fog colour must lie strictly between the twilight and
        // night values, which shows a blend and not a jump, while the track keeps its day shader.
        d.Execute("run 2.5");
        Assert.InRange(Camera.main.farClipPlane, 350.1f, 474.9f);
        Assert.InRange(RenderSettings.fogColor.r, 0.06f, 0.79f);
        Assert.Equal("Hippo/Track Day", tod.materials[0].material.shader.name);
        // Another 2 s (4.5 s in all) passes the start of night, so scenario 2 applies with its
        // final values, night shaders and lights on.
        d.Execute("run 2");
        Assert.Equal(2, tod.currentScenario);
        Assert.Equal((350f, 0.00475f), (Camera.main.farClipPlane, RenderSettings.fogDensity));
        Assert.True(RenderSettings.fogColor == new Color(0.05f, 0.05f, 0.1f));
        Assert.Equal(new[] { true }, Headlights());
        Assert.True(TrackLight.enabled);
        Assert.Equal("Hippo/Track Night", tod.materials[0].material.shader.name);
        Assert.Equal(new[] { "Hippo/Car Night" }, Race.race.cars.SelectMany(Shaders).Distinct());
        // Compared to five decimal places, since the value is a float.
        Assert.Equal(0.2f, Shader.GetGlobalFloat("_HippoIntensity"), 5);
    }

    [Theory]
    [InlineData("Day", false)]
    [InlineData("Night", true)]
    public void TimeOfDay_ChosenAtStart(string time, bool night)
    {
        // "run 4" lets the start sequence finish before anything is checked.
        Begin("LOD=3", null, "click Quick Race", "click " + time, "click Okay", "click Race", "run 4");
        Assert.Equal(new[] { night }, Headlights());
        Assert.Equal(night, TrackLight.enabled);
        Assert.Equal(new[] { night ? "Hippo/Car Night" : "Hippo/Car Day" }, Shaders(Race.race.player));
        // Only the day values are checked here; the night values are covered by the blend test
        // above.
        if (!night) Assert.Equal((475f, 0.0035f), (Camera.main.farClipPlane, RenderSettings.fogDensity));
    }

    [Fact]
    public void TimeOfDay_StartingAtNightWithNoRace_SetsTheNightShaders()
    {
        Play.Menu();
        var go = new GameObject("Sky");
        // The object stays inactive while it is configured, so TimeOfDay only starts once its
        // fields are set by SetActive(true).
        go.SetActive(false);
        TimeOfDay tod = go.AddComponent<TimeOfDay>();
        // The start time is later than the only entry's start time, so the component must begin at
        // night even though no race exists after Play.Menu.
        tod.startTime = 82800;
        tod.scenarios = new[] { new TimeOfDayEntry { startTime = 75600, isNight = true } };
        tod.materials = new[] { new TimeOfDayMaterial {
            material = new Material(Shader.Find("Hippo/Track Day")), day = Shader.Find("Hippo/Track Day"), night = Shader.Find("Hippo/Track Night") } };
        go.SetActive(true);
        Assert.Equal("Hippo/Track Night", tod.materials[0].material.shader.name);
    }

    [Fact]
    public void Job25_LevelOfDetail_FromTheDevice()
    {
        Device(1024, 4, "Stand-in", "Stand-in Renderer", () =>
        {
            Driver d = Play.Fresh(prefs: dir =>
            {
                // The prefs file holds no LOD key, so the level has to be calculated from the
                // device and screen.
                File.WriteAllLines(Path.Combine(dir, "PlayerPrefs.txt"), new[] { "Tutorials=63", "Social=0" });
                Screen.SetResolution(2560, 1440, true);
            });
            // A 2560x1440 screen is limited to 1920x1080 by default.
            Assert.Equal((1920, 1080), (Screen.width, Screen.height));
            // 1024 MB, 4 cores and a native width of 2560 give LOD 3, as in the calculation theory
            // below, and LOD 3 maps to quality level 2.
            Assert.Equal((3, 2), (PlayerPrefs.GetInt("LOD", -1), QualitySettings.GetQualityLevel()));
            // Gas and then brake, so the brake lights have been switched on by the time of the
            // checks.
            foreach (string c in new[] { "click Quick Race", "click Okay", "click Race", "run 4", "touch gas", "run 1", "touch brake", "run 0.1" }) d.Execute(c);
            Car p = Race.race.player, ai = Named("Car 2");
            Assert.Equal(new[] { 100f }, Race.race.cars.SelectMany(c => c.GetComponents<AudioSource>()).Select(s => s.maxDistance).Distinct());
            // At LOD 3 the player has 4 particle systems and an AI car 1.
            Assert.Equal((4, 1), (p.GetComponentsInChildren<ParticleSystem>().Length, ai.GetComponentsInChildren<ParticleSystem>().Length));
            Assert.Empty(Race.race.cars.SelectMany(c => c.GetComponentsInChildren<Projector>()));
            Assert.Equal(1, p.GetComponentInChildren<MeshRenderer>().sharedMaterials[0].GetFloat("_Brakes"));
        });
    }

    [Theory]
    [InlineData(0, 0, 50f, "Blob", "None,None", false, 300f, 300f, 0f, 0f)]
    [InlineData(1, 1, 80f, "Variable", "PlayerPixel,AIPixel", true, 350f, 300f, 0.0045f, 0.00525f)]
    [InlineData(2, 1, 80f, "Realtime", "PlayerPixel,AIPixel", true, 400f, 325f, 0.004f, 0.005f)]
    [InlineData(3, 2, 100f, "Realtime", "PlayerPixel,AIPixel", true, 475f, 350f, 0.0035f, 0.00475f)]
    [InlineData(4, 3, 100f, "Realtime", "PlayerCookie,PlayerCookie", true, 525f, 375f, 0.003f, 0.0045f)]
    [InlineData(5, 4, 100f, "Realtime", "PlayerCookie,PlayerCookie", true, 525f, 375f, 0.003f, 0.0045f)]
    public void LOD_SettingsPerLevel(int lod, int quality, float audio, string shadows, string headlights, bool brakes, float dayClip,
        float nightClip, float dayFog, float nightFog)
    {
        Begin("LOD=" + lod, null);
        // One tuple compares every setting at once; full emitters appear only from LOD 4.
        Assert.Equal((quality, audio, shadows, brakes, lod >= 4), (QualitySettings.GetQualityLevel(), LODManager.AudioDistance(),
            LODManager.ShadowType().ToString(), LODManager.BrakeLights(), LODManager.FullEmitters()));
        string detail = LODManager.HeadlightDetail().ToString();
        // The second HeadlightDetail call, made with 3 pixel lights, must give the same answer as
        // the first in every row.
        QualitySettings.pixelLightCount = 3;
        Assert.Equal(headlights, detail + "," + LODManager.HeadlightDetail());
        // LOD 0 uses linear fog, whose density is not compared, so 0 is put on both sides.
        Assert.Equal((dayClip, dayFog), (Camera.main.farClipPlane, lod == 0 ? 0 : RenderSettings.fogDensity));
        // Argument 1 moves the clip and fog to the night column of the row.
        LODManager.SetClipForTimeOfDay(1);
        Assert.Equal((nightClip, nightFog), (Camera.main.farClipPlane, lod == 0 ? 0 : RenderSettings.fogDensity));
        Assert.Equal(lod == 0 ? FogMode.Linear : FogMode.ExponentialSquared, RenderSettings.fogMode);
    }

    [Fact]
    public void LOD_TegraHasNoRealtimeShadows()
    {
        // Without the Tegra check, LOD 2 would give Realtime shadows, as its row above does.
        Device(1024, 4, "NVIDIA Corporation", "NVIDIA Tegra 3", () => Begin("LOD=2", null));
        Assert.Equal(LODShadowType.Blob, LODManager.ShadowType());
    }

    /// <summary>
    /// Width sets the base: below 800 gives 0, 1280 gives 1, 1920 gives 2 and 2560 gives 3; 2048 MB
    /// raises 2560 to 4, 512 MB drops 1920 to 1, and one core drops 1280 to 0.
    /// </summary>
    [Theory]
    [InlineData(799, 1024, 4, "Stand-in", "", 0)]
    [InlineData(1280, 1024, 4, "Stand-in", "", 1)]
    [InlineData(1920, 1024, 4, "Stand-in", "", 2)]
    [InlineData(2560, 1024, 4, "Stand-in", "", 3)]
    [InlineData(2560, 2048, 4, "Stand-in", "", 4)]
    [InlineData(1920, 512, 4, "Stand-in", "", 1)]
    [InlineData(1280, 1024, 1, "Stand-in", "", 0)]
    [InlineData(1280, 512, 1, "ARM", "Mali-400 MP", 1)] // a Mali 400 or later is never below level 1
    [InlineData(1280, 512, 1, "ARM", "Mali-300", 0)]
    public void LOD_CalculatedFromScreenMemoryAndCores(int width, int ram, int cores, string vendor, string device, int lod)
    {
        Play.Fresh();
        // Set after Play.Fresh so that Calculate sees this row's width.
        LODManager.NativeWidth = width;
        Device(ram, cores, vendor, device, () => Assert.Equal(lod, LODManager.Calculate()));
    }

    [Fact]
    public void LOD_ResolutionLimitOnAWideScreen()
    {
        Play.Fresh();
        (LODManager.NativeWidth, LODManager.NativeHeight) = (2560, 1440);
        Screen.SetResolution(2560, 1440, true);
        LODManager.ApplyAndSaveResLimit(true);
        Assert.Equal((1920, 1080), (Screen.width, Screen.height));
        LODManager.ApplyAndSaveResLimit(false);
        // GetInt defaults to 1 here, so reading 0 proves the off setting was saved.
        Assert.Equal((2560, 1440, 0), (Screen.width, Screen.height, PlayerPrefs.GetInt("LimitRes", 1)));
    }

    [Fact]
    public void Job27_DebugReadout_FpsAndWatch()
    {
        Driver d = Play.Race("Quick Race");
        // Watch slot 0 is printed with two decimals, beside the two unused slots.
        HUD.watch[0] = 1.5f;
        d.Execute("run 1.1");
        Assert.Equal("watch: 1.50 0.00 0.00", Hud.debugUI.text.Trim()); // no frame rate yet: the first 3 s are left out
        // At 3.1 s the frame rate is now shown, and it is 60 because the frames run at a fixed
        // step.
        d.Execute("run 2");
        Assert.Equal("fps: 60.0 avg: 60.0 min: 60.0\nwatch: 1.50 0.00 0.00", Hud.debugUI.text);
    }

    [Fact]
    public void Job28_Wheel_InitializedFromItsMesh()
    {
        Play.Fresh();
        var car = new GameObject("Car");
        // A scale of 2 on the car halves the mesh's local size inside the collider's radius.
        car.transform.localScale = 2 * Vector3.one;
        foreach (bool front in new[] { true, false })
        {
            var wheel = new GameObject("Wheel", typeof(Wheel));
            wheel.transform.parent = car.transform;
            var mesh = new GameObject("Model", typeof(MeshRenderer)).GetComponent<MeshRenderer>();
            mesh.transform.parent = wheel.transform;
            mesh.transform.position = new Vector3(1, 0.7f, front ? 3 : -3);
            mesh.localBounds = new Bounds(Vector3.zero, new Vector3(0.25f, 0.7f, 0.7f));
            Vector3 at = mesh.transform.position;
            Wheel w = wheel.GetComponent<Wheel>();
            w.InitializeWheel(mesh, front);
            WheelCollider c = wheel.GetComponent<WheelCollider>();
            // The wheel's position equals the mesh position taken before the call; front wheels
            // steer and rear wheels drive.
            Assert.Equal((front, !front, mesh.transform, at), (w.steering, w.driving, w.wheelModel, wheel.transform.position));
            Assert.Equal(0.35f, c.radius, 5); // half the mesh's 1.4 m world height, in the wheel's scale of 2
            // Front springs are stiffer than rear ones, 35 against 10.
            Assert.Equal((0.05f, front ? 35f : 10f, 0.5f), (c.suspensionDistance, c.suspensionSpring.spring, c.suspensionSpring.damper));
            Assert.Equal((20000f, 10000f), (c.forwardFriction.extremumValue, c.sidewaysFriction.extremumValue));
        }
    }

    [Fact]
    public void Job29_EditorHelpers_PointIdsGizmosAndIntensity()
    {
        Begin("", null, "click Quick Race", "click Night", "click Okay", "click Race", "run 4");
        AIPoint[] points = UnityEngine.Object.FindObjectsOfType(typeof(AIPoint)).Cast<AIPoint>().ToArray();
        // Existing points are validated first, so their ids are settled before the new points take
        // theirs.
        foreach (AIPoint p in points) Engine.SendMessage(p.gameObject, "OnValidate", null);
        var added = new[] { new GameObject("A", typeof(AIPoint)), new GameObject("B", typeof(AIPoint)) };
        foreach (GameObject go in added) Engine.SendMessage(go, "OnValidate", null);
        // New points continue after the highest existing id, one each, in the order they were
        // validated.
        Assert.Equal(new[] { points.Max(p => p.pointId) + 1, points.Max(p => p.pointId) + 2 }, added.Select(g => g.GetComponent<AIPoint>().pointId));

        Engine.SendMessage(Race.race.aiPointHead.gameObject, "OnDrawGizmos", null); // the link and both lane widths
        Engine.SendMessage(added[0], "OnDrawGizmos", null); // unlinked: the lane widths
        foreach (Car c in Race.race.cars) Engine.SendMessage(c.gameObject, "OnDrawGizmos", null); // each AI car's line to its target
        // The 3 + 2 + 3 matches the comments above: the linked head point, the unlinked point's
        // lane widths and one line per AI car.
        Assert.Equal(3 + 2 + 3, Gizmos.linesDrawn);

        // At night the intensity is below 1; the race's OnValidate resets it to 1 and sets the
        // reflection cube.
        Assert.NotEqual(1, Shader.GetGlobalFloat("_HippoIntensity"));
        Engine.SendMessage(Race.race.gameObject, "OnValidate", null);
        Assert.Equal(1, Shader.GetGlobalFloat("_HippoIntensity"));
        Assert.Equal("Twilight Reflection", Shader.GetGlobalTexture("_HippoCube").name);
    }
}
