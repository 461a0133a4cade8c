// Stand-in for the game's EnvMan (weather and time of day) and EnvSetup (one environment). The day
// lasts 1800 s unless the debug time holds it; the game's own weather changes every 60 s unless an
// environment is forced; SetEnv applies the current one each frame, fog through RenderSettings.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class EnvSetup
{
	public string m_name;
	public float m_fogDensity;
}

public class EnvMan : MonoBehaviour
{
	public static EnvMan instance;
	public List<EnvSetup> m_environments = new List<EnvSetup>();
	public string m_forceEnv = "";
	public bool m_debugTimeOfDay;
	public float m_debugTime = 0.5f;
	public float m_dayLengthSec = 1800f;
	public float m_weatherPeriod = 60f;
	EnvSetup m_currentEnv;
	float m_startTime, m_dayFraction;

	// The game's own weather, in turn.
	static readonly string[] Natural = { "Misty", "Clear", "Rain", "Clear", "ThunderStorm", "DeepForest Mist" };

	void Awake()
	{
		instance = this;
		m_startTime = Time.time;
		Add("Clear", 0.001f);
		Add("Misty", 0.02f);
		Add("Rain", 0.01f);
		Add("ThunderStorm", 0.015f);
		Add("Snow", 0.012f);
		Add("DeepForest Mist", 0.03f);
		Add("Twilight_Clear", 0.004f);
	}

	void Add(string name, float fog) { m_environments.Add(new EnvSetup { m_name = name, m_fogDensity = fog }); }

	void OnDestroy() { if (instance == this) instance = null; }

	void Update()
	{
		var elapsed = Time.time - m_startTime;
		// A new world starts in the morning.
		m_dayFraction = m_debugTimeOfDay ? m_debugTime : (0.3f + elapsed / m_dayLengthSec) % 1f;
		var env = string.IsNullOrEmpty(m_forceEnv) ? null : GetEnv(m_forceEnv);
		if (env == null) env = GetEnv(Natural[(int)(elapsed / m_weatherPeriod) % Natural.Length]);
		SetEnv(env, Time.deltaTime);
	}

	// The plug-in's postfix clears the fog after this.
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void SetEnv(EnvSetup env, float dt)
	{
		m_currentEnv = env;
		RenderSettings.fogDensity = env.m_fogDensity;
	}

	public EnvSetup GetEnv(string name)
	{
		foreach (var e in m_environments)
			if (e.m_name == name) return e;
		return null;
	}

	public EnvSetup GetCurrentEnvironment() { return m_currentEnv; }

	public void SetForceEnvironment(string env) { m_forceEnv = env ?? ""; }

	public float GetDayFraction() { return m_dayFraction; }

	public bool IsDay() { return m_dayFraction > 0.22f && m_dayFraction < 0.78f; }
}
