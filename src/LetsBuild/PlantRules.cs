using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace LetsBuild;

// Planting rules and placement spacing of planted pieces.
internal static class PlantRules
{
  /// <summary>
  /// Added to every plant spacing, and also passed to GetBiome as its sampling radius.
  /// </summary>
  private const float Margin = 0.02f;

  /// <summary>
  /// Keyed on the ordered pair, so (a, b) and (b, a) are separate entries with equal values,
  /// because Spacing takes the larger need of both directions. Nothing here ever clears it.
  /// </summary>
  private static readonly Dictionary<long, float> PairCache = new();
  /// <summary>
  /// Shared buffer for Occupied. A query stops filling it at 256 hits.
  /// </summary>
  private static readonly Collider[] Hits = new Collider[256];

  private static readonly AccessTools.FieldRef<Plant, GameObject> Unhealthy =
    AccessTools.FieldRefAccess<Plant, GameObject>("m_unhealthy");

  private static readonly AccessTools.FieldRef<Plant, GameObject> UnhealthyGrown =
    AccessTools.FieldRefAccess<Plant, GameObject>("m_unhealthyGrown");

  /// <summary>
  /// Holds either the configured entry or the computed clearance. Keeping the entry rather than its
  /// value lets config edits take effect without clearing the cache.
  /// </summary>
  private struct LooseInfo
  {
    public float Computed;
    public BepInEx.Configuration.ConfigEntry<float>? Entry;
  }

  // Per-item memo of the clearance of a non-plant, keyed on its instance ID.
  private static readonly Dictionary<int, LooseInfo> LooseCache = new();

  public static float Spacing(GameObject prefab)
  {
    return Spacing(prefab, prefab);
  }

  // Clearance between two prefabs placed next to each other. Two non-plants use the mean of their own
  // clearances; otherwise each plant needs room for its neighbour and everything the neighbour grows into.
  // Results are cached per pair.
  public static float Spacing(GameObject a, GameObject b)
  {
    // A missing prefab gets a default clearance of 1 m.
    if (a == null || b == null) return 1f;

    Plant? plant = a.GetComponent<Plant>();
    Plant? neighbour = b.GetComponent<Plant>();

    // Not stored in PairCache. Loose caches per item and reads the config value on every call.
    if (plant == null && neighbour == null) return (Loose(a) + Loose(b)) / 2f;

    // The upper 32 bits hold a's ID and the lower 32 bits hold b's. The uint cast stops a negative
    // b from sign-extending over a's half. For example, b = -1 would otherwise turn the whole key
    // into -1.
    var key = ((long)a.GetInstanceID() << 32) | (uint)b.GetInstanceID();
    if (PairCache.TryGetValue(key, out var cached)) return cached;

    // Needs returns 0 for a non-plant, so with one plant only that plant's needs count. For
    // example, needs of 0.50 and 0.70 give 0.72.
    var clearance = Mathf.Max(Needs(plant, b), Needs(neighbour, a)) + Margin;
    // Sets a floor of 0.2 m, even when both grow radii are 0.
    clearance = Mathf.Max(0.2f, clearance);
    PairCache[key] = clearance;
    Log.Info(
      $"Spacing {a.name}{(a == b ? "" : " next to " + b.name)}: {clearance.ToString("0.00")} m (grow radius {(plant != null ? plant.m_growRadius.ToString("0.00") : "-")}).");
    return clearance;
  }

  // The clearance a non-plant item needs around it: the configured value if there is one, otherwise
  // twice its collider reach plus a margin.
  private static float Loose(GameObject go)
  {
    var key = go.GetInstanceID();
    if (!LooseCache.TryGetValue(key, out var info))
    {
      Settings.WildSpacing.TryGetValue(Utils.GetPrefabName(go), out var entry);
      // Computed only when no config entry exists, with a floor of 0.5 m. For example, a collider
      // reach of 0.3 gives 0.7.
      info = new LooseInfo { Entry = entry, Computed = entry == null ? Mathf.Max(0.5f, 2f * ColliderReach(go) + 0.1f) : 0f };
      LooseCache[key] = info;
    }
    return info.Entry != null ? info.Entry.Value : info.Computed;
  }

  // What a grower needs around it next to `other`: `other` itself and every model it grows into, at its
  // largest scale.
  private static float Needs(Plant? grower, GameObject other)
  {
    if (grower == null || other == null) return 0f;
    var r = grower.m_growRadius;

    var needs = NeedsFrom(r, other, 1f);

    var otherPlant = other.GetComponent<Plant>();
    if (otherPlant != null && otherPlant.m_grownPrefabs != null)
    {
      // Grown models are measured at their largest scale, and never below 1, so a maxScale under 1
      // cannot shrink them.
      var nextMaxScale = Mathf.Max(1f, otherPlant.m_maxScale);
      foreach (var grownPrefab in otherPlant.m_grownPrefabs)
        if (grownPrefab != null)
          needs = Mathf.Max(needs, NeedsFrom(r, grownPrefab, nextMaxScale));
    }
    return needs;
  }

  // What a piece's solid colliders ask of a plant with grow radius r. The piece's unhealthy models are
  // left out.
  private static float NeedsFrom(float r, GameObject go, float scale)
  {
    // This field is shared with HasSpace, so the layers measured match the layers that block
    // growth.
    spaceMask ??= LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid");
    var plant = go.GetComponent<Plant>();
    var unhealthy = plant != null && Unhealthy(plant) != null ? Unhealthy(plant).transform : null;
    var unhealthyGrown = plant != null && UnhealthyGrown(plant) != null ? UnhealthyGrown(plant).transform : null;

    var highest = 0f;
    var root = go.transform.position;
    foreach (var collider in go.GetComponentsInChildren<Collider>(true))
    {
      if ((1 << collider.gameObject.layer & spaceMask.Value) == 0) continue;
      // This matches HasSpace, whose overlap query uses the default trigger handling.
      if (collider.isTrigger && !Physics.queriesHitTriggers) continue;
      if (unhealthy != null && collider.transform.IsChildOf(unhealthy)) continue;
      if (unhealthyGrown != null && collider.transform.IsChildOf(unhealthyGrown)) continue;

      // A readable mesh is measured by its triangles; anything else by its shape.
      if (collider is MeshCollider mesh && mesh.sharedMesh != null && mesh.sharedMesh.isReadable)
      {
        highest = Mathf.Max(highest, MeshNeeds(r, mesh, root, scale));
        continue;
      }

      Shape(collider, root, out var reach, out var lowest);
      // Only the lowest point of a shape is known, so its top is treated as unbounded.
      highest = Mathf.Max(highest, Needs(r, reach * scale, lowest * scale, float.MaxValue));
    }

    return highest;
  }

  // Horizontal clearance a grow sphere of radius r needs from a part that reaches this far out and spans
  // from `lowest` to `highest`; none when the part lies entirely outside the sphere's height.
  private static float Needs(float r, float reach, float lowest, float highest)
  {
    // This is the vertical gap from the grow sphere's centre (root height 0) to the part. It is
    // zero when the part straddles that height.
    var below = lowest > 0f ? lowest : highest < 0f ? -highest : 0f;
    var squared = r * r - below * below;
    // The sphere's horizontal radius at that gap is added to the part's reach. For example, r = 1,
    // lowest = 0.6 and reach = 0.3 give 0.3 + 0.8 = 1.1.
    return squared <= 0f ? 0f : reach + Mathf.Sqrt(squared);
  }

  // A MeshCollider's triangles, not its bounding box - a box would count air the collision mesh leaves
  // open. Triangles outside the grow sphere's height are skipped.
  private static float MeshNeeds(float r, MeshCollider collider, Vector3 root, float scale)
  {
    var mesh = collider.sharedMesh;
    var vertices = mesh.vertices;
    var triangles = mesh.triangles;
    var transform = collider.transform;

    var reach = new float[vertices.Length];
    var height = new float[vertices.Length];
    for (var i = 0; i < vertices.Length; i++)
    {
      // Scaling happens after offsetting from root, so the mesh grows about the piece's origin.
      var local = (transform.TransformPoint(vertices[i]) - root) * scale;
      reach[i] = Flat(local);
      height[i] = local.y;
    }

    var highest = 0f;
    // The i + 2 bound ignores a trailing incomplete triangle.
    for (var i = 0; i + 2 < triangles.Length; i += 3)
    {
      int a = triangles[i], b = triangles[i + 1], c = triangles[i + 2];
      var lowest = Mathf.Min(height[a], Mathf.Min(height[b], height[c]));
      var topmost = Mathf.Max(height[a], Mathf.Max(height[b], height[c]));
      // This is a shortcut only. Needs would return 0 for these triangles anyway.
      if (lowest >= r || topmost <= -r) continue;

      // The outermost vertex is used, so the whole triangle is treated as reaching that far.
      var outermost = Mathf.Max(reach[a], Mathf.Max(reach[b], reach[c]));
      highest = Mathf.Max(highest, Needs(r, outermost, lowest, topmost));
    }

    return highest;
  }

  // Horizontal reach from the root and lowest point of a collider.
  private static void Shape(Collider collider, Vector3 root, out float reach, out float lowest)
  {
    var t = collider.transform;
    reach = 0f;
    lowest = 0f;

    switch (collider)
    {
      case SphereCollider sphere:
      {
        var centre = t.TransformPoint(sphere.center) - root;
        // The radius uses the larger horizontal scale for both reach and height.
        var radius = sphere.radius * MaxScale(t);
        reach = Flat(centre) + radius;
        lowest = centre.y - radius;
        break;
      }
      case CapsuleCollider capsule:
      {
        var centre = t.TransformPoint(capsule.center) - root;
        var scale = MaxScale(t);
        var half = Mathf.Max(0f, capsule.height * 0.5f - capsule.radius);
        // Direction 1 is the Y axis. An upright capsule's straight half extends its height, and
        // any other capsule's half extends its reach.
        reach = Flat(centre) + (capsule.radius + (capsule.direction == 1 ? 0f : half)) * scale;
        lowest = centre.y - (capsule.radius + (capsule.direction == 1 ? half : 0f)) * Mathf.Abs(t.lossyScale.y);
        break;
      }
      // Collider types not listed leave reach and lowest at 0.
      case BoxCollider box:
        Box(t, box.center, box.size * 0.5f, root, out reach, out lowest);
        break;
      // Also catches mesh colliders that NeedsFrom could not read triangle by triangle.
      case MeshCollider mesh when mesh.sharedMesh != null:
      {
        var bounds = mesh.sharedMesh.bounds;
        Box(t, bounds.center, bounds.extents, root, out reach, out lowest);
        break;
      }
    }
  }

  private static void Box(Transform t, Vector3 centre, Vector3 extents, Vector3 root, out float reach,
    out float lowest)
  {
    reach = 0f;
    lowest = float.MaxValue;
    // Bits 0, 1 and 2 of i pick the sign of x, y and z, covering all 8 corners. TransformPoint
    // accounts for rotation and non-uniform scale.
    for (var i = 0; i < 8; i++)
    {
      var corner = new Vector3((i & 1) == 0 ? -extents.x : extents.x, (i & 2) == 0 ? -extents.y : extents.y,
        (i & 4) == 0 ? -extents.z : extents.z);
      var point = t.TransformPoint(centre + corner) - root;
      reach = Mathf.Max(reach, Flat(point));
      lowest = Mathf.Min(lowest, point.y);
    }
  }

  private static int? solidMask;

  // Horizontal reach of a prefab's enabled, solid colliders around its own position.
  public static float ColliderReach(GameObject go)
  {
    solidMask ??= LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid");
    var origin = go.transform.position;
    var reach = 0f;
    foreach (var collider in go.GetComponentsInChildren<Collider>(true))
    {
      // Unlike NeedsFrom, this skips disabled colliders and every trigger.
      if (collider.isTrigger || !collider.enabled || (1 << collider.gameObject.layer & solidMask.Value) == 0)
        continue;
      Shape(collider, origin, out var colliderReach, out _);
      reach = Mathf.Max(reach, colliderReach);
    }

    return reach;
  }

  private static float Flat(Vector3 v)
  {
    return new Vector2(v.x, v.z).magnitude;
  }

  private static float MaxScale(Transform t)
  {
    var s = t.lossyScale;
    // Vertical scale is ignored. Absolute values handle mirrored transforms.
    return Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.z));
  }

  // What makes a plant unable to grow here, or Healthy when it can.
  public static Plant.Status Check(GameObject prefab, Vector3 position)
  {
    var plant = prefab != null ? prefab.GetComponent<Plant>() : null;
    // Non-plants are always reported as Healthy.
    if (plant == null) return Plant.Status.Healthy;

    var heightmap = Heightmap.FindHeightmap(position);
    // Without a heightmap, the biome, cultivation and temperature checks are skipped.
    if (heightmap != null)
    {
      var biome = heightmap.GetBiome(position, Margin);
      if ((biome & Plantables.Biome(plant)) == 0) return Plant.Status.WrongBiome; // If you can't grow there naturally you can't grow it.
      if (Plantables.NeedsCultivation(plant) && !heightmap.IsCultivated(position))
        return Plant.Status.NotCultivated;

      // Heat and cold only matter outside a shield.
      if (!plant.m_tolerateHeat && biome == Heightmap.Biome.AshLands && !ShieldGenerator.IsInsideShield(position))
        return Plant.Status.TooHot;
      if (!plant.m_tolerateCold &&
        biome is Heightmap.Biome.DeepNorth or Heightmap.Biome.Mountain &&
        !ShieldGenerator.IsInsideShield(position))
        return Plant.Status.TooCold;
    }

    // Light, then space.
    if (Settings.NeedOpenSky.Value && HasRoof(position)) return Plant.Status.NoSun;
    if (Settings.NeedGrowSpace.Value && !HasSpace(position, plant.m_growRadius)) return Plant.Status.NoSpace;

    return Plant.Status.Healthy;
  }

  private static int? occupiedMask;

  // Whether something other than the terrain already stands where a non-plant would go.
  public static bool Occupied(GameObject prefab, Vector3 position)
  {
    // Plants are never reported as occupied. Their spacing is handled by Check.
    if (prefab == null || prefab.GetComponent<Plant>() != null) return false;

    occupiedMask ??= LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "item");
    // This is a thin 0.1 m probe at the spot itself. Triggers are ignored.
    var count = Physics.OverlapCapsuleNonAlloc(position, position + Vector3.up * 0.1f, 0.01f, Hits,
      occupiedMask.Value, QueryTriggerInteraction.Ignore);
    for (var i = 0; i < count; i++)
      if (Hits[i].GetComponent<Heightmap>() == null)
        return true;

    return false;
  }

  /// <summary>
  /// Returns a localization token, or an empty string for Healthy and any unlisted status.
  /// </summary>
  public static string Reason(Plant.Status status)
  {
    switch (status)
    {
      case Plant.Status.WrongBiome:
        return "$piece_plant_wrongbiome";
      case Plant.Status.NotCultivated:
        return "$piece_plant_notcultivated";
      case Plant.Status.TooHot:
        return "$piece_plant_toohot";
      case Plant.Status.TooCold:
        return "$piece_plant_toocold";
      case Plant.Status.NoSun:
        return "$piece_plant_nosun";
      case Plant.Status.NoSpace:
        return "$piece_plant_nospace";
      case Plant.Status.NoAttachPiece:
        return "$piece_plant_nowall";
      default:
        return "";
    }
  }

  // Something solid directly above stops sunlight.
  private static int? roofMask;

  private static bool HasRoof(Vector3 position)
  {
    roofMask ??= LayerMask.GetMask("Default", "static_solid", "piece");
    // The ray goes 100 m up and checks fewer layers than the space check.
    return Physics.Raycast(position, Vector3.up, 100f, roofMask.Value);
  }

  // Anything within the grow radius blocks planting there, except plants that are not healthy.
  private static readonly Collider[] SpaceHits = new Collider[30];
  private static int? spaceMask;

  private static bool HasSpace(Vector3 position, float radius)
  {
    spaceMask ??= LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid");
    // Only the first 30 colliders are examined.
    var count = Physics.OverlapSphereNonAlloc(position, radius, SpaceHits, spaceMask.Value);
    for (var i = 0; i < count; i++)
    {
      var plant = SpaceHits[i].GetComponent<Plant>();
      if (plant == null || plant.GetStatus() == Plant.Status.Healthy) return false;
    }

    return true;
  }
}
