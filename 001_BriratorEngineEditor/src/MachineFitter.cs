using System;
using System.Collections.Generic;
using System.Linq;
using DorbeVia.Core.Data.File.Msn;
using DorbeVia.Core.Io.Transform.Common;
using Brirator.Engine.Content;
using Brirator.Engine.Shell;

namespace Brirator.Engine.Editor;

/// <summary>
/// The part of editing a mission that decides what HERC something is and which parts it carries, shared
/// by the forthcoming one and the random loadouts and types a table deals out.
/// </summary>
internal sealed class MachineFitter(
    MissionDocument source,
    EditHistory history,
    SceneSync sync,
    System.Func<GameContent> shellContent,
    CybridWeapons cybrid)
{
    /// <summary>
    /// The number of mount columns a mission's mech record carries, and so the most mounts any chassis carries.
    /// </summary>
    public const int Slots = 10;

    /// <summary>
    /// The entry a mount holds when the machine carries none.
    /// </summary>
    private const short NoSlot = -1;

    private readonly MissionDocument _source = source;
    private readonly EditHistory _history = history;
    private readonly SceneSync _sync = sync;
    private readonly System.Func<GameContent> _shellContent = shellContent;
    private readonly CybridWeapons _cybrid = cybrid;

    /// <summary>
    /// The arming the playable chassis fit from, built on first use.
    /// </summary>
    private ShellArmingLayouts? _layouts;

    /// <summary>The edit asked for and not yet run.</summary>
    private System.Func<string?>? _requested;

    /// <summary>
    /// Why the last edit asked for could not be made, or <c>null</c> when it was.
    /// </summary>
    public string? Failure { get; private set; }

    /// <summary>The chassis a mission's HERC can be.</summary>
    public static IEnumerable<int> Chassis => Enumerable.Range(0, 9);

    /// <summary>The most mounts a chassis's delivered machine carries, never below none.</summary>
    public static int Capacity(int chassis) =>
        Math.Max(ShellBayMachine.Delivered(chassis).MountCapacity, 0);

    /// <summary>The machine a HERC record is, or null when the mission has none by this number.</summary>
    public MechRosterEntry144? Record(short guid) =>
        _source.Layout.Entry<MechRosterEntry144>(guid)?.Fields;

    /// <summary>
    /// What this editor names and will write for <paramref name="guid"/>, where <paramref name="option"/>
    /// decides: the object's own forthcoming parts, or the ones one table option deals out. The chassis
    /// is first, then a weapon and an ammunition kind per mount.
    /// </summary>
    public (int Chassis, short[] Weapons, short[] Ammo)? Fit(short guid, MsnRecordId? option)
    {
        if (Record(guid) is null)
        {
            return null;
        }

        // Every field is read through the option when there is one, so the same code names the
        // object's own fit or an option's.
        short At(MsnField field) => RosterFit.Current(_source, field, guid, option);
        // Both arrays are always Slots long and indexed by mount column, whatever mounts the
        // chassis has.
        return (
            At(MsnField.MechType),
            Enumerable.Range(0, Slots).Select(slot => At(MsnField.MechWeapon(slot))).ToArray(),
            Enumerable.Range(0, Slots).Select(slot => At(MsnField.MechAmmo(slot))).ToArray());
    }

    /// <summary>Why this editor cannot fit this HERC, or <c>null</c> when it can.</summary>
    public string? WhyFixed(short guid) =>
        Record(guid) is null ? "Its record is not in the mission." : null;

    /// <summary>
    /// Which of a chassis's mounts it carries: a cybrid's hardpoints, or as many as a stock chassis's
    /// capacity, within the record's columns.
    /// </summary>
    public IReadOnlyList<int> Mounts(int chassis) =>
        HercGroups.IsCybrid(chassis)
            ? _cybrid.Hardpoints(chassis).Where(slot => slot < Slots).ToList()
            : Enumerable.Range(0, Math.Min(Capacity(chassis), Slots)).ToList();

    /// <summary>
    /// The weapons a mount of a chassis can be given: for a cybrid the ones offered on that hardpoint,
    /// otherwise the weapons the arming layout has a socket for there.
    /// </summary>
    public IEnumerable<int> WeaponsFor(int chassis, int mount)
    {
        // Cybrids never consult the arming layout.
        if (HercGroups.IsCybrid(chassis))
        {
            return _cybrid.Offered(chassis, mount).Select(weapon => (int)weapon);
        }

        var layouts = Layouts();
        // Layouts may be null, and then no weapon matches. WhyNoWeapons then reports the missing
        // arming layout. A null load is not cached, so it is tried again on the next call.
        return ShellWeaponsScreen.RowWeapons.Where(weapon => layouts?.HasSocket(chassis, weapon, mount) == true);
    }

    /// <summary>Why a mount of a chassis cannot be given a weapon, or <c>null</c> when it can.</summary>
    public string? WhyNoWeapons(int chassis, int mount)
    {
        if (WeaponsFor(chassis, mount).Any())
        {
            return null;
        }

        if (HercGroups.IsCybrid(chassis))
        {
            return _cybrid.HasMissions
                ? "No retail mission fits a weapon on this hardpoint, so it is not changed here."
                : "The install's archives hold no mission to take this chassis's weapons from, so they are not changed here.";
        }

        return "The install has no arming layout for this chassis, so its weapons are not changed here.";
    }

    /// <summary>
    /// Whether a cybrid's weapons may be picked without a mission to take them from.
    /// </summary>
    public bool CybridUnrestricted => _cybrid.Unrestricted;

    /// <summary>
    /// The weapons a cybrid may carry when no mission shows one.
    /// </summary>
    public IEnumerable<int> UnrestrictedWeaponsFor(int chassis) =>
        _cybrid.UnrestrictedOffer(chassis).Select(weapon => (int)weapon);

    /// <summary>
    /// The template an object's fit is taken from, or <c>null</c> when its record is not the mission's
    /// or none is picked.
    /// </summary>
    public MsnRecordId? PickedTemplate(short guid) =>
        WhyFixed(guid) is not null
            ? null
            : RosterFit.PickedTemplate(_source, guid, FitFields(guid));

    /// <summary>Whether some of the fit's fields can be taken from a template and others cannot.</summary>
    public bool PartlyFromTemplate(short guid)
    {
        if (WhyFixed(guid) is not null)
        {
            return false;
        }

        var copied = FitFields(guid).Select(field =>
            RandomTableEditing.WhyNoTemplateField(_source, field, guid) is null).ToList();
        // True only with at least one field of each kind. All, none or no fields give false.
        return copied.Contains(true) && copied.Contains(false);
    }

    /// <summary>
    /// Asks for a different chassis for <paramref name="guid"/>, with that chassis's own fit. A chassis
    /// picked through <paramref name="option"/> names what that option deals out rather than what the
    /// object carries.
    /// </summary>
    public void RequestChassis(short guid, int chassis, MsnRecordId? option = null) =>
        _requested = () => SetChassis(guid, chassis, option);

    /// <summary>Asks for one mount's weapon, with the ammunition that goes with it.</summary>
    public void RequestWeapon(short guid, int mount, int weapon, MsnRecordId? option = null) =>
        _requested = () => Write(guid,
        [
            (MsnField.MechWeapon(mount), (short)weapon),
            (MsnField.MechAmmo(mount), AmmoFor(guid, mount, weapon, option))
        ], option);

    /// <summary>
    /// Asks for one mount's guidance kind.
    /// </summary>
    public void RequestGuidance(short guid, int mount, int kind, MsnRecordId? option = null) =>
        _requested = () => Write(guid, [(MsnField.MechAmmo(mount), (short)kind)], option);

    /// <summary>
    /// Asks for a whole loadout for <paramref name="guid"/>: each slot's weapon and guidance kind, set
    /// together. A slot whose mount the chassis cannot give a weapon is left alone.
    /// </summary>
    public void RequestLoadout(short guid, IReadOnlyList<(int Mount, short Weapon, short Guidance)> slots,
        MsnRecordId? option = null) =>
        _requested = () =>
        {
            // The chassis is read when the edit runs, not when it was asked for. A record that is
            // gone yields its reason.
            if (Fit(guid, option) is not var (herc, _, _))
            {
                return WhyFixed(guid);
            }

            // A slot with no weapon choices is dropped whole, guidance included. The rest go in
            // one write, so they are one undo step.
            return Write(guid, slots
                .Where(slot => WhyNoWeapons(herc, slot.Mount) is null)
                .SelectMany(slot => new (MsnField, short)[]
                {
                    (MsnField.MechWeapon(slot.Mount), slot.Weapon),
                    (MsnField.MechAmmo(slot.Mount), slot.Guidance)
                })
                .ToList(), option);
        };

    /// <summary>Runs the edit asked for, where the panel shows the result rather than throwing.</summary>
    public void RunRequest()
    {
        // Only one request waits at a time; asking again before this runs replaces it.
        if (_requested is not { } request)
        {
            return;
        }

        // Cleared before running, so a request is never run twice.
        _requested = null;
        // Overwritten on every run; a successful or unchanged edit clears an earlier failure.
        Failure = request();
    }

    /// <summary>
    /// The chassis's stock fit the way <see cref="Fit(short, MsnRecordId?)"/> names one, with the mounts
    /// the chassis does not have left empty.
    /// </summary>
    public (short[] Weapons, short[] Ammo)? StockFit(int chassis)
    {
        if (ShellTrainingLaunch.StockFit(_shellContent(), chassis) is not { } stock)
        {
            return null;
        }

        var capacity = Capacity(chassis);
        var weapons = new short[Slots];
        var ammo = new short[Slots];
        // Example: capacity 4 fills slots 0–3 from the stock fit and gives slots 4–9 weapon NoSlot
        // and guidance 5.
        for (var slot = 0; slot < Slots; slot++)
        {
            var has = slot < capacity;
            weapons[slot] = has ? stock.WeaponAt(slot) : NoSlot;
            // Reads as has ? (Guidance ?? 5) : 5. A mount the stock fit lacks also gets 5.
            ammo[slot] = (short)(has ? stock.Mount(slot)?.Guidance ?? 5 : 5);
        }

        return (weapons, ammo);
    }

    /// <summary>
    /// What a new machine of <paramref name="type"/> comes with: a cybrid's own fit, or the stock fit of
    /// a playable chassis.
    /// </summary>
    public (short[] Weapons, short[] Ammo)? NewHercFit(int type) =>
        HercGroups.IsCybrid(type)
            ? HercGroups.CybridFit(type)
            : StockFit(type);

    /// <summary>
    /// The ammunition a weapon on a mount of <paramref name="guid"/> is given: what a cybrid's hardpoint
    /// pairs with it, otherwise the guidance the hangar fits it with.
    /// </summary>
    private short AmmoFor(short guid, int mount, int weapon, MsnRecordId? option)
    {
        // With no record, the chassis is null and the hangar's guidance is used.
        var herc = Fit(guid, option)?.Chassis;
        return herc is not null && HercGroups.IsCybrid(herc.Value)
            ? _cybrid.AmmoFor(herc.Value, mount, (short)weapon)
            : ShellHangar.FitGuidance(weapon);
    }

    /// <summary>Records a new chassis on the machine, with that chassis's own fit, once.</summary>
    private string? SetChassis(short guid, int chassis, MsnRecordId? option)
    {
        if (NewHercFit(chassis) is not var (weapons, ammo))
        {
            return HercGroups.IsCybrid(chassis)
                ? $"There is no HERC type {chassis}."
                : $"The install has no stock fit for chassis {chassis}.";
        }

        // The chassis and its whole fit go in one write, so changing chassis is one undo step.
        return Write(guid, RosterFit.Chassis((short)chassis, weapons, ammo), option);
    }

    /// <summary>Records <paramref name="fields"/> on the object's forthcoming machine, or its table's option, once.</summary>
    private string? Write(short guid, IReadOnlyList<(MsnField Field, short Value)> fields, MsnRecordId? option)
    {
        if (WhyFixed(guid) is { } fixedBy)
        {
            return fixedBy;
        }

        var document = _source;
        // Writing values already there records nothing and reports no failure.
        if (!RosterFit.Differs(document, guid, fields, option))
        {
            return null;
        }

        MsnEdit edit;
        try
        {
            // Only InvalidOperationException becomes a shown failure; any other exception still
            // propagates.
            edit = _sync.Run(() => RosterFit.Write(document, guid, fields, option,
                weapon => ShellWeaponsScreen.TakesGuidance(weapon)));
        }
        catch (InvalidOperationException error)
        {
            return error.Message;
        }

        // An edit that touched no rows is left out of the history, so undo never holds an empty
        // step.
        if (edit.Rows.Any())
        {
            _history.Record(new RecordsEdit(_sync, edit));
        }

        return null;
    }

    /// <summary>The fields that say which machine a mission's HERC is, and the parts each mount carries.</summary>
    private IEnumerable<MsnField> FitFields(short guid)
    {
        yield return MsnField.MechType;
        // Record must exist here, because both callers check WhyFixed first. Mounts follow the
        // record's own chassis, not an option's. Nothing runs until the sequence is enumerated.
        foreach (var mount in Mounts(Record(guid)!.TypeIndex))
        {
            yield return MsnField.MechWeapon(mount);
            yield return MsnField.MechAmmo(mount);
        }
    }

    /// <summary>The arming table, building it once it is wanted rather than when the install loads.</summary>
    private ShellArmingLayouts? Layouts() =>
        _layouts ??= ShellArmingLayouts.Load(_shellContent());
}
