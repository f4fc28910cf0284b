/*
 * Runs a day/night cycle on the track by mapping a scaled race clock onto a list of scenarios
 * sorted by start time. Awake picks the scenario in effect at the current clock and applies it at
 * once, then starts a coroutine that sleeps until the next scenario's start, switches to it, and
 * blends light, fog, skybox and sun altitude over two seconds through ApplyIncrementalChanges. The
 * step where a blend passes its halfway point swaps the reflection cube map and the day/night
 * shaders; if the night state also changes, it switches car headlights, shadows and track lights.
 * The static isNight flag is shared across instances. OnDestroy puts listed materials back on
 * their day shaders.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// One scenario; the array must be sorted by ascending startTime, because Awake scans it backwards
/// and UpdateScenario steps to the next index.
/// </summary>
[Serializable]
public class TimeOfDayEntry {
    // Time of day as seconds since 00:00 required to activate this scenario
	[Range(0,86400)] public float startTime; 

    // Skybox material
    public Material skyBox;
    
    // Position of the sun in sky "altitude" coords
    [Range(0,90)] public float lightHeight = 50F;
    
    // Fog colour
    public Color fogColour;
    
    // Reflection cube map
    public Cubemap reflection;
    
    // Default light colour and intensity
    public Color lightColour;
    /// <summary>
    /// Doubled before it becomes the global shader intensity, so 0.5 gives 1.0; values under 0.5
    /// are raised when headlight detail is None.
    /// </summary>
    [Range(0,1)] public float lightIntensity = 0.5F;
    
    // Is track/car lighting in night mode?
    public bool isNight;
}

/// <summary>
/// A material is swapped only when its current shader is the opposite variant, so materials on any
/// other shader are left alone.
/// </summary>
[Serializable]
public class TimeOfDayMaterial {
    public Material material;
    public Shader day;
    public Shader night;
}

public class TimeOfDay : MonoBehaviour {
	// Time in seconds since 00:00 to match up with the first scenario
	[Range(0,86400)] public float startTime = 64800;
	
	// Time scale relative to real world seconds
	public float timeScale = 1;
	
	// Descriptions of the scenarios for each time of day
	public TimeOfDayEntry[] scenarios;
	
	// Materials that change shader depending on night or day
	public TimeOfDayMaterial[] materials;
	
	// Car shaders depending on night or day
	public Shader carDayShader;
	/// <summary>
	/// Given to each car's UpdateShaders together with carDayShader, as the shader to replace and
	/// its replacement.
	/// </summary>
	public Shader carNightShader;
	
	// Skybox blend material (for transitioning between skyboxes)
	public Material skyboxBlender;
	
	// Current time of day scenario
	public int currentScenario {
		get; private set;
	}
	
	// Is track in night lighting mode
	public static bool isNight {
		// Static, so it holds the value from whichever instance last changed it; Awake resets it
		// to false.
		get; private set;
	}
	
	/// <summary>
	/// True while a blend runs; UpdateScenario then applies a step each frame instead of waiting
	/// for the next scenario.
	/// </summary>
	private bool pendingChanges;
	private Light mainLight;
	private List<Material> modifiedMaterials;
	/// <summary>
	/// Time.time at which the current blend reaches full progress.
	/// </summary>
	private float blendComplete;
	/// <summary>
	/// Progress from the previous step, used to find the one step that crosses 0.5.
	/// </summary>
	private float blendProgress;
    /// <summary>
    /// Scenario blended from; -1 until the first ChangeScenario copies currentScenario into it.
    /// </summary>
    private int blendScenario = -1;
	/// <summary>
	/// Blend length in Time.time seconds, independent of timeScale.
	/// </summary>
	private const float MaxBlendTime = 2F;
    /// <summary>
    /// Made from skyboxBlender on first use, so the shared material is never edited.
    /// </summary>
    private Material skyboxBlenderInstance;
    private int skyboxBlendProperty;
    
	private const string GlobalIntensity = "_HippoIntensity";
	private const string GlobalReflection = "_HippoCube";
	
	/// <summary>
	/// Awake itself calls CurrentTime, which reads Race.race, so the clock depends on whether the
	/// race already exists.
	/// </summary>
	void Awake() {
		currentScenario = -1;
		isNight = false;
		
		// If nothing has the tag, mainLight stays null and every sun update is skipped.
		GameObject lightObject = GameObject.FindGameObjectWithTag("MainLight");
		if (lightObject) {
			mainLight = lightObject.GetComponent<Light>();
		}

        // Scans down for the latest scenario that starts strictly before the clock; if none does,
        // the last one stays chosen, wrapping from the previous day. Example: starts 0, 21600,
        // 64800 and a clock of exactly 64800 pick index 1.
        int scenarioLen = scenarios.Length;
        currentScenario = scenarioLen - 1;
        for (int i = currentScenario; i >= 0; --i) {
            if (scenarios[i].startTime < CurrentTime()) {
                currentScenario = i;
                break;
            }
        }
        
		// Only false for an empty array, which leaves nothing applied and no coroutine started.
		if (currentScenario >= 0) {
			// On this first call blendScenario equals the new scenario, so the scenario is blended
			// with itself at full progress.
			ChangeScenario(currentScenario, true);
			// A zero or negative timeScale means the clock never advances, so scenarios are never
			// stepped.
			if (timeScale > 0) {
				StartCoroutine("UpdateScenario");
			}
		}
	}
	
	void OnDestroy() {
		StopCoroutine("UpdateScenario");
		if (materials != null) {
			int len = materials.Length;
			for (int i = 0; i < len; ++i) {
				// Only materials currently on the night shader are reverted, so the day state is
				// what remains.
				if (materials[i].material.shader == materials[i].night) {
					materials[i].material.shader = materials[i].day;
				}
			}
		}
	}
	
	// Update global shader intensity always
	private void OnValidate () {
		// Sets intensity to 1, the doubled value of a 0.5 lightIntensity, and previews the middle
		// scenario's reflection, such as index 1 of 3.
		Shader.SetGlobalFloat (GlobalIntensity, 1F);
		if (scenarios.Length > 0) {
		    Shader.SetGlobalTexture (GlobalReflection, scenarios [scenarios.Length / 2].reflection);
		}
	}
	
	/// <summary>
	/// Start time plus race seconds scaled by timeScale, wrapped to one day. Example: startTime
	/// 64800, timeScale 60, 400 s into the race gives (64800 + 24000) % 86400 = 2400.
	/// </summary>
	public float CurrentTime() {
		float raceStart = Race.race ? Race.race.startTime : 0;
		return (startTime + (Time.time - raceStart) * timeScale) % 86400F;
	}
	
	IEnumerator UpdateScenario() {
		while (true) {
			if (pendingChanges) {				
				// Progress is the elapsed share of MaxBlendTime: 0.5 s before blendComplete gives
				// 1 - 0.5 / 2 = 0.75. The first step runs in the same frame as the switch and
				// gives exactly 0.
				ApplyIncrementalChanges(1F - (blendComplete - Time.time) / MaxBlendTime);
				yield return null;
			} else {
				const float Length = 86400F;
				float now = CurrentTime();	
				float then;
				// After the last scenario the target wraps to the first start, plus a day if that
				// start is already behind. Example: now 80000 and first start 0 give 86400, so the
				// game wait is 6400 s.
				if (currentScenario < scenarios.Length - 1) {
					then = scenarios[currentScenario + 1].startTime;
				} else {
					then = scenarios[0].startTime;
					if (then < now) {
						then += Length;
					}
				}				
				// The wait is in real seconds, so the clock gap is divided by timeScale: 6400 at
				// scale 60 is about 107 s.
				yield return new WaitForSeconds((then - now) / timeScale);
				// The modulo steps from the last scenario back to index 0.
				ChangeScenario((currentScenario + 1) % scenarios.Length, false);
			}
		}
	}
	
	/// <summary>
	/// Indices outside the array are ignored. Otherwise the old scenario becomes the blend source
	/// and blendProgress is reset to 0, so the halfway step runs once per blend.
	/// </summary>
	private void ChangeScenario(int newScenario, bool immediate) {
		if (newScenario >= 0 && newScenario < scenarios.Length) {
			pendingChanges = true;
			blendScenario = currentScenario;
			blendProgress = 0F;
			blendComplete = Time.time + MaxBlendTime;
			currentScenario = newScenario;
            if (immediate) {
			    ApplyIncrementalChanges(1F);
                Resources.UnloadUnusedAssets();
                // Only Awake passes immediate, so the asset unload and forced collection happen
                // only at setup.
                GC.Collect();
            }
		}
	}
	
	/// <summary>
	/// Needs an earlier ChangeScenario, because blendScenario starts at -1. Values over 1 are
	/// clamped by the Lerp calls.
	/// </summary>
	public void ApplyIncrementalChanges(float totalProgress) {
		TimeOfDayEntry scenario = scenarios[currentScenario];
		TimeOfDayEntry blendFrom = scenarios[blendScenario];
        
        // Adjust the headlights to partially hide this from people
		float intensity = Mathf.Lerp(
            blendFrom.lightIntensity, 
            scenario.lightIntensity,
            totalProgress);
        // Example: 0.2 becomes 0.25 + 0.1 = 0.35; intensities of 0.5 and above stay unchanged.
        if (intensity < 0.5F && LODManager.HeadlightDetail() == LODHeadlightDetail.None) {
            intensity = 0.25F + 0.5F * intensity;
        }
        
        // Update the skybox
        if (scenario.skyBox && RenderSettings.skybox != scenario.skyBox) {
            // Once the target skybox has been installed, the outer check skips this whole block
            // for the rest of the blend.
            if (totalProgress >= 1 || skyboxBlender == null) {
                // Not transitioning so use the new skybox only
                RenderSettings.skybox = scenario.skyBox;
            } else if (totalProgress < float.Epsilon) {
                // Just starting to transition so copy properties and setup for blend transition
                if (skyboxBlenderInstance == null) {
                    // Created once and reused for every later transition.
                    skyboxBlenderInstance = Instantiate(skyboxBlender) as Material;
                    skyboxBlendProperty = Shader.PropertyToID("_Blend");
                }
                // The target skybox supplies the destination faces, and the source skybox's six
                // faces go into the Src slots; _Blend then moves from 0 toward progress.
                skyboxBlenderInstance.CopyPropertiesFromMaterial(scenario.skyBox);
                skyboxBlenderInstance.SetTexture("_FrontTexSrc", blendFrom.skyBox.GetTexture("_FrontTex"));
                skyboxBlenderInstance.SetTexture("_BackTexSrc", blendFrom.skyBox.GetTexture("_BackTex"));
                skyboxBlenderInstance.SetTexture("_LeftTexSrc", blendFrom.skyBox.GetTexture("_LeftTex"));
                skyboxBlenderInstance.SetTexture("_RightTexSrc", blendFrom.skyBox.GetTexture("_RightTex"));
                skyboxBlenderInstance.SetTexture("_UpTexSrc", blendFrom.skyBox.GetTexture("_UpTex"));
                skyboxBlenderInstance.SetTexture("_DownTexSrc", blendFrom.skyBox.GetTexture("_DownTex"));
                skyboxBlenderInstance.SetFloat(skyboxBlendProperty, 0F);                
                RenderSettings.skybox = skyboxBlenderInstance;
            } else if (skyboxBlenderInstance != null) {
                // In the middle so just update the blend progress value
                skyboxBlenderInstance.SetFloat(skyboxBlendProperty, totalProgress);
            }
        }
        
		RenderSettings.fogColor = Color.Lerp(
            blendFrom.fogColour, scenario.fogColour, totalProgress);
		if (mainLight) {
            // Only the X angle (altitude) is replaced; the light's other angles stay as they were.
            Vector3 v = mainLight.transform.rotation.eulerAngles;
            v.x = Mathf.Lerp(
                blendFrom.lightHeight, scenario.lightHeight, totalProgress);
            mainLight.transform.rotation = Quaternion.Euler(v);
		    mainLight.color = Color.Lerp(blendFrom.lightColour, scenario.lightColour, totalProgress);
		    mainLight.intensity = intensity;
		}
		// Example: a light intensity of 0.35 gives a global value of 0.7.
		intensity *= 2;
		Shader.SetGlobalFloat (GlobalIntensity, intensity);
		if (blendFrom.isNight != scenario.isNight) {
		    // Called only when the blend crosses between day and night; the value rises toward 1
		    // as the blend moves into night.
		    LODManager.SetClipForTimeOfDay(scenario.isNight ? totalProgress : (1F - totalProgress));
		}
		// blendProgress still holds the previous step here, so this is true only on the step that
		// crosses 0.5.
		if (blendProgress < 0.5F && totalProgress > 0.5F) {
		    Shader.SetGlobalTexture(GlobalReflection, scenario.reflection);
		    
		    // Two night scenarios in a row do nothing here, because the static flag already
		    // matches.
		    if (scenario.isNight != isNight) {
				isNight = scenario.isNight;
				// With no race there are no cars to update.
				int carsLength = Race.race ? Race.race.cars.Length : 0;
				for (int i = 0; i < carsLength; ++i) {
				    Race.race.cars[i].SetHeadlights(isNight);
				}
				// Shadows are only toggled when the LOD setting allows variable shadows.
				if (mainLight && LODManager.ShadowType() == LODShadowType.Variable) {
				    // Switch off shadows at night, we get headlight pollution shadows anyway	    
			        mainLight.shadows = isNight ? LightShadows.None : LightShadows.Hard;
			    }
                LODHeadlightDetail hlDetail = LODManager.HeadlightDetail();
			    if (hlDetail != LODHeadlightDetail.None) {
                    GameObject[] trackLights = GameObject.FindGameObjectsWithTag("TrackLight");
                    int len = trackLights.Length;
                    LightRenderMode rm = LightRenderMode.Auto;
                    // PlayerPixel forces per-pixel track lights; other non-None levels leave the
                    // render mode on Auto.
                    if (hlDetail == LODHeadlightDetail.PlayerPixel) {
                        rm = LightRenderMode.ForcePixel;
                    }
				    for (int i = 0; i < len; ++i) {
				        Light l = trackLights[i].GetComponent<Light>();
				        if (l) { 
				            l.enabled = isNight;
                            l.renderMode = rm;
                        }
				    }
				}
		    }
			// Runs on every halfway crossing, even without a night change, and reapplies the
			// current shader state.
			UpdateTrackShaders();
			UpdateCarShaders();
		}
		
		// Ends the blend so UpdateScenario goes back to waiting for the next start.
		if (totalProgress >= 1F) {
			pendingChanges = false;
		}
		
		blendProgress = totalProgress;
	}
	
	// Update the track shaders to match the time of day
	public void UpdateTrackShaders() {
		int ms = materials.Length;
		for (int i = 0; i < ms; ++i) {
			// Example: at night, a material on its day shader moves to its night shader, and one
			// on any other shader is skipped.
			Shader shaderToReplace = isNight ? materials[i].day : materials[i].night;
			Shader newShader = isNight ? materials[i].night : materials[i].day;
			if (materials[i].material.shader == shaderToReplace) {
				materials[i].material.shader = newShader;
			}
		}
	}
	
	// Update the car shaders to match the time of day
	public void UpdateCarShaders() {
		// Each car gets the shader to replace and its replacement; with no race nothing happens.
		if (Race.race) {
			Shader shaderToReplace = isNight ? carDayShader : carNightShader;
			Shader newShader = isNight ? carNightShader : carDayShader;
			int carsLength = Race.race.cars.Length;
			for (int i = 0; i < carsLength; ++i) {
				Race.race.cars[i].UpdateShaders(shaderToReplace, newShader);
			}
		}
	}
}
