/*
 * Chooses a graphics tier, keeps it in PlayerPrefs, and applies it whenever this component wakes
 * in a scene. The tier and the native screen size are static, so they outlast scene loads. Awake
 * loads or calculates the tier, records the native size, and sets Unity's quality level, shader
 * LOD, projectors, clip distance and fog. Start then tunes the terrain. Other code reads the
 * static query methods, which see -1 until Awake has run.
 */
using UnityEngine;
using System.Text.RegularExpressions;

public enum LODHeadlightDetail
{
	None,
	PlayerPixel,
	AIPixel,
	PlayerCookie,
	AICookie,
}
public enum LODShadowType
{
	Blob,
	Variable,
	Realtime,
}

public class LODManager : MonoBehaviour
{
	public const int WidthLimit = 1920;
	
	#region global data

	/// <summary>
	/// -1 means no tier is loaded yet. Awake replaces it with the saved pref, or with Calculate's
	/// result if there is no pref.
	/// </summary>
	static int m_LOD = -1;

	static int ram, cores;

	public static int LOD
	{
		get {
			return m_LOD;
		}
		set {
			SetLOD(value);
		}
	}
	public static bool LimitRes=true;
	/// <summary>
	/// These stay -1 until the first Awake records the screen size. Later Awakes keep that first
	/// value, so a reduced resolution is never mistaken for native.
	/// </summary>
	public static int NativeWidth=-1, NativeHeight=-1;
	static bool realtimeShadowSupport=true;

	#endregion

	#region prefs

	static string PrefsKey = "LOD";
	static string LimitResKey = "LimitRes"; // bool expressed as int, because Unity doesn't have bool prefs

	#endregion

	#region entry points

	void Awake ()
	{
		// The field is static, so prefs are read only once per process. A tier chosen through
		// SetLOD is kept across scene loads.
		if (m_LOD<0)
		{
			m_LOD=PlayerPrefs.GetInt(PrefsKey,-1);
		}
		
		if (NativeWidth<0 || NativeHeight<0)
		{
			NativeWidth=Screen.width;
			NativeHeight=Screen.height;
			
			// The pref defaults to 1, so resolution limiting is on unless the player has turned it
			// off.
			LimitRes=PlayerPrefs.GetInt(LimitResKey,1)==1;
			ApplyAndSaveResLimit(LimitRes);
		}

		if (m_LOD<0)
			SetLOD(Calculate());
		
		// determine realtime shadow support
		realtimeShadowSupport=true;
		// Only screens 1920 wide or narrower are checked. Wider screens always keep realtime
		// shadow support.
		if (NativeWidth<=WidthLimit)
		{
			string vendor=SystemInfo.graphicsDeviceVendor.ToLower();
			string device=SystemInfo.graphicsDeviceName.ToLower();
			if (vendor.Contains("nvidia") || device.Contains("nvidia"))
			{
				// Tegra GPUs don't support it at half-scene resolution
				// Tegra 3 doesn't support it at all, BUT some versions of Unity incorrectly report support
				// so we have to check the device name
				if (NativeWidth<WidthLimit || device.Contains("tegra 3") || device.Contains("tegra 2"))
				{
					realtimeShadowSupport=false;
				}
			}
		}
		
		SetClipForTimeOfDay(0);
		// Tiers 1 and 2 both use "Simple". If a name is not found in QualitySettings.names,
		// newLevel stays -1 and the quality level is left unchanged.
		string qualityName="Simple";
		if (m_LOD==0)
			qualityName="Fast";
		else if (m_LOD==3)
			qualityName="Custom3";
		else if (m_LOD==4)
			qualityName="Custom4";
		else if (m_LOD>4)
			qualityName="Custom5";
		int curLevel=QualitySettings.GetQualityLevel();
		int newLevel=-1;
		for (int i=0; i<QualitySettings.names.Length; i++)
		{
			if (qualityName==QualitySettings.names[i])
			{
				newLevel=i;
			}
		}
		if (newLevel!=-1 && newLevel!=curLevel)
		{
			// A quality level switch can change antialiasing, so the previous value is restored.
			// WouldNeedRestart compares against this preserved value.
			int preAA=QualitySettings.antiAliasing;
			QualitySettings.SetQualityLevel(newLevel);
			int postAA=QualitySettings.antiAliasing;
			if (preAA!=postAA)
			{
				QualitySettings.antiAliasing=preAA;
			}
		}

		if (m_LOD<1)
		{
			GameObject[] projectorObjects=GameObject.FindGameObjectsWithTag("Projector");
			foreach (GameObject projectorObject in projectorObjects)
			{
				Projector projector=projectorObject.GetComponent<Projector>();
				projector.enabled=false;
			}
		}
	
		// Sets the shader LOD ceiling for each tier, e.g. tier 2 gives 299. Any value outside 0–5
		// falls to the default, which shares case 3 and gives 399.
		int lod;
		switch (m_LOD)
		{
		case 0:
			lod=199;
			break;
		case 1:
			lod=249;
			break;
		case 2:
			lod=299;
			break;
		default:
		case 3:
			lod=399;
			break;
		case 4:
			lod=499;
			break;
		case 5:
			lod=999;
			break;
		}
		Shader.globalMaximumLOD=lod;
	
		Application.targetFrameRate=60;
	}
	
	void Start ()
	{
		Terrain activeTerrain=Terrain.activeTerrain;
		Camera main=Camera.main;
		if (activeTerrain)
		{
			if (m_LOD<2)
			{
				activeTerrain.treeDistance=0; // effectively Billboard and Simple, both of which are ineffective
			}
			else if (main)
			{
				// Trees are drawn just beyond the far clip plane, so none are culled before the
				// clip plane cuts them off.
				activeTerrain.treeDistance=1.01f*main.farClipPlane;
			}

			TerrainData td=activeTerrain.terrainData;
			if (td)
			{
				if (m_LOD==0)
				{
					td.baseMapResolution=512;
				}
				else if (m_LOD>=4)
				{
					td.baseMapResolution=2048;
				}
				else
				{
					td.baseMapResolution=1024;
				}
			}
		}
	}

	#endregion

	#region LOD calculator

	public static int Calculate ()
	{
		// base the initial LOD on screen size
		int result=1;
		// Example: a width of 1920 gives 2, 4096 MB of RAM adds 1, four cores add nothing, so the
		// result is 3.
		int width=(NativeWidth>0)?NativeWidth:Screen.width;

		ram=SystemInfo.systemMemorySize;
		cores=SystemInfo.processorCount;
		if (width<800)
		{
			result=0;
		}
		else if (width<=1280)
		{
			result=1;
		}
		else if (width<=WidthLimit)
		{
			result=2;
		}
		else
		{
			result=3;
		}
		
		// fine tune based on other data

		int adjustment=0;
		if (ram>1536)
		{
			++adjustment;
		}
		else if (ram<=512)
		{
			--adjustment;
		}

		if (cores==1)
		{
			--adjustment;
		}

		// Example: a 720-wide screen with 512 MB and one core gives -2. An "arm" vendor with
		// device name "Mali-400" matches model 400, which resets the result to 1.
		if ((result+adjustment)<1 && SystemInfo.graphicsDeviceVendor.ToLower()=="arm")
		{
			// try to figure out if it's a Mali 400-class GPU
			try {
				Match m=Regex.Match(SystemInfo.graphicsDeviceName, @"Mali\W(\d+)", RegexOptions.IgnoreCase);
				if (m.Success)
				{
					int gpuModel=int.Parse(m.Groups[1].Value);
					if (gpuModel>=400)
					{
						result=1;
						adjustment=0;
					}
				}
			} catch (System.Exception) {
				// probably not important, and it means don't change the LOD
			}
		}

		// The clamp means Calculate never returns 5. Tier 5 can only be reached through SetLOD.
		result=Mathf.Clamp(result+adjustment, 0, 4);

		return result;
	}

	#endregion

	#region adaptive distances

	public static float AudioDistance ()
	{
		// Before Awake, m_LOD is -1, which falls to the default of 100.
		switch (m_LOD)
		{
		case 0:
			return 50;
		case 1:
		case 2:
			return 80;
		case 3:
		case 4:
		default:
			return 100;
		}
	}

	#endregion

	#region adaptive effects

	public static bool FullEmitters ()
	{
		return m_LOD>=4;
	}

	public static LODHeadlightDetail HeadlightDetail ()
	{
		// Tiers other than 0, 4 and 5 depend on the pixel light budget. With fewer than 3 pixel
		// lights, only the player's headlights are per-pixel.
		switch (m_LOD)
		{
		case 0:
			return LODHeadlightDetail.None;
		default:
			if (QualitySettings.pixelLightCount<3)
				return LODHeadlightDetail.PlayerPixel;
			else
				return LODHeadlightDetail.AIPixel;
		case 4:
		case 5:
			return LODHeadlightDetail.PlayerCookie;
		}
	}

	public static bool BrakeLights ()
	{
		return m_LOD>0;
	}

	public static LODShadowType ShadowType()
	{
		// Without realtime shadow support, every tier falls back to blob shadows.
		if (m_LOD==0 || !realtimeShadowSupport)
			return LODShadowType.Blob;
		else if (m_LOD==1)
			return LODShadowType.Variable;
		else 
			return LODShadowType.Realtime;
	}
	#endregion

	#region Settings

	public static bool WouldNeedRestart (int newLOD)
	{
		// Only tier 5 wants 2x antialiasing; every other tier wants none. Example: current AA 2
		// and a new tier of 3 returns true.
		int antiAliasing=QualitySettings.antiAliasing;
		int newAA=0;
		if (newLOD==5)
		{
			newAA=2;
		}

		return !(newAA==antiAliasing);
	}

	public static void SetLOD (int newLOD)
	{
		// The pref is written only when the tier changes. Setting the LOD property also routes
		// through here.
		if (m_LOD!=newLOD)
		{
			m_LOD=newLOD;
			// save LOD to prefs
			PlayerPrefs.SetInt(PrefsKey,LOD);
			PlayerPrefs.Save();
		}
	}

	public static void ApplyAndSaveResLimit (bool limitRes)
	{
		if (limitRes && NativeWidth>WidthLimit)
		{
			// Keeps the aspect ratio: 2560x1440 gives 1440*1920/2560 = 1080. Multiplying before
			// dividing keeps integer precision.
			int target=NativeHeight*WidthLimit/NativeWidth;
			Screen.SetResolution(WidthLimit, target, true);
			
		}
		else if (!limitRes)
		{
			// not really important, but let's fix a bug where you could accidentally
			// set your resolution too low for the current LOD and then not be able to
			// increase it
			if (Screen.width<NativeWidth || Screen.height<NativeHeight)
			{
				Screen.SetResolution(NativeWidth, NativeHeight, true);
			}
		}
		// Awake passes LimitRes itself, so nothing is saved then. Only a real change is written.
		if (LimitRes!=limitRes)
		{
			// save
			LimitRes=limitRes;
			PlayerPrefs.SetInt(LimitResKey,LimitRes?1:0);
			PlayerPrefs.Save();
		}
	}
	
	#endregion

	public static void SetClipForTimeOfDay (float night)
	{
	
		// The value 450 survives only when m_LOD is outside 0–5.
		float clip=450;
		
		switch (m_LOD)
		{
		case 0:
			clip=300;
			break;
		case 1:
			// night runs from 0 (day) to 1 (night), and Lerp clamps it. Example: tier 3 at night
			// 0.5 gives 412.5.
			clip=Mathf.Lerp(350,300,night);
			break;
		case 2:
			clip=Mathf.Lerp(400,325,night);
			break;
		case 3:
			clip=Mathf.Lerp(475,350,night);
			break;
		case 4:
		case 5:
			clip=Mathf.Lerp(525,375,night);
			break;
		}
		
		Camera main=Camera.main;
		if (main)
		{
			main.farClipPlane=clip;
			
			Terrain ter=Terrain.activeTerrain;
			if (ter)
			{
				if (m_LOD<2)
				{
					ter.treeDistance=0; // effectively Billboard and Simple, both of which are ineffective
				}
				else
				{
					// Trees are drawn 25 units past the clip distance set above.
					ter.treeDistance=clip+25;
				}
			}
		}
		
		RenderSettings.fog=true;
		// Tier 0 uses linear fog from half the clip distance to the clip distance. Other tiers use
		// exponential-squared fog that thickens as night rises.
		switch (m_LOD)
		{
		case 0:
			RenderSettings.fogMode=FogMode.Linear;
			RenderSettings.fogStartDistance=0.5f*clip;
			RenderSettings.fogEndDistance=clip;
			break;
		case 1:
			RenderSettings.fogMode=FogMode.ExponentialSquared;
			RenderSettings.fogDensity=Mathf.Lerp(0.0045f,0.00525f,night);
			break;
		case 2:
			RenderSettings.fogMode=FogMode.ExponentialSquared;
			RenderSettings.fogDensity=Mathf.Lerp(0.004f,0.005f,night);
			break;
		default:
		case 3:
			RenderSettings.fogMode=FogMode.ExponentialSquared;
			RenderSettings.fogDensity=Mathf.Lerp(0.0035f,0.00475f,night);
			break;
		case 4:
		case 5:
			RenderSettings.fogMode=FogMode.ExponentialSquared;
			RenderSettings.fogDensity=Mathf.Lerp(0.003f,0.0045f,night);
			break;
		}
	}
}
