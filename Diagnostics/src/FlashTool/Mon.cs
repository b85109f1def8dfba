using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace FlashTool {
	// Một bản ghi mã lỗi đọc từ thiết bị.
	internal class DeviceRecord {
		public int Source, Count = -1;
		public string Hang = Resources.UiText.Empty2(), Code = Resources.UiText.Empty2(), Description = Resources.UiText.Empty2();
		public byte ByteOne, ByteTwo, ByteThree, Status;
		public bool LegacyMx;
	}

	// Định dạng và phân tích bản ghi mã lỗi.
	internal static class RecordFormatter {
		public const int BaseCode = 0xDA00;

		/// <summary>
		/// A null hang is compared as Empty2(). oS() gives 0x2C only for index 0. abP(), abz() and
		/// abY() give 0x09 for any index. Anything else gives null.
		/// </summary>
		public static byte? GetSpecialCode(string hang, int index) { string ca = hang ?? Resources.UiText.Empty2(); return ca == Resources.UiText.oS() ? (index == 0 ? (byte?)0x2C : (byte?)null) : (ca == Resources.UiText.abP() ? (byte?)0x09 : (ca == Resources.UiText.abz() || ca == Resources.UiText.abY() ? (byte?)0x09 : (byte?)null)); }

		// Với một số hãng: mã số từ 3 byte; còn lại theo FormatCode.
		public static string FormatAddress(string hang, byte first, byte second, byte third) => (hang == Resources.UiText.abz() || hang == Resources.UiText.abY()) ? Resources.UiText.afV() + ((first << 16) | (second << 8) | third).ToString(CultureInfo.InvariantCulture) : FormatCode(first, second, third);

		// Ghép mã hiển thị từ 3 byte: chữ cái theo 2 bit cao, rồi các chữ số.
		public static string FormatCode(byte first, byte second, byte third) => Resources.UiText.afv()[first >> 6] + ((first >> 4) & 0x3).ToString(CultureInfo.InvariantCulture) + (first & 0xF).ToString(Resources.UiText.afW()) + second.ToString(Resources.UiText.ie()) + Resources.UiText.Be() + third.ToString(Resources.UiText.ie());

		// Phản hồi 59 02: từ byte thứ 4, mỗi mã lỗi 3 byte + 1 byte trạng thái.
		public static List<DeviceRecord> ParseRecords(byte[] duLieu, int ma, string hang) {
			List<DeviceRecord> danh = new List<DeviceRecord>();
			// Needs at least 3 bytes starting 59 02. Byte 2 is not read, and records start at
			// index 3.
			if (duLieu == null || duLieu.Length < 3 || duLieu[0] != 0x59 || duLieu[1] != 0x02) return danh;
			// Only whole 4-byte records are read, so a 9-byte reply yields one record and drops
			// two bytes. For hang abz() or abY(), bytes 01 02 03 give the number 66051. Otherwise
			// FormatCode picks a letter from afv() by the top two bits, so first byte 0x93 gives
			// letter index 2, then digits 1 and 3.
			for (int ec = 3; ec + 3 < duLieu.Length; ec += 4) { DeviceRecord dtc = new DeviceRecord { Source = ma, Hang = hang ?? Resources.UiText.Empty2(), ByteOne = duLieu[ec], ByteTwo = duLieu[ec + 1], ByteThree = duLieu[ec + 2], Status = duLieu[ec + 3] }; dtc.Code = FormatAddress(dtc.Hang, dtc.ByteOne, dtc.ByteTwo, dtc.ByteThree); dtc.Description = LevelCatalog.DescribeCategory(dtc.Hang, dtc.Code); danh.Add(dtc); }
			return danh;
		}

		// Mô tả các bit trạng thái của mã lỗi.
		public static string DescribeFlags(byte flags) { List<string> ab = new List<string>(); if ((flags & 0x01) != 0) ab.Add(Localization.Translate(Resources.UiText.afw(), Resources.UiText.afX())); if ((flags & 0x08) != 0) ab.Add(Localization.Translate(Resources.UiText.afx(), Resources.UiText.afY())); if ((flags & 0x04) != 0) ab.Add(Localization.Translate(Resources.UiText.afy(), Resources.UiText.afZ())); if ((flags & 0x80) != 0) ab.Add(Localization.Translate(Resources.UiText.afz(), Resources.UiText.aGA())); if (ab.Count == 0 && (flags & 0x20) != 0) ab.Add(Localization.Translate(Resources.UiText.aGa(), Resources.UiText.aGB())); return Resources.UiText.FA() + flags.ToString(Resources.UiText.ie()) + (ab.Count > 0 ? Resources.UiText.aL() + string.Join(Resources.UiText.nb(), ab.ToArray()) : Resources.UiText.Empty2()); }

		/// <summary>
		/// Tests bit 0 only, the first bit DescribeFlags reports.
		/// </summary>
		public static bool IsFlagSet(byte flags) => (flags & 0x01) != 0;

		// Mã phản hồi âm thường gặp.
		public static string DescribeType(byte code) { switch (code) { case 0x10: return Resources.UiText.aGb(); case 0x11: return Resources.UiText.aGC(); case 0x12: return Resources.UiText.aGc(); case 0x13: return Resources.UiText.aGD(); case 0x14: return Resources.UiText.aGd(); case 0x21: return Resources.UiText.aGE(); case 0x22: return Resources.UiText.aGe(); case 0x24: return Resources.UiText.aGF(); case 0x31: return Resources.UiText.aGf(); case 0x33: return Resources.UiText.aGG(); case 0x78: return Resources.UiText.aGg(); case 0x7E: return Resources.UiText.aGH(); case 0x7F: return Resources.UiText.aGh(); default: return Resources.UiText.aGI() + code.ToString(Resources.UiText.ie()); } }

		// Khung đơn 8 byte: byte đầu là độ dài, tối đa 7 byte dữ liệu.
		public static byte[] BuildPacket(params byte[] duLieu) { byte[] kq = new byte[8]; kq[0] = (byte)duLieu.Length; System.Buffer.BlockCopy(duLieu, 0, kq, 1, Math.Min(7, duLieu.Length)); return kq; }

		// Khung điều khiển luồng mặc định.
		public static byte[] CreateEmptyPacket() => new byte[] { 0x30, 0, 0, 0, 0, 0, 0, 0 };

		// Chuỗi hóa các byte đầu, kèm tổng độ dài nếu bị cắt.
		public static string FormatBytes(byte[] data, int limit) { if (data == null) return Resources.UiText.Empty2(); StringBuilder kq = new StringBuilder(); for (int ca = 0; ca < data.Length && ca < limit; ca++) { if (ca > 0) kq.Append(' '); kq.Append(data[ca].ToString(Resources.UiText.ie())); } if (data.Length > limit) kq.Append(Resources.UiText.aGi() + data.Length.ToString() + Resources.UiText.aGJ()); return kq.ToString(); }
	}
}
