/*
 * Holds fault-code, signal and engine-parameter records, and turns fault collections and
 * per-address command texts into a one-line text report. AppendDescription fills the
 * address-to-command dictionary that BuildReport later reads. BuildReport counts faults for each
 * source address and sets a flag when a stop command or a set of fully matched active faults is
 * found. DiagnosticTextReader pairs request frames with reply frames on the same channel and
 * address. It decodes a padded ASCII field from a valid reply into Description, which
 * GetStatusMessage and ContainsStandaloneToken then classify.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace FlashTool
{
    /// <summary>
    /// Key identifies a fault in BuildReport: pending faults are matched to active ones by key, and
    /// a pending fault counts as pending-only when activeFaults has no entry under its key.
    /// </summary>
    internal class FaultCode // Dữ liệu một lỗi DTC
    {
        public int SourceAddress;
        public int SuspectParameterNumber;
        public int FailureModeIdentifier;
        public int OccurrenceCount;
        public int ConversionMethod;
        public string Key
        {
            // Example: SourceAddress 0, SuspectParameterNumber 100, FailureModeIdentifier 1 and
            // IsSidBased false give "0-100-1". A SID-based fault puts the marker before the
            // number, so it never shares a key with an SPN fault that has the same numbers.
            get { return SourceAddress + "-" + (IsSidBased ? Resources.UiText.SidKeyMarker() : "") + SuspectParameterNumber + "-" + FailureModeIdentifier; }
        }
        public bool IsSidBased;
        public bool IsJ1587;

        public bool KhongCoSoLan;
        /// <summary>
        /// Returns false when KhongCoSoLan is set or the count is negative. For non-J1587 faults
        /// 127 also means no count, but a J1587 fault with count 127 still has one. Example:
        /// OccurrenceCount 127 and IsJ1587 false give false, so NhanSoLan shows "n/a".
        /// </summary>
        public bool HasOccurrenceCount { get { return !KhongCoSoLan && OccurrenceCount >= 0 && (IsJ1587 || OccurrenceCount != 127); } }
        public string NhanSoLan { get { return HasOccurrenceCount ? OccurrenceCount.ToString(CultureInfo.InvariantCulture) : "n/a"; } }
        public string NhanSo
        {
            get
            {
                // Both SID-based and J1587 faults get the "SID " prefix. Only faults that are
                // neither are labelled "SPN ", for example "SPN 190".
                return (IsSidBased ? "SID " : IsJ1587 ? "SID " : "SPN ") + SuspectParameterNumber;
            }
        }
    }

    /// <summary>
    /// Min starts at double.MaxValue and Max at double.MinValue, so any real sample compared with
    /// them replaces both. Count starts at 0 and Index at -1.
    /// </summary>
    internal class SignalStats // Dữ liệu một cảm biến cụ thể
    {
        public double Last;       // giá trị mẫu cuối
        public double Tong;
        public double Min = double.MaxValue, Max = double.MinValue;
        public long Count;
        public string Unit = "", Name = "";
        public int SuspectParameterNumber;
        public int SourceAddress;
        public bool NgoaiDai;
        public int Index = -1;
    }

    internal class EngineParameters
    {
        public int SourceAddress;
        public int SuspectParameterNumber;
        public int FailureModeIdentifier;
        public int OccurrenceCount;
        public double TangAp;
        public double VongQuay;
        public double EngineLoad;
        public double CoolantTemperature;
        public double VehicleSpeed;
        public bool CoTangAp;
        public bool CoVongQuay;
        public bool HasEngineLoad;
        public bool CoNhietNuoc;
        public bool HasVehicleSpeed;
        public string Key
        {
            // Uses the same "address-number-mode" format as FaultCode.Key but has no SID marker.
            // The two keys can only be equal for faults that are not SID-based.
            get { return SourceAddress + "-" + SuspectParameterNumber + "-" + FailureModeIdentifier; }
        }
        public int CheDoMomen = 15;
    }

    internal static class AnalysisReportBuilder
    {
        public const int ShortTimeoutMs = 3000;
        public const int ReplyTimeoutMs = 8000;
        public const int LegacyTimeoutMs = 15000;

        /// <summary>
        /// Only PGN 65235 and PGN 65228 map to an action label; any other PGN, or a null
        /// dictionary, leaves everything unchanged. Entries for one address are joined as
        /// "action=state" with ", ". Example: 65235 with state 2 and then 65228 with state 3 for
        /// the same address give "label1=desc(2), label2=desc(3)".
        /// </summary>
        public static void AppendDescription(Dictionary<int, string> descriptions, int address, int pgn, int state)
        {
            string action = (pgn == 65235) ? "truyền ngữ cảnh lỗi lũ DM31/DM32" : (pgn == 65228) ? "yêu cầu dừng ECU 250 ms" : null;
            if (action == null || descriptions == null) return;
            string existing;
            if (descriptions.TryGetValue(address, out existing))
            {
                // Searching for "action=" finds an earlier record of the same action. When one
                // exists, the first recorded state is kept and the new one is discarded.
                if (existing.IndexOf(action + "=", StringComparison.Ordinal) >= 0) return; // đã lưu lệnh này -> giữ lần đầu
                descriptions[address] = existing + ", " + action + "=" + AdapterTools.DescribeTransmitState(state);
                return;
            }
            descriptions[address] = action + "=" + AdapterTools.DescribeTransmitState(state);
        }

        /// <summary>
        /// Each null collection becomes an empty one, so callers can leave out any source. The
        /// report covers every source address that appears in any fault collection, plus command
        /// addresses whose text holds transmit state 2 or 3. Addresses are sorted ascending and
        /// give one line each, joined by " | ".
        /// </summary>
        public static string BuildReport(
            Dictionary<string, FaultCode> faultsByKey, List<FaultCode> faultList,
            Dictionary<string, FaultCode> activeFaults,
            List<FaultCode> pendingFaults,
            ICollection<int> addressesWithData,
            List<FaultCode> storedFaults,
            Dictionary<int, string> commandsByAddress, IList<int> countsByAddress, out int totalFaults, out bool needsAttention)
        {
            if (faultsByKey == null) faultsByKey = new Dictionary<string, FaultCode>();
            if (faultList == null) faultList = new List<FaultCode>();
            if (activeFaults == null) activeFaults = new Dictionary<string, FaultCode>();
            if (pendingFaults == null) pendingFaults = new List<FaultCode>();
            if (addressesWithData == null) addressesWithData = new HashSet<int>();
            if (storedFaults == null) storedFaults = new List<FaultCode>();
            if (commandsByAddress == null) commandsByAddress = new Dictionary<int, string>();
            needsAttention = false;
            totalFaults = 0;
            // With the pending keys in a set, each active fault can be checked for a matching
            // pending fault without scanning the list.
            var pendingKeys = new HashSet<string>();
            foreach (FaultCode fault in pendingFaults) pendingKeys.Add(fault.Key);
            var addresses = new List<int>();
            // List.Contains keeps each address once, whichever collection lists it first; the
            // order is fixed afterwards by Sort.
            Action<int> addAddress = (address) =>
            {
                if (!addresses.Contains(address)) addresses.Add(address);
            };
            foreach (FaultCode fault1 in faultsByKey.Values) addAddress(fault1.SourceAddress);
            foreach (FaultCode fault2 in faultList) addAddress(fault2.SourceAddress);
            foreach (FaultCode fault3 in activeFaults.Values) addAddress(fault3.SourceAddress);
            foreach (FaultCode fault4 in pendingFaults) addAddress(fault4.SourceAddress);
            foreach (FaultCode fault5 in storedFaults) addAddress(fault5.SourceAddress);
            // A command-only address gets its own report line only when its text mentions state 2
            // or 3. Other command-only addresses are added at the end as extra lines.
            foreach (var entry in commandsByAddress)
                if (entry.Value != null && (entry.Value.IndexOf(AdapterTools.DescribeTransmitState(2), StringComparison.Ordinal) >= 0 || entry.Value.IndexOf(AdapterTools.DescribeTransmitState(3), StringComparison.Ordinal) >= 0)) addAddress(entry.Key);
            addresses.Sort();
            var lines = new List<string>();
            foreach (int address in addresses)
            {
                int activeCount = 0;
                int unmatchedCount = 0;
                int matchedCount = 0;
                int pendingOnlyCount = 0;
                int listCount = 0;
                int keyedCount = 0;
                int storedCount = 0;
                // An active fault counts as matched when a pending fault has the same key and as
                // unmatched otherwise, so matchedCount plus unmatchedCount always equals
                // activeCount.
                foreach (FaultCode fault1 in activeFaults.Values)
                    if (fault1.SourceAddress == address)
                    {
                        activeCount++;
                        if (pendingKeys.Contains(fault1.Key)) matchedCount++;
                        else unmatchedCount++;
                    }
                foreach (FaultCode fault2 in pendingFaults)
                    if (fault2.SourceAddress == address && !activeFaults.ContainsKey(fault2.Key))
                        pendingOnlyCount++;
                foreach (FaultCode fault3 in faultList)
                    if (fault3.SourceAddress == address) listCount++;
                foreach (FaultCode fault4 in faultsByKey.Values)
                    if (fault4.SourceAddress == address) keyedCount++;
                foreach (FaultCode fault5 in storedFaults)
                    if (fault5.SourceAddress == address) storedCount++;
                bool hasData = addressesWithData.Contains(address);
                string command;
                commandsByAddress.TryGetValue(address, out command);
                bool stopRequested = command != null && (command.IndexOf(AdapterTools.DescribeTransmitState(2), StringComparison.Ordinal) >= 0 || command.IndexOf(AdapterTools.DescribeTransmitState(3), StringComparison.Ordinal) >= 0);
                bool byDatalogger = command != null && command.IndexOf("bởi Datalogger: DM13=", StringComparison.Ordinal) >= 0;
                var parts = new List<string>();
                if (stopRequested)
                {
                    parts.Add(Localization.Translate(Resources.UiText.CommandIssuedVi(), Resources.UiText.CommandIssuedEn()));
                    needsAttention = true;
                }
                // The text for active faults is chosen in this order: no data, none matched,
                // partly matched, all matched. Example: 3 active faults with data, 1 matched and 2
                // unmatched give the "2-3 … 1" form. When all 3 match, the all-matched form is
                // used and needsAttention is set. Without data, the no-data text is used whatever
                // the match counts are.
                if (activeCount > 0)
                {
                    if (!hasData)
                        parts.Add(Localization.Translate(activeCount + Resources.UiText.NoDataSuffixVi(), activeCount + Resources.UiText.NoDataSuffixEn()));
                    else if (matchedCount == 0)
                        parts.Add(Localization.Translate(Resources.UiText.ActivePrefixVi() + activeCount + Resources.UiText.ActiveSuffixVi(), Resources.UiText.ActivePrefixEn() + activeCount + Resources.UiText.NoneMatchedSuffixEn()));
                    else if (unmatchedCount > 0)
                        parts.Add(Localization.Translate(
                            Resources.UiText.ActivePrefixVi() + unmatchedCount + "-" + activeCount + Resources.UiText.MatchedSeparatorVi() + matchedCount,
                            Resources.UiText.ActivePrefixEn() + unmatchedCount + Resources.UiText.OfSeparatorEn() + activeCount + Resources.UiText.MatchedSeparatorEn() + matchedCount + Resources.UiText.MatchedSuffixEn()));
                    else
                    {
                        parts.Add(Localization.Translate(
                            Resources.UiText.AllMatchedPrefixVi() + activeCount + Resources.UiText.ActiveSuffixVi() + (byDatalogger ? Resources.UiText.ByDataloggerVi() : ""),
                            activeCount + Resources.UiText.AllMatchedSuffixEn() + (byDatalogger ? Resources.UiText.ByDataloggerEn() : "")));
                        needsAttention = true;
                    }
                }
                if (pendingOnlyCount > 0) parts.Add(Localization.Translate(pendingOnlyCount + Resources.UiText.PendingOnlySuffixVi(), pendingOnlyCount + Resources.UiText.PendingOnlySuffixEn()));
                // Faults in the list are counted by number. The keyed dictionary only adds a
                // message without a count, and only when the list has no fault for this address.
                if (listCount > 0) parts.Add(Localization.Translate(listCount + Resources.UiText.ListedSuffixVi(), listCount + Resources.UiText.ListedSuffixEn()));
                else if (keyedCount > 0) parts.Add(Localization.Translate(Resources.UiText.KeyedOnlyVi(), Resources.UiText.KeyedOnlyEn()));
                if (storedCount > 0) parts.Add(Localization.Translate(storedCount + Resources.UiText.StoredSuffixVi(), storedCount + Resources.UiText.StoredSuffixEn()));
                // Example with data: list 2, matched 1, pending-only 1, stored 0 give 4; unmatched
                // active faults are left out. Without data, all active faults count instead.
                // keyedCount is never added to the total.
                totalFaults += listCount + (hasData ? matchedCount + pendingOnlyCount : activeCount) + storedCount;
                // An address with nothing to report still gets a line, so every listed address
                // shows a status.
                if (parts.Count == 0) parts.Add(Localization.Translate("OK, có tổ hợp", Resources.UiText.AddressOkEn()));
                // The raw command text is added in brackets after the parts whenever the address
                // has one, whether or not a stop was found in it.
                lines.Add("Địa chỉ " + address.ToString(Resources.UiText.AddressFormat()) + ": " + string.Join(", ", parts.ToArray()) + (command != null ? " [DM13=" + command + "]" : ""));
            }
            var extraLines = new List<string>();
            // Commands for addresses with no report line are joined with ", " and added after the
            // " | "-joined lines.
            foreach (var entry in commandsByAddress)
                if (!addresses.Contains(entry.Key)) extraLines.Add("Địa chỉ " + entry.Key.ToString(Resources.UiText.AddressFormat()) + ", " + entry.Value);
            string result = string.Join(" | ", lines.ToArray());
            if (extraLines.Count > 0) result = result + (result.Length > 0 ? " | " : "") + string.Join(", ", extraLines.ToArray());
            // The all-OK text appears only when there are no fault addresses and no commands at
            // all.
            if (result.Length == 0) result = Localization.Translate("Tất cả OK: có tổ hợp", Resources.UiText.AllAddressesOkEn());
            return result;
        }

        public static string BuildSummary(
            Dictionary<string, FaultCode> faultsByKey, List<FaultCode> faultList,
            Dictionary<int, string> commandsByAddress, IList<int> countsByAddress, out int totalFaults, out bool needsAttention)
        {
            // Active, pending, data-address and stored collections are passed as null. hasData is
            // therefore false and those counts are zero, so only the list, the keyed dictionary
            // and the commands affect the result.
            return BuildReport(faultsByKey, faultList, null, null, null, null, commandsByAddress, countsByAddress, out totalFaults, out needsAttention);
        }
    }

    /// <summary>
    /// Description stays set until Reset or until a later non-blank decode replaces it. pending
    /// holds at most one open request for each channel and address pair.
    /// </summary>
    internal sealed class DiagnosticTextReader
    {
        public string Description { get; private set; }

        public void Reset()
        {
            // Clearing the pending requests as well stops a reply that arrives after Reset from
            // being paired with a request made before it.
            Description = null;
            pending.Clear();
        }

        /// <summary>
        /// The token is matched without regard to case. A match counts only when the character
        /// before it and the character ten positions after its start are not letters or digits. A
        /// rejected match moves the search on to that end position.
        /// </summary>
        public static bool ContainsStandaloneToken(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            string token = Resources.UiText.CalibrationToken();
            int start = 0, found;
            while (start < text.Length && (found = text.IndexOf(token, start, StringComparison.OrdinalIgnoreCase)) >= 0)
            {
                int end = found + 10;
                if ((found == 0 || !char.IsLetterOrDigit(text[found - 1])) && (end == text.Length || !char.IsLetterOrDigit(text[end])))
                    return true;
                start = end;
            }
            return false;
        }

        // Lưu/Cập nhật mô tả (chỉ ghi khi mô tả mới KHÔNG rỗng)
        public void SetDescription(string description)
        {
            // A null or whitespace-only value keeps the earlier Description; any other value is
            // stored trimmed.
            if (!string.IsNullOrWhiteSpace(description))
                Description = description.Trim();
        }

        /// <summary>
        /// Only a field of exactly 50 bytes is accepted. Trailing 0x00, 0xFF and space bytes are
        /// removed, and any remaining byte outside 32–126 fails the decode. Example: 12 printable
        /// bytes followed by 38 zero bytes give the 12-character string.
        /// </summary>
        internal static bool TryDecodeAsciiText(byte[] data, int offset, int length, out string text)
        {
            text = null;
            // Comparing offset with data.Length - length avoids the overflow that offset + length
            // could cause for large values.
            if (data == null || offset < 0 || length != 50 || offset > data.Length - length) return false;
            int end = length;
            while (end > 0 && (data[offset + end - 1] == 0 || data[offset + end - 1] == 0xFF || data[offset + end - 1] == 0x20)) end--;
            for (int index = 0; index < end; index++)
            {
                byte value = data[offset + index];
                if (value < 32 || value > 126) return false;
            }
            if (end == 0) return false;
            text = Encoding.ASCII.GetString(data, offset, end).Trim();
            return text.Length > 0;
        }

        /// <summary>
        /// Every frame needs at least 7 bytes and 0x81 as its first byte. A frame from address
        /// 249–253 to address 0 is a request, and a frame from address 0 to 249–253 is a reply.
        /// Both use the key channel*256 + address; for example, channel 1 and address 249 give 505.
        /// </summary>
        public void ProcessFrame(int sourceAddress, int destinationAddress, int channel, double timestamp, byte[] data, int offset, int length)
        {
            if (data == null || offset < 0 || length < 7 || offset > data.Length - length || data[offset] != 0x81) return;
            if (destinationAddress == 0 && sourceAddress >= 249 && sourceAddress <= 253)
            {
                int requestKey = channel * 256 + sourceAddress;
                // The old entry is removed before the pattern check, so any new request frame from
                // that address drops the earlier one, even a frame that is not stored.
                pending.Remove(requestKey);
                if (length != 12 || data[offset + 1] != 0 || data[offset + 3] != 0 ||
                    data[offset + 4] != 0x01 || data[offset + 5] != 0x10 || data[offset + 7] != 0x01)
                    return;
                // Description is true only when bytes 8–11 are 00 00 21 A6. Otherwise the reply is
                // still matched and removed, but its text is not decoded.
                pending[requestKey] = new PendingFrame
                {
                    Timestamp = timestamp,
                    Stream = data[offset + 2],
                    Sequence = data[offset + 6],
                    Description = data[offset + 8] == 0x00 && data[offset + 9] == 0x00 && data[offset + 10] == 0x21 && data[offset + 11] == 0xA6
                };
                return;
            }
            if (sourceAddress != 0 || destinationAddress < 249 || destinationAddress > 253) return;
            int replyKey = channel * 256 + destinationAddress;
            PendingFrame request;
            if (!pending.TryGetValue(replyKey, out request)) return;
            // A reply stamped before its request, or more than 3000 timestamp units after it,
            // closes the request without decoding anything.
            if (timestamp < request.Timestamp || timestamp - request.Timestamp > 3000) { pending.Remove(replyKey); return; }
            // The stream is compared on its low five bits and the sequence byte must match
            // exactly. On a mismatch the request stays open for a later reply.
            if ((data[offset + 2] & 0x1F) != (request.Stream & 0x1F) || data[offset + 6] != request.Sequence) return;
            pending.Remove(replyKey);
            // The request is already removed at this point. TryDecodeAsciiText requires length - 7
            // to be 50, so only a 57-byte reply can set Description.
            if (!request.Description || length <= 7 || (data[offset + 1] != 0 && data[offset + 1] != 1) ||
                data[offset + 4] != 0x01 || data[offset + 5] != 0x01) return;
            string text;
            if (TryDecodeAsciiText(data, offset + 7, length - 7, out text))
                this.SetDescription(text);
        }

        /// <summary>
        /// Returns one of three messages: token found, text present without the token, or no text
        /// at all.
        /// </summary>
        public static string GetStatusMessage(string text)
        {
            if (ContainsStandaloneToken(text)) return "Gói TP (Transport Protocol, giao thức truyền tín hiệu) đã được ECU phát đi";
            if (!string.IsNullOrWhiteSpace(text)) return "Có gói TP (Transport Protocol, giao thức truyền tín hiệu) nhưng chưa thấy mã nhận dạng calibration";
            return "Không thấy gói TP (Transport Protocol, giao thức truyền tín hiệu) phản hồi mã nhận dạng calibration";
        }

        private readonly Dictionary<int, PendingFrame> pending = new Dictionary<int, PendingFrame>();

        /// <summary>
        /// Records what a stored request needs for matching: its time, its stream and sequence
        /// bytes, and whether it asked for the text field.
        /// </summary>
        private sealed class PendingFrame
        {
            public double Timestamp;
            public byte Stream;
            public byte Sequence;
            public bool Description;
        }
    }
}
