/*
 * Extracts controller identity replies from raw frames and formats identity values for display.
 * DetroitIdentityCapture accepts a frame only if its fixed header bytes match, keeps a reply only
 * for the identifier most recently passed to Expect, and returns copies through Get.
 * DetroitLiveIdentity builds a labeled text block from its strings, and DetroitIdentityContract
 * only holds data.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelviRo.Standalone {
public sealed class DetroitLiveIdentity {
    public string Serial, Hardware, Vin, Software, Upgrade, SystemVersion;
    public bool VerifiedVariant;
    public string VariantNote;
    /// <summary>
    /// The header depends on acm; each field is appended with its label, and null or empty fields
    /// are left out.
    /// </summary>
    public string Display(bool acm) {
        var text = new System.Text.StringBuilder(Resources.UiText.CB() + (acm ? Resources.UiText.hk() : Resources.UiText.hK()));
        AppendField(text, Resources.UiText.cG(), Serial); AppendField(text, Resources.UiText.DG(), Hardware); AppendField(text, Resources.UiText.Cx(), Vin); AppendField(text, Resources.UiText.Dg(), Software); AppendField(text, Resources.UiText.DH(), Upgrade); AppendField(text, Resources.UiText.Dh(), SystemVersion);
        return text.ToString();
    }
    private static void AppendField(System.Text.StringBuilder output, string label, string value) {
        if (!String.IsNullOrEmpty(value)) output.Append(Resources.UiText.Br() + label + Resources.UiText.bY() + value);
    }
}
public sealed class DetroitIdentityContract {
    public bool UsesAcm;
    public int Variant, Firmware, Calibration;
    public string Family, Name, Prefix;
    public int[] Version;
    public bool[] Hex;
}
public sealed class DetroitIdentityCapture {
    private readonly bool acm;
    private readonly Dictionary<int, byte[]> replies = new Dictionary<int, byte[]>();
    private int expected = -1;
    public DetroitIdentityCapture(bool acm) { this.acm = acm; }
    /// <summary>
    /// Returns a clone so callers cannot change the stored reply; an unseen identifier gives null.
    /// </summary>
    public byte[] Get(int did) {
        byte[] value; return replies.TryGetValue(did, out value) ? (byte[])value.Clone() : null;
    }
    /// <summary>
    /// Removing the old reply means Get returns null until a matching frame for this identifier
    /// arrives.
    /// </summary>
    public void Expect(int did) { expected = did; replies.Remove(did); }
    public static byte[] Payload(byte[] frame, bool acm) {
        // The length bounds keep at least 3 payload bytes after the 11-byte header and at most
        // 0x10000; for example, a 14-byte frame gives a 3-byte payload.
        if (frame == null || frame.Length < 14 || frame.Length > 0x10000 + 11 || frame[4] != 0 || frame[5] != 1 ||
            frame[6] != 0x18 || frame[7] != 0xda || frame[8] != 0xf1 || frame[9] != (acm ? 0x3d : 0x01)) return null;
        return frame.Skip(11).ToArray();
    }
    public void Observe(byte[] frame) {
        var payload = Payload(frame, acm);
        if (payload == null || payload.Length < 3 || payload[0] != 0x62) return;
        // The identifier is big-endian: payload bytes F1 8C give 0xF18C.
        int did = (payload[1] << 8) | payload[2];
        // && binds tighter than ||, so a reply is dropped if it is not the expected identifier or
        // not one of the six listed ones.
        if (did != expected || did != 0xF100 && did != 0xF18C && did != 0xF126 && did != 0xF116 &&
            did != 0xF1A0 && did != 0xF195) return;
        replies[did] = payload.Skip(3).ToArray();
    }
}
}
