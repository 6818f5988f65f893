using DorbeVia.Core.Io.Transform.Common;

namespace DorbeVia.Core.Data.File.Msn;

/// <summary>Who references a route.</summary>
/// <param name="Orders">The orders with it as their route.</param>
/// <param name="Objectives">The objectives with it as their route.</param>
/// <param name="Groups">The groups with it as their route.</param>
public sealed record RouteNamers(
  IReadOnlyList<MsnRecordId> Orders,
  IReadOnlyList<MsnRecordId> Objectives,
  IReadOnlyList<MsnRecordId> Groups) {
  /// <summary>Whether any record names the route.</summary>
  public bool Any => Orders.Count > 0 || Objectives.Count > 0 || Groups.Count > 0;
}

/// <summary>Creating and editing a route: a list of points in order that can close into a loop.</summary>
public static class RouteEditing {
  /// <summary>The fewest waypoints in a route.</summary>
  public const int MinWaypoints = 1;

  /// <summary>The fewest waypoints that make a closed loop.</summary>
  public const int MinLoopWaypoints = 2;

  private const int PointRow = 6;
  private const int RouteRow = 8;
  private const int OrderRow = 15;
  private const int GroupRow = 16;
  private const int ObjectiveRow = 17;
  private const string LoopTooShort = "A loop needs at least two waypoints.";

  /// <summary>Whether the list is a closed loop: its last point is its first.</summary>
  /// <param name="list">The route's points.</param>
  public static bool IsClosed(IReadOnlyList<short> list) {
    // A single point is not a loop with itself. [4, 7, 4] is closed and walks two waypoints.
    return list.Count > 1 && list[^1] == list[0];
  }

  /// <summary>The waypoints a route walks, not counting a closed loop's repeat of its first.</summary>
  /// <param name="list">The route's points.</param>
  public static int WaypointCount(IReadOnlyList<short> list) {
    return IsClosed(list) ? list.Count - 1 : list.Count;
  }

  /// <summary>Creates a route, appending its map points in order.</summary>
  /// <param name="document">The document.</param>
  /// <param name="waypoints">The waypoints' map coordinates, in order.</param>
  /// <param name="closed">Whether the route closes into a loop.</param>
  /// <param name="route">The new route's GUID.</param>
  /// <exception cref="InvalidOperationException">
  ///   There is no waypoint, or fewer than two waypoints to close.
  /// </exception>
  public static MsnEdit Create(MissionDocument document, IReadOnlyList<(int X, int Y)> waypoints,
    bool closed, out short route) {
    // Both checks come before the Change, so a refused route appends no points.
    if (waypoints.Count < MinWaypoints) {
      throw new InvalidOperationException($"A route needs at least {MinWaypoints} waypoint.");
    }

    if (closed && waypoints.Count < MinLoopWaypoints) {
      throw new InvalidOperationException(LoopTooShort);
    }

    // The lambda sets this, so the GUID made inside the edit reaches the out parameter.
    short created = -1;
    MsnEdit built = document.Change(() => created = Append(document, waypoints, closed));
    route = created;
    return built;
  }

  /// <summary>Appends a route and its new waypoints, returning its GUID.</summary>
  /// <param name="document">The document.</param>
  /// <param name="waypoints">The waypoints' map coordinates, in order.</param>
  /// <param name="closed">Whether the route closes into a loop.</param>
  internal static short Append(MissionDocument document, IReadOnlyList<(int X, int Y)> waypoints,
    bool closed) {
    // Every waypoint gets a new map point, even at a repeated coordinate. A loop repeats the first
    // GUID rather than adding a point.
    List<short> points = waypoints.Select(at => AppendPoint(document, at)).ToList();
    if (closed) {
      points.Add(points[0]);
    }

    document.Append(RouteRow,
      new WaypointGroup { Waypoints = points.ToArray(), ConditionRef = -1, Unk06 = -1, RandomTableKey = -1 },
      out short guid);
    return guid;
  }

  /// <summary>
  ///   Adds waypoints to a route and, when it is not closed yet, can close it: a loop takes them
  ///   before its repeat of the first point.
  /// </summary>
  /// <param name="document">The document.</param>
  /// <param name="route">The route's GUID.</param>
  /// <param name="waypoints">The waypoints' map coordinates, in order.</param>
  /// <param name="close">Whether the route closes into a loop afterwards.</param>
  public static MsnEdit Extend(MissionDocument document, short route,
    IReadOnlyList<(int X, int Y)> waypoints, bool close) {
    List<short> list = document.Waypoints(route).ToList();
    bool closed = IsClosed(list);
    // An empty list is allowed only to close an open route that already has points.
    if (waypoints.Count == 0 && (!close || closed || list.Count == 0)) {
      throw new InvalidOperationException("No waypoint was added.");
    }

    // An open one-point route cannot close on its own, but it can close with one more waypoint
    // added.
    if (close && !closed && list.Count + waypoints.Count < MinLoopWaypoints) {
      throw new InvalidOperationException(LoopTooShort);
    }

    return document.Change(() => {
      // The points are appended inside the Change, so they undo along with the route's new list.
      List<short> added = waypoints.Select(at => AppendPoint(document, at)).ToList();
      if (closed) {
        // Before the repeat of the first point, which stays last.
        list.InsertRange(list.Count - 1, added);
      } else {
        list.AddRange(added);
        if (close) {
          list.Add(list[0]);
        }
      }

      document.SetWaypoints(route, list.ToArray());
    });
  }

  /// <summary>Why the leg after a route's waypoint cannot take a new one, or <c>null</c> when it can.</summary>
  /// <param name="document">The document.</param>
  /// <param name="route">The route's GUID.</param>
  /// <param name="entry">The waypoint's position in the route.</param>
  public static string? WhyNoInsert(MissionDocument document, short route, int entry) {
    short[] list = document.Waypoints(route);
    // The next entry has to exist. In a loop the last real waypoint's leg runs to the repeated
    // first, so it can still take an insert.
    return entry < 0 || entry + 1 >= list.Length
      ? "There is no leg after the last waypoint: Add waypoints adds there."
      : Coordinates(document, list[entry]) is not null && Coordinates(document, list[entry + 1]) is not null
        ? null
        : "A waypoint of that leg references a point not in the mission.";
  }

  /// <summary>Adds a waypoint halfway along the leg that starts at a waypoint.</summary>
  /// <param name="document">The document.</param>
  /// <param name="route">The route's GUID.</param>
  /// <param name="entry">The waypoint the new one goes after.</param>
  public static MsnEdit InsertAfter(MissionDocument document, short route, int entry) {
    if (WhyNoInsert(document, route, entry) is { } refusal) {
      throw new InvalidOperationException(refusal);
    }

    // WhyNoInsert has already checked both ends, so the null-forgiving reads below hold.
    List<short> list = document.Waypoints(route).ToList();
    (int ax, int ay) = Coordinates(document, list[entry])!.Value;
    (int bx, int by) = Coordinates(document, list[entry + 1])!.Value;
    // Widened before the sum, so two large coordinates do not overflow.
    var middle = ((int)(((long)ax + bx) / 2), (int)(((long)ay + by) / 2));
    // For (10, 3) and (21, 8) the new point lands at (15, 5), since the division truncates toward
    // zero.
    return document.Change(() => {
      // The insert goes after the entry, so a loop's repeat of its first point stays last.
      list.Insert(entry + 1, AppendPoint(document, middle));
      document.SetWaypoints(route, list.ToArray());
    });
  }

  /// <summary>Why a route's waypoint cannot go, or <c>null</c> when it can.</summary>
  /// <param name="document">The document.</param>
  /// <param name="route">The route's GUID.</param>
  /// <param name="entry">The waypoint's position in the route.</param>
  public static string? WhyNoRemove(MissionDocument document, short route, int entry) {
    // A loop's repeat of its first point is not counted, so an entry can never address it.
    int waypoints = WaypointCount(document.Waypoints(route));
    // A route's only waypoint is refused, and Delete removes the route instead.
    return entry < 0 || entry >= waypoints
      ? $"The route has no waypoint {entry}."
      : waypoints - 1 >= MinWaypoints
        ? null
        : "A route keeps at least one waypoint; Delete removes the route.";
  }

  /// <summary>Removes a route's waypoint, keeping a loop closed while it has enough waypoints.</summary>
  /// <param name="document">The document.</param>
  /// <param name="route">The route's GUID.</param>
  /// <param name="entry">The waypoint's position in the route.</param>
  public static MsnEdit RemoveAt(MissionDocument document, short route, int entry) {
    if (WhyNoRemove(document, route, entry) is { } refusal) {
      throw new InvalidOperationException(refusal);
    }

    // What the edit drops, so points no longer referenced can be removed.
    short[] before = document.Waypoints(route);
    List<short> list = before.ToList();
    bool closed = IsClosed(list);
    if (closed) {
      // The repeat is dropped first so the entry indexes real waypoints. Removing entry 0 of [4,
      // 7, 9, 4] gives [7, 9, 7], closed on the new first.
      list.RemoveAt(list.Count - 1);
    }

    list.RemoveAt(entry);
    // A loop left with one waypoint stays open rather than becoming [7, 7].
    if (closed && list.Count >= MinLoopWaypoints) {
      list.Add(list[0]);
    }

    return document.Change(() => {
      document.SetWaypoints(route, list.ToArray());
      // Except drops duplicates and keeps any point the new list still holds. RemoveLeftBehind
      // then checks the remaining references.
      RemoveLeftBehind(document, before.Except(list));
    });
  }

  /// <summary>Why a route cannot take its new form, or <c>null</c> when it can.</summary>
  /// <param name="document">The document.</param>
  /// <param name="route">The route's GUID.</param>
  /// <param name="closed">Whether the route is to be a closed loop.</param>
  public static string? WhyNoClose(MissionDocument document, short route, bool closed) {
    short[] list = document.Waypoints(route);
    // Closing only applies to an open route, so the raw length holds no repeat.
    return IsClosed(list) == closed ? closed ? "It is already a loop." : "It is already open." :
      closed && list.Length < MinLoopWaypoints ? LoopTooShort : null;
  }

  /// <summary>Opens a route, or closes it into a loop by repeating its first waypoint at the end.</summary>
  /// <param name="document">The document.</param>
  /// <param name="route">The route's GUID.</param>
  /// <param name="closed">Whether the route is to be a closed loop.</param>
  public static MsnEdit SetClosed(MissionDocument document, short route, bool closed) {
    if (WhyNoClose(document, route, closed) is { } refusal) {
      throw new InvalidOperationException(refusal);
    }

    short[] list = document.Waypoints(route);
    // Opening drops the last element, which is the repeat of the first.
    return document.SetWaypoints(route,
      closed ? list.Concat([list[0]]).ToArray() : list[..^1]);
  }

  /// <summary>Who references a route.</summary>
  /// <param name="document">The document.</param>
  /// <param name="route">The route's GUID.</param>
  /// <remarks>GUID -1 means no route, which nothing is counted as naming.</remarks>
  public static RouteNamers Namers(MissionDocument document, short route) {
    MissionFile file = document.Mission;
    // GUID -1 returns empty lists before any record is read.
    if (route == -1) {
      return new RouteNamers([], [], []);
    }

    var orders = new List<MsnRecordId>();
    // A missing array counts as empty, and each id's index is the record's position in its array.
    MissionOrder22[] orderRecords = file.Orders ?? [];
    for (var index = 0; index < orderRecords.Length; index++) {
      if (orderRecords[index].RouteRef == route) {
        orders.Add(new MsnRecordId(OrderRow, index));
      }
    }

    var objectives = new List<MsnRecordId>();
    // A null objective is skipped but keeps its index for the ones after it.
    MissionObjective58?[] objectiveRecords = file.Objectives ?? [];
    for (var index = 0; index < objectiveRecords.Length; index++) {
      MissionObjective58? objective = objectiveRecords[index];
      if (objective is not null && objective.RouteRef == route) {
        objectives.Add(new MsnRecordId(ObjectiveRow, index));
      }
    }

    var groups = new List<MsnRecordId>();
    MissionGroup164[] groupRecords = file.Groups ?? [];
    for (var index = 0; index < groupRecords.Length; index++) {
      if (groupRecords[index].RouteRef == route) {
        groups.Add(new MsnRecordId(GroupRow, index));
      }
    }

    return new RouteNamers(orders, objectives, groups);
  }

  /// <summary>Deletes a route, refusing while something references it.</summary>
  /// <param name="document">The document.</param>
  /// <param name="route">The route's GUID.</param>
  public static MsnEdit Delete(MissionDocument document, short route) {
    RouteNamers namers = Namers(document, route);
    if (namers.Any) {
      throw new InvalidOperationException($"Route {route} is referenced by an order, " +
                                          "an objective or a group.");
    }

    // The points are gathered before the route record goes. Every record carrying the GUID
    // contributes.
    List<short> named = (document.Mission.WaypointGroups ?? [])
      .Where(record => record.GUID == route).SelectMany(record => record.Waypoints).ToList();
    return document.Change(() => {
      // The route goes first, so its own references no longer keep its points.
      document.Remove(RouteRow, route);
      RemoveLeftBehind(document, named);
    });
  }

  /// <summary>
  ///   Deletes the map points among <paramref name="points" /> that nothing references any more
  ///   and that no delta point is based on.
  /// </summary>
  /// <param name="document">The document.</param>
  /// <param name="points">The points a route's edit might have left behind.</param>
  internal static void RemoveLeftBehind(MissionDocument document, IEnumerable<short> points) {
    // Each point is handled once, and -1 is never removed.
    foreach (short point in points.Where(point => point != -1).Distinct()) {
      // Points are read again on each pass, since a removal changes the row.
      MapPoint22[] geography = document.Mission.Points ?? [];
      // A point with a nonzero SumFlag holds its base point's GUID in X or Y, cut to a short, and
      // that base is kept.
      var deltaBase = geography.Any(record =>
        record.SumFlag != 0 && ((short)record.X == point || (short)record.Y == point));
      if (document.CountPointRefs(point) != 0 || deltaBase) {
        continue;
      }
      // A GUID with no row-6 record is never passed to Remove.
      if (!geography.Any(record => record.GUID == point)) {
        continue;
      }

      document.Remove(PointRow, point);
    }
  }

  /// <summary>Appends a map point for a waypoint, returning its GUID.</summary>
  /// <param name="document">The document.</param>
  /// <param name="at">The map coordinate.</param>
  internal static short AppendPoint(MissionDocument document, (int X, int Y) at) {
    // A new waypoint sits at height 0.
    document.Append(PointRow,
      new MapPoint22 { X = at.X, Y = at.Y, Z = 0, ConditionRef = -1, RandomTableKey = -1, Unk06 = -1 },
      out short guid);
    return guid;
  }

  /// <summary>A waypoint's map coordinate, or <c>null</c> when the point is not in the mission.</summary>
  /// <param name="document">The document.</param>
  /// <param name="point">The waypoint's GUID.</param>
  internal static (int X, int Y)? Coordinates(MissionDocument document, short point) {
    // This is null when row 6 has no record with the GUID.
    MapPoint22? record = document.Layout.Entry<MapPoint22>(point)?.Fields;
    return record is null ? null : (record.X, record.Y);
  }
}
