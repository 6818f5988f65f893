using DorbeVia.Core.Data.Struct.Vshell.Hercs;

namespace DorbeVia.Core.Data.File.Dat.Shell;

/// <summary>A vehicle's arming screen layout: top and bottom images, then weapon images by hardpoint.</summary>
public class ArmHerc {
    public short TopImgPartId { get; set; }
    public UiHardpointGraphic HercTopImg { get; set; }
    public short BottomImgPartId { get; set; }
    public UiHardpointGraphic HercBotImg { get; set; }
    public short TotalWeapons { get; set; }
    public Dictionary<short, UiHardpointGraphic[]> WeaponHardpoints { get; set; } = new();
}

/// <summary>The arming screen's weapon and guidance panel images.</summary>
public class ArmWeap {

    public ArmWeap(short totalWeapons) {
        Entries = new UiHardpointGraphic[Math.Max((short)0, totalWeapons)];
    }

    public short TotalWeapons { get; init; }
    public UiHardpointGraphic[] Entries { get; }
    public short TotalGuidancePanels { get; set; }
    public UiHardpointGraphic[] GuidancePanels { get; set; } = [];
}

/// <summary>A vehicle's repair screen layout: body images, its internal image and weapon images by hardpoint.</summary>
public class RprHerc {
    public short BodyImgTotal { get; set; }
    public Dictionary<short, UiImageDBA> BodyImages { get; set; } = new();
    public UiHardpointGraphic InternalImage { get; set; }
    public short TotalHardpoints { get; set; }
    public Dictionary<short, UiHardpointGraphic[]> WeaponHardpoints { get; set; } = new();
}

/// <summary>The screen areas of each vehicle's hardpoints.</summary>
public class HardpointOverlayConfig {

    public Herc[] Entries { get; set; } = [];

    public Herc NewEntry() => new();

    public class Herc {
        public short HercId { get; set; }
        public OverlayArea[] Areas { get; set; } = [];

        public OverlayArea NewSegment() => new();

        public class OverlayArea {
            public int Id { get; set; }
            public int X0 { get; set; }
            public int Y0 { get; set; }
            public int X1 { get; set; }
            public int Y1 { get; set; }
        }
    }
}
