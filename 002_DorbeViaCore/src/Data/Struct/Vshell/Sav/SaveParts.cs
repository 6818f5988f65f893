namespace DorbeVia.Core.Data.Struct.Vshell.Sav;

/// <summary>The parts of a player save that PlayerSave holds but does not read.</summary>
public class Inventory;

public class PilotEntry;

public class HercBayEntry;
