/*
 * Tests the binary transformers for game data files. Each test lays out a little-endian byte image
 * with Le, parses it and checks chosen fields. Most tests then write the parsed object and compare
 * it byte for byte with the input. Counts near the front of each image decide how many entries
 * follow, so every sequence has to agree with its counts. Some tests pin cases where the output
 * differs or parsing refuses: CareerData drops a repeated sector's earlier set, NameList won't
 * write, and short, empty or null input parses to null.
 */
using System.Buffers.Binary;
using System.Text;
using DorbeVia.Core.Data.File.Cfg;
using DorbeVia.Core.Data.File.Dat.Shell;
using DorbeVia.Core.Data.File.Sav;
using DorbeVia.Core.Io.Transform.Common;
using DorbeVia.Core.Io.Transform.Shell;

namespace Tests;

public class FileTransformerTests
{
    /// <summary>Lays out shorts and ints little-endian, and strings as their bytes.</summary>
    private static byte[] Le(params object[] values)
    {
        var bytes = new List<byte>();
        foreach (var value in values)
        {
            // The C# type decides the width: a cast short takes 2 bytes and a bare literal such as
            // 10 is an int and takes 4. A value of any other type adds nothing.
            switch (value)
            {
                case short s: bytes.AddRange(BitConverter.GetBytes(s)); break;
                case int i: var b = new byte[4]; BinaryPrimitives.WriteInt32LittleEndian(b, i); bytes.AddRange(b); break;
                case byte b1: bytes.Add(b1); break;
                // Strings become one Latin1 byte per character with no terminator added, so
                // callers write any "\0" themselves.
                case string t: bytes.AddRange(Encoding.Latin1.GetBytes(t)); break;
            }
        }
        return bytes.ToArray();
    }

    [Fact]
    public void HercInfo_reads_each_entry_and_writes_it_back()
    {
        // The leading 1 is the entry count; the next eight shorts fill the entry's fields in the
        // order the assertion lists them.
        var bytes = Le((short)1, (short)7, (short)50, (short)60, (short)4, (short)300, (short)9, (short)2, (short)1);
        var inf = new HercInfoTransformer().Parse(bytes);
        var entry = inf.Data[0];
        Assert.Equal((7, 50, 60, 4, 300, 9, 2, 1), (entry.HercId, entry.Weight, entry.Speed,
            entry.HardpointTotal, entry.SalvageReq, entry.Unknown0A, entry.BuildMissionCount,
            entry.AvailabilityFlag));
        Assert.Equal(bytes, new HercInfoTransformer().Write(inf));
    }

    [Fact]
    public void ArmHerc_reads_images_and_hardpoint_sets_and_writes_them_back()
    {
        var bytes = Le((short)3, 10, 20, 30, 40, (short)5, (short)1,
            (short)4, 11, 21, 31, 41, (short)6, (short)0,
            (short)1, (short)2, (short)1, (short)9, 1, 2, 3, 4, (short)8, (short)2);
        var arm = new ArmHercTransformer().Parse(bytes);
        Assert.Equal((3, 30, 5, 1), (arm.TopImgPartId, arm.HercTopImg.OutlineX, arm.HercTopImg.FrameId, arm.HercTopImg.BlitFlags.Val));
        // The trailing shorts put one image, id 9, into hardpoint set 2, and its ints and shorts
        // give OutlineY 4 and BlitFlags 2.
        var image = Assert.Single(arm.WeaponHardpoints[2]);
        Assert.Equal((9, 4, 2), (image.Id, image.OutlineY, image.BlitFlags.Val));
        Assert.Equal(bytes, new ArmHercTransformer().Write(arm));
    }

    [Fact]
    public void ArmWeap_reads_weapons_then_guidance_panels_and_writes_them_back()
    {
        var bytes = Le((short)1, (short)4, 100, 200, (short)3, (short)1, (short)5, 7, 8, (short)2);
        var weap = new ArmWeapTransformer().Parse(bytes);
        Assert.Equal((4, 200, 3), (weap.Entries[0].Id, weap.Entries[0].OriginY, weap.Entries[0].FrameId));
        Assert.Equal((5, 7), (weap.GuidancePanels[0].Id, weap.GuidancePanels[0].OriginX));
        Assert.Equal(bytes, new ArmWeapTransformer().Write(weap));
    }

    [Fact]
    public void CareerData_keeps_the_last_set_of_a_repeated_sector_and_every_stage()
    {
        // Two records for sector 1: the first holds 10 and 11, the second holds only 12. The
        // sector keeps the last set, [12], while Stages keeps both records.
        var bytes = Le((short)2, (short)1, (short)2, (short)10, (short)11, (short)1, (short)1, (short)12);
        var career = new CareerDataTransformer().Parse(bytes);
        Assert.Equal([12], Assert.Single(career.Sectors).Value);
        Assert.Equal(2, career.Stages.Count);
        // Only one sector survives, so Write gives count 1 and the single record; this file
        // doesn't round-trip.
        Assert.Equal(Le((short)1, (short)1, (short)1, (short)12), new CareerDataTransformer().Write(career));
    }

    [Fact]
    public void DamageRepairCost_reads_the_fixed_part_and_the_weapon_values()
    {
        var bytes = Le((short)2, (short)1, (short)2, (short)3, (short)4, (short)5, (short)6,
            (short)7, (short)8, (short)9, (short)10, (short)11, (short)12, (short)13, (short)14, (short)15,
            (short)3, (short)2, (short)40, (short)41);
        var cost = new DamageRepairCostTransformer().Parse(bytes);
        // 2 is read as ChassisScale and the 3 after the fifteen values as WeaponScale; the count 2
        // that follows covers the two weapon values 40 and 41.
        Assert.Equal((2, 3), (cost.ChassisScale, cost.WeaponScale));
        Assert.Equal(15, cost.InternalPercent[^1]);
        Assert.Equal([40, 41], cost.WeaponValue);
        Assert.Equal(bytes, new DamageRepairCostTransformer().Write(cost));
    }

    [Fact]
    public void HardpointOverlay_numbers_areas_by_position()
    {
        // One entry holding two areas, each four ints; the Id comes from the area's position, so
        // areas[1] is 1 and reads 5 through 8.
        var bytes = Le((short)1, (short)6, (short)2, 1, 2, 3, 4, 5, 6, 7, 8);
        var overlay = new HardpointOverlayTransformer().Parse(bytes);
        var areas = Assert.Single(overlay.Entries).Areas;
        Assert.Equal((1, 5, 8), (areas[1].Id, areas[1].X0, areas[1].Y1));
        Assert.Equal(bytes, new HardpointOverlayTransformer().Write(overlay));
    }

    [Fact]
    public void HercsStart_reads_bays_and_fitted_weapons()
    {
        var bytes = Le((short)1, (short)3, (short)12, (short)100, (short)0, (short)1,
            (short)2, (short)22, (short)90, (short)4);
        var hercs = new HercsStartTransformer().Parse(bytes);
        var entry = Assert.Single(hercs.Data);
        Assert.Equal((3, 12), (entry.BayId, entry.Herc.HercId));
        Assert.Equal((22, 90, 4), (entry.Herc.Hardpoints[2].WeaponId, entry.Herc.Hardpoints[2].Condition, entry.Herc.Hardpoints[2].Guidance.Id));
        Assert.Equal(bytes, new HercsStartTransformer().Write(hercs));
    }

    [Fact]
    public void InitHerc_reads_one_vehicle_and_writes_it_back()
    {
        var bytes = Le((short)12, (short)50, (short)2, (short)1, (short)3, (short)22, (short)90, (short)4);
        var init = new InitHercTransformer().Parse(bytes);
        Assert.Equal((12, 50, 2), (init.Data.HercId, init.Data.BuildPercent, init.Data.BuildMissionsLeft));
        Assert.Equal(22, init.Data.Hardpoints[3].WeaponId);
        Assert.Equal(bytes, new InitHercTransformer().Write(init));
    }

    [Fact]
    public void RprHerc_reads_body_internal_and_hardpoint_images()
    {
        var bytes = Le((short)1, (short)2, 5, 6, (short)7, (short)0,
            (short)9, 10, 11, (short)12, (short)1,
            (short)1, (short)3, (short)1, (short)4, 13, 14, (short)15, (short)0);
        var rpr = new RprHercTransform().Parse(bytes);
        Assert.Equal(6, rpr.BodyImages[2].OriginY);
        Assert.Equal((9, 12), (rpr.InternalImage.Id, rpr.InternalImage.FrameId));
        Assert.Equal(15, rpr.WeaponHardpoints[3][0].FrameId);
        Assert.Equal(bytes, new RprHercTransform().Write(rpr));
    }

    [Fact]
    public void NameList_keeps_terminated_names_upper_cased_and_refuses_to_write()
    {
        // " tank" is trimmed and upper-cased, the bare "\0" gives no name, and "tail" has no
        // terminator, so it is dropped.
        var list = new NameListTransformer().Parse(Le(" tank\0", "\0", "Base\0", "tail"));
        Assert.Equal(["TANK", "BASE"], list.Names);
        Assert.Throws<NotSupportedException>(() => new NameListTransformer().Write(list));
    }

    [Fact]
    public void Prefs_round_trips_and_refuses_a_short_file()
    {
        // The bytes are 54 long, and one byte fewer, 53, makes Parse return null.
        var bytes = Enumerable.Range(0, 54).Select(i => (byte)i).ToArray();
        Assert.Equal(bytes, new PrefsTransformer().Write(new PrefsTransformer().Parse(bytes)));
        Assert.Null(new PrefsTransformer().Parse(new byte[53]));
    }

    [Fact]
    public void SaveSlotDirectory_reads_names_labels_and_flags_and_writes_the_body_length()
    {
        var body = Le((short)1, (short)3, "AB\0", (byte)0, (short)1, (short)4, "One\0", (byte)1);
        // The body is preceded by its length as an int; Write works the length out again, so the
        // bytes still match.
        var bytes = Le(body.Length).Concat(body).ToArray();
        var directory = new SaveSlotDirectoryTransform().Parse(bytes);
        var slot = Assert.Single(directory.Slots);
        Assert.Equal(("AB", "One", true), (slot.FileName, slot.Label, slot.InUse));
        Assert.Equal(bytes, new SaveSlotDirectoryTransform().Write(directory));
        // Five bytes are too few for this layout, so Parse returns null.
        Assert.Null(new SaveSlotDirectoryTransform().Parse(new byte[5]));
    }

    [Fact]
    public void Shell_transformers_give_null_for_empty_input()
    {
        // An empty array and a null input both give null rather than throwing.
        Assert.Null(new HercInfoTransformer().Parse([]));
        Assert.Null(new ArmHercTransformer().Parse(null));
    }
}
