// Stand-in for the game's fuelled and timed stations: Fireplace, Smelter, CookingStation, Fermenter
// and ShieldGenerator. Each updates every frame: fuel is kept in the ZDO (s_fuel) and burns with time,
// and work goes by the elapsed time the station reads (GetDeltaTime / GetFermentationTime).
// Stub-only fields hold what is queued, cooking, fermenting and made. All register in Station.All (stub-only).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public abstract class Station : MonoBehaviour
{
	public static readonly List<Station> All = new List<Station>();
	public ZNetView m_nview;
	protected double m_lastTime = -1;

	protected void Awake() { All.Add(this); }
	protected void OnDestroy() { All.Remove(this); }

	protected bool Ready()
	{
		if (m_nview == null) m_nview = GetComponent<ZNetView>();
		return m_nview != null && m_nview.IsValid();
	}

	// Seconds since the last call (0 the first time).
	protected double Elapsed()
	{
		var last = m_lastTime;
		m_lastTime = Time.time;
		return last < 0 ? 0 : Time.time - last;
	}

	protected float Fuel(float start) { return m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, start); }

	// Stub-only: one status line.
	public abstract string Describe();
}

public class Fireplace : Station
{
	public float m_maxFuel = 10f;
	public float m_startFuel = 3f;
	public float m_secPerFuel = 5f;
	public bool m_infiniteFuel;

	void Update() { if (Ready()) UpdateFireplace(); }

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void UpdateFireplace()
	{
		var dt = (float)Elapsed();
		if (m_infiniteFuel) return;
		m_nview.GetZDO().Set(ZDOVars.s_fuel, Mathf.Max(0f, Fuel(m_startFuel) - dt / m_secPerFuel));
	}

	public bool IsBurning() { return m_infiniteFuel || Fuel(m_startFuel) > 0; }

	public override string Describe() { return string.Format("fuel {0:0.0}/{1}{2}", Fuel(m_startFuel), m_maxFuel, IsBurning() ? "" : ", out"); }
}

public class Smelter : Station
{
	public float m_maxFuel = 20f;
	public int m_fuelPerProduct = 1;
	public float m_secPerProduct = 2f;
	// Stub-only: the queued ore and what it has made.
	public string m_oreName = "CopperOre", m_productName = "Copper";
	public int m_queued, m_produced;
	float m_bakeTimer;

	void Update() { if (Ready()) UpdateSmelter(); }

	public float GetFuel() { return Fuel(0f); }
	public void SetFuel(float fuel) { m_nview.GetZDO().Set(ZDOVars.s_fuel, fuel); }

	[MethodImpl(MethodImplOptions.NoInlining)]
	public double GetDeltaTime() { return Elapsed(); }

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void UpdateSmelter()
	{
		var dt = GetDeltaTime();
		if (m_queued <= 0) { m_bakeTimer = 0; return; }
		if (m_maxFuel > 0 && GetFuel() < m_fuelPerProduct) return;
		m_bakeTimer += (float)dt;
		while (m_bakeTimer >= m_secPerProduct && m_queued > 0 && (m_maxFuel <= 0 || GetFuel() >= m_fuelPerProduct))
		{
			m_bakeTimer -= m_secPerProduct;
			m_queued--;
			m_produced++;
			if (m_maxFuel > 0) SetFuel(GetFuel() - m_fuelPerProduct);
		}
	}

	public override string Describe() { return string.Format("fuel {0:0.0}/{1}, queued {2} {3}, made {4} {5}", GetFuel(), m_maxFuel, m_queued, m_oreName, m_produced, m_productName); }
}

public class CookingStation : Station
{
	public bool m_useFuel = true;
	public float m_maxFuel = 10f;
	public float m_secPerFuel = 5f;
	public float m_cookTime = 4f;
	// Stub-only: the raw item, the cooked item and what lies on the station.
	public string m_from = "RawMeat", m_to = "CookedMeat";
	public List<Slot> m_slots = new List<Slot>();

	public class Slot { public string m_item; public float m_time; }

	void Update() { if (Ready()) UpdateCooking(); }

	public float GetFuel() { return Fuel(0f); }
	public void SetFuel(float fuel) { m_nview.GetZDO().Set(ZDOVars.s_fuel, fuel); }

	[MethodImpl(MethodImplOptions.NoInlining)]
	public float GetDeltaTime() { return (float)Elapsed(); }

	// Stub-only: puts an item on the station.
	public void Add(string item) { m_slots.Add(new Slot { m_item = item }); }

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void UpdateCooking()
	{
		var dt = GetDeltaTime();
		if (m_useFuel)
		{
			if (GetFuel() <= 0) return;
			SetFuel(Mathf.Max(0f, GetFuel() - dt / m_secPerFuel));
		}
		foreach (var s in m_slots)
			if (s.m_item == m_from && (s.m_time += dt) >= m_cookTime) s.m_item = m_to;
	}

	public override string Describe()
	{
		var items = new List<string>();
		foreach (var s in m_slots) items.Add(s.m_item);
		return (m_useFuel ? string.Format("fuel {0:0.0}/{1}, ", GetFuel(), m_maxFuel) : "") + "items " + (items.Count > 0 ? string.Join(" ", items.ToArray()) : "none");
	}
}

public class Fermenter : Station
{
	public float m_fermentationDuration = 6f;
	// Stub-only: what ferments, what it becomes, and when it went in.
	public string m_content = "", m_product = "";
	public bool m_done;
	public double m_startTime;

	void Update()
	{
		if (Ready() && !m_done && m_content != "" && GetFermentationTime() > m_fermentationDuration) m_done = true;
	}

	// Stub-only: starts fermenting an item.
	public void AddItem(string content, string product)
	{
		m_content = content;
		m_product = product;
		m_startTime = Time.time;
		m_done = false;
	}

	// Seconds since the content went in; -1 when empty.
	[MethodImpl(MethodImplOptions.NoInlining)]
	public double GetFermentationTime() { return m_content == "" ? -1 : Time.time - m_startTime; }

	public override string Describe()
	{
		if (m_content == "") return "empty";
		return m_done ? m_product + " ready" : string.Format("{0} fermenting {1:0.0}/{2} s", m_content, Mathf.Max(0f, (float)GetFermentationTime()), m_fermentationDuration);
	}
}

public class ShieldGenerator : Station
{
	public float m_maxFuel = 10f;
	public float m_defaultFuel = 5f;
	public float m_secPerFuel = 5f;

	void Update() { if (Ready()) UpdateShield(); }

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void UpdateShield()
	{
		var dt = (float)Elapsed();
		m_nview.GetZDO().Set(ZDOVars.s_fuel, Mathf.Max(0f, Fuel(m_defaultFuel) - dt / m_secPerFuel));
	}

	public override string Describe() { var f = Fuel(m_defaultFuel); return string.Format("fuel {0:0.0}/{1}, shield {2}", f, m_maxFuel, f > 0 ? "up" : "down"); }
}
