/*
 * Builds fixed flash profile plans for three target families, each chosen by a route or module
 * code and a Full or Partial flag. Each builder rejects unsupported combinations with a
 * PreflightException carrying a PRE-PLAN-* code. Otherwise it returns a ProfilePlan with an id,
 * mode, file ranges, a format description, ZIP input allowed and localized mapping evidence.
 * PreflightValidator later checks those ranges against the prepared payload length. The class
 * holds no state.
 */
namespace MelviRo.Standalone.Preflight;

public static class KnownPlans
{
    /// <summary>
    /// The checks run in a fixed order: sanity, route rules, maximum, alignment, then the EN3
    /// window, so an unknown route reports PRE-PLAN-MAPPING before any size error. Example: route
    /// "EN1", full false, start 0x100, end 0x200 gives a Partial plan. Its id ends
    /// "EN1:0x100-0x200", it has one range at offset 0 of length 0x100, and its description is
    /// "PP2G EN1 image".
    /// </summary>
    public static ProfilePlan ForPaccar(
        string route, bool full, uint start, uint end)
    {
        // The values are uint, so a smaller end would make end - start wrap to a huge length, and
        // equal bounds would give an empty range.
        if (start >= end)
        {
            throw new PreflightException("PRE-PLAN-RANGE", "profile plan contains an invalid range");
        }
        if (route == "PMA")
        {
            if (!full)
            {
                throw new PreflightException("PRE-PLAN-TYPE",
                    "PMA application is only supported with Full");
            }
            // Two starts are accepted but the end is fixed, so a PMA length is either 0x100000 or
            // 0xC0000.
            if ((start != 0x200000 && start != 0x240000) || end != 0x300000)
            {
                throw new PreflightException("PRE-PLAN-RANGE",
                    "PMA Full requires PLD 0x200000-0x300000 or embedded PMA image 0x240000-0x300000");
            }
        }
        else if (route == "PM2")
        {
            if (!full)
            {
                throw new PreflightException("PRE-PLAN-TYPE",
                    "PM2 application uses the verified Full+CP20 reset protocol; Partial is not supported");
            }
        }
        else if (route == "PM3")
        {
            if (!full)
            {
                throw new PreflightException("PRE-PLAN-TYPE",
                    "PM3 application is only supported with Full in v1");
            }
        }
        else if (route is not "EN1" and not "EN3")
        {
            // Only routes outside the five listed codes reach here; EN1 and EN3 are the only
            // routes allowed to be Partial.
            throw new PreflightException("PRE-PLAN-MAPPING",
                "PACCAR route must be PMA, PM2, PM3, EN1 or EN3");
        }
        if (end > 0x01000000)
        {
            throw new PreflightException("PRE-PLAN-RANGE",
                "PACCAR range exceeds the protocol maximum");
        }
        // The low four bits of both bounds must be zero, so 0x240008 fails and 0x240010 passes.
        if ((start & 0x0F) != 0 || (end & 0x0F) != 0)
        {
            throw new PreflightException("PRE-PLAN-RANGE",
                "PACCAR range must be aligned to the 16 byte packet size");
        }
        if (route == "EN3")
        {
            if (start != 0x240000 || end != 0x300000)
            {
                throw new PreflightException("PRE-PLAN-RANGE",
                    "EN3 requires the range 0x240000-0x300000");
            }
        }

        // The single range always starts at file offset 0. The start and end values appear only in
        // the id, as uppercase hex without leading zeros, and in the evidence text.
        return new ProfilePlan(
            "paccar:" + route + ":0x" + start.ToString("X") + "-" + end.ToString("X"),
            full ? FlashMode.Full : FlashMode.Partial,
            new[] { new FileRange("paccar-routine31-image", 0, end - start) },
            (route == "PMA" ? "Bcm6800 PLD " : "PP2G ") + route + " image",
            allowZip: true,
            mappingEvidence: string.Format(
                Localization.Tr(5206), start, end));
    }

    /// <summary>
    /// With isAcm set, every accepted module may be Partial. Without it, ACM and PPID need Full and
    /// the other two modules use fixed windows. Example: isAcm true, "PPID", Full gives offset
    /// 0x20000 and end 0x180000, so one image range of length 0x160000, with an id ending
    /// "acm:PPID:addr0".
    /// </summary>
    public static ProfilePlan ForDetroit(string module, bool isAcm, bool full)
    {
        if (module != "ACM" && module != "PPID" && module != "ECM" && module != "MPS9")
        {
            throw new PreflightException("PRE-PLAN-MAPPING", "Detroit module is unsupported");
        }

        // Here offset and end are real file offsets, and the range length is end - offset.
        long offset;
        long end;
        if (isAcm)
        {
            // Partial is always the window 0x40000-0x80000, whatever the module.
            offset = full ? 0x20000 : 0x40000;
            end = full
                ? (module == "PPID" ? 0x180000 : 0x200000)
                : 0x80000;
        }
        else if (module == "ACM" || module == "PPID")
        {
            if (!full)
            {
                throw new PreflightException("PRE-PLAN-TYPE",
                    module + " Detroit JASF write supports Full only; Partial is not supported");
            }
            offset = 0x20000;
            end = module == "ACM" ? 0x180000 : 0x200000;
        }
        else if (full)
        {
            offset = 0x20000;
            end = 0x400000;
        }
        else
        {
            offset = 0x100000;
            end = 0x200000;
        }

        return new ProfilePlan(
            "detroit:" + (isAcm ? "acm:" : "dddl:") + module +
            (isAcm && module == "PPID" ? ":addr0" : ""),
            full ? FlashMode.Full : FlashMode.Partial,
            new[] { new FileRange(full ? "detroit-image" : "detroit-calibration", offset, end - offset) },
            (isAcm && module == "PPID" ? "PPID live write addr0 " : "") + "Detroit ACM",
            allowZip: true,
            mappingEvidence: Localization.Tr(5207));
    }

    /// <summary>
    /// Full adds one to three module-specific ranges first, and both modes end with one artifact
    /// range, so a Partial plan holds exactly that range. Example: "MCM" Partial yields a range at
    /// 0x210000 of length 0xF0000. TCM3 and MTC3 share one layout.
    /// </summary>
    public static ProfilePlan ForMaxx(string module, bool full)
    {
        var ranges = new List<FileRange>();
        // The helper takes an exclusive end and stores a length, so each entry below reads as
        // start and end.
        Action<string, long, long> add = (name, start, end) =>
            ranges.Add(new FileRange(name, start, end - start));

        switch (module)
        {
            case "MCM":
                if (full)
                {
                    add("maxx-internal", 0x4000, 0x14000);
                    add("maxx-calibration", 0x20000, 0x200000);
                }
                add("maxx-artifact", 0x210000, 0x300000);
                break;
            case "APM_VE":
                if (full)
                {
                    add("maxx-internal", 0x10000, 0x3FF00);
                    add("maxx-calibration", 0x40000, 0x1A0000);
                }
                add("maxx-artifact", 0x1C0000, 0x1FE000);
                break;
            case "APM_NO":
                if (full)
                {
                    add("maxx-calibration", 0x10040, 0x5FFF0);
                }
                add("maxx-artifact", 0x60040, 0x7FFF0);
                break;
            case "ALD":
                if (full)
                {
                    add("maxx-internal-alt", 0x8040, 0xDFF0);
                    add("maxx-calibration-alt", 0x20000, 0x2FFF0);
                }
                add("maxx-artifact", 0x10040, 0x1FFF0);
                break;
            case "TCM":
                if (full)
                {
                    add("maxx-calibration", 0x10040, 0x4FFF0);
                }
                add("maxx-artifact", 0x60040, 0x7FFF0);
                break;
            case "TCM3":
                if (full)
                {
                    add("maxx-internal-alt", 0x20000, 0x3FFC0);
                    add("maxx-calibration-alt", 0xC0000, 0x1AFFC0);
                    add("maxx-extended", 0x400000, 0x480000);
                }
                add("maxx-artifact", 0x840040, 0x8BFF40);
                break;
            case "MTC3":
                if (full)
                {
                    add("maxx-internal-alt", 0x20000, 0x3FFC0);
                    add("maxx-calibration-alt", 0xC0000, 0x1AFFC0);
                    add("maxx-extended", 0x400000, 0x480000);
                }
                add("maxx-artifact", 0x840040, 0x8BFF40);
                break;
            case "ADAS_CC":
                if (full)
                {
                    add("maxx-internal-alt", 0x20000, 0x3FFC0);
                    add("maxx-calibration-alt", 0x140000, 0x3DFFC0);
                    add("maxx-extended", 0x400000, 0x480000);
                }
                add("maxx-artifact", 0x840040, 0x93FF40);
                break;
            case "ADAS_PIN":
                if (full)
                {
                    add("maxx-internal", 0x20000, 0x40000);
                    add("maxx-calibration", 0x100000, 0x2E0000);
                }
                add("maxx-artifact", 0x40100, 0xFC000);
                break;
            default:
                throw new PreflightException("PRE-PLAN-MAPPING", "MAXX module is unsupported");
        }

        // Only the id carries the module; the description and the evidence are localized texts
        // shared by every module.
        return new ProfilePlan(
            "maxx:" + module,
            full ? FlashMode.Full : FlashMode.Partial,
            ranges,
            Localization.Tr(5208),
            allowZip: true,
            mappingEvidence: Localization.Tr(5209));
    }
}
