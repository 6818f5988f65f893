namespace DorbeVia.Core.Data.Struct.Vshell.Hercs;

/// <summary>An image placed on a shell screen: its origin, frame and blit flags.</summary>
public class UiImageDBA {

    public int OriginX { get; set; }
    public int OriginY { get; set; }
    public short FrameId { get; set; }
    public BlitFlag BlitFlags { get; set; } = BlitFlag.Normal;

    /// <summary>How an image is blitted, as the short the files store.</summary>
    public sealed record BlitFlag(short Val) {
        public static BlitFlag Normal { get; } = new(0);

        public static BlitFlag Get(short val) => val == Normal.Val ? Normal : new BlitFlag(val);
    }
}

/// <summary>An image of a hardpoint or a vehicle part, with its id and outline.</summary>
public class UiHardpointGraphic : UiImageDBA {
    public short Id { get; set; }
    public int OutlineX { get; set; }
    public int OutlineY { get; set; }
}
