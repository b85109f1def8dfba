/*
 * Decodes device data packets. ParseFrames walks a run of id/data pairs, picks each data size from
 * the id's range and passes every pair to a callback. TryReadValue turns those bytes into
 * little-endian numbers, and the Pid table supplies the scale and offset for known ids.
 * ChunkAssembler keeps partial state per source until every numbered piece of a packet has
 * arrived. The remaining helpers convert codes to slot indexes and back, and look up display
 * names, including a group-label table that is built once under a lock from the SID_NHOM strings.
 */
using System;
using System.Collections.Generic;

namespace FlashTool {
	// Giải mã gói dữ liệu: bảng tham số, quét cặp [mã][dữ liệu], ghép gói nhiều đoạn, tên nhóm.
	internal static class PacketCodec {
		public const byte MID_MINH = 0xAC;

		// Bảng tham số thường gặp. Giá trị thật = raw * hệ số + offset.
		public readonly static Dictionary<int, ParameterDefinition> Pid = BuildParameterTable();
		/// <summary>
		/// F1 with offset BU_F gives raw*5/9 - 160/9, which is (raw - 32)*5/9, so raw 212 becomes
		/// 100. F025 is F1 divided by 4 for quarter-step raws, so raw 848 gives 4240/36 - 640/36 =
		/// 100.
		/// </summary>
		private const double F1 = 5d/9d, F025 = 5d/36d, BU_F = -160d/9d; // chuyển đổi °F -> °C

		private static Dictionary<int, ParameterDefinition> BuildParameterTable() {
			ParameterDefinition[] rows = new[] {
				new ParameterDefinition( 84, Resources.UiText.qd(),   false, 0.805, 0, Resources.UiText.qE(), 0, 160),
				new ParameterDefinition( 86, Resources.UiText.qe(),   false, 0.805, 0, Resources.UiText.qE(), 0, 160),
				new ParameterDefinition( 91, Resources.UiText.QI(),   false, 0.4, 0, Resources.UiText.an(), 0, 100),
				new ParameterDefinition( 92, Resources.UiText.Qi(),   false, 0.5, 0, Resources.UiText.an(), 0, 125),
				new ParameterDefinition( 96, Resources.UiText.qt(),   false, 0.5, 0, Resources.UiText.an(), 0, 100),
				new ParameterDefinition( 98, Resources.UiText.QR(),   false, 0.5, 0, Resources.UiText.an(), 0, 100),
				new ParameterDefinition(100, Resources.UiText.Qr(),   false, 3.45, 0, Resources.UiText.QQ(), 0, 1000),
				new ParameterDefinition(101, Resources.UiText.QS(),   true,  0.862, 0, Resources.UiText.QQ(), -30, 30),
				new ParameterDefinition(102, Resources.UiText.QU(),   false, 0.862, 0, Resources.UiText.QQ(), 0, 500),
				new ParameterDefinition(103, Resources.UiText.qF(),   false, 500, 0, Resources.UiText.Qg(), 0, 300000),
				new ParameterDefinition(105, Resources.UiText.Qu(),   false, F1, BU_F, Resources.UiText.Qm(), -40, 200),
				new ParameterDefinition(106, Resources.UiText.QV(),   false, 1.724, 0, Resources.UiText.QQ(), 0, 500),
				new ParameterDefinition(108, Resources.UiText.QX(),   false, 0.431, 0, Resources.UiText.QQ(), 60, 110),
				new ParameterDefinition(110, Resources.UiText.QM(),   false, F1, BU_F, Resources.UiText.Qm(), -40, 150),
				new ParameterDefinition(111, Resources.UiText.QT(),   false, 0.5, 0, Resources.UiText.an(), 0, 100),
				new ParameterDefinition(168, Resources.UiText.QZ(),   false, 0.05, 0, Resources.UiText.Qy(), 0, 32),
				new ParameterDefinition(171, Resources.UiText.Qx(),   true,  F025, BU_F, Resources.UiText.Qm(), -50, 70),
				new ParameterDefinition(173, Resources.UiText.QW(),   true,  F025, BU_F, Resources.UiText.Qm(), -40, 1000),
				new ParameterDefinition(174, Resources.UiText.QN(),   true,  F025, BU_F, Resources.UiText.Qm(), -40, 150),
				new ParameterDefinition(175, Resources.UiText.Qn(),   true,  F025, BU_F, Resources.UiText.Qm(), -40, 180),
				new ParameterDefinition(183, Resources.UiText.qB(), false, 0.0591408, 0, Resources.UiText.qb(), 0, 300),
				new ParameterDefinition(184, Resources.UiText.qC(),    false, 0.00166072, 0, Resources.UiText.qc(), 0, 100),
				new ParameterDefinition(185, Resources.UiText.NC(),    false, 0.00166072, 0, Resources.UiText.qc(), 0, 100),
				new ParameterDefinition(190, Resources.UiText.Ni(),  false, 0.25, 0, Resources.UiText.Qg(), 0, 3200),      // tốc độ động cơ
				new ParameterDefinition(235, Resources.UiText.qQ(), false, 0.05, 0, Resources.UiText.qn(), 0, 200000),
				new ParameterDefinition(236, Resources.UiText.qp(), false, 0.473, 0, Resources.UiText.qo(), 0, 3000000),
				new ParameterDefinition(245, Resources.UiText.NB(), false, 0.161, 0, Resources.UiText.qR(), 0, 10000000),
				new ParameterDefinition(247, Resources.UiText.Na(), false, 0.05, 0, Resources.UiText.qn(), 0, 200000),
				new ParameterDefinition(250, Resources.UiText.qO(), false, 0.473, 0, Resources.UiText.qo(), 0, 3000000)
			};
			Dictionary<int, ParameterDefinition> table = new Dictionary<int, ParameterDefinition>();
			// Indexer assignment rather than Add, so a repeated id would silently keep the later
			// row instead of throwing during type initialization.
			foreach (ParameterDefinition row in rows) table[row.Pid] = row;
			return table;
		}

		/// <summary>
		/// offset is an absolute position in data, not relative to the scanned range, so handlers
		/// must index data[offset + k].
		/// </summary>
		public delegate void FrameCallback(int id, byte[] data, int offset, int length); // handler nhận (mã, byte dữ liệu, vị trí, độ dài)

		// Quét chuỗi cặp [mã][dữ liệu] và gửi từng cặp cho hàm xử lý.
		public static void ParseFrames(byte[] data, int offset, int length, FrameCallback handler) {
			// pos counts from offset, and only length bounds the scan; data.Length is never
			// checked.
			int pos = 0;
			while (pos < length) {
				int id = data[offset + pos]; pos++;
				if (id == 0xFE) {           // phần còn lại giao nguyên cho hàm xử lý
					if (pos < length) {
						// A throwing handler is ignored here, so one bad pair cannot abort
						// decoding of the packet.
						try { handler(0xFE, data, offset + pos, length - pos); } catch {}
					}
					// Scanning ends at 0xFE even when no bytes follow it.
					return;
				}
				if (id == 0xFF) {  // đánh dấu mở rộng: mã = 256 + byte kế tiếp
					// For example, FF 05 yields id 261. A trailing lone FF ends the scan.
					if (pos >= length) return;
					id = 256 + data[offset + pos]; pos++;
				}
				// Extended ids are sized by their low byte, so id 261 (low byte 5) carries one
				// data byte, the same as id 5.
				int low = id & 0xFF;
				int size; // độ dài dữ liệu theo dải mã
				// Ranges: 0–127 take one byte, 128–191 take two, and 192–253 are preceded by their
				// own length byte. Low byte 254 or 255 is only reachable through an extended id
				// such as FF FE, and it stops the scan. Example: 5A 10 BE 20 03 gives id 90 with
				// one byte, then id 190 with two.
				if (low <= 127) size = 1;
				else if (low <= 191) size = 2;
				else if (low <= 253) {
					// A missing length byte ends the scan.
					if (pos >= length) return;
					size = data[offset + pos]; pos++;
				} else return;
				// A truncated pair ends the scan quietly; pairs already delivered stay delivered.
				if (pos + size > length) return;
				try { handler(id, data, offset + pos, size); } catch {}
				pos += size;
			}
		}

		// Đọc số nguyên little-endian; trả false nếu bỏ qua (FF đầy hoặc sai kích thước).
		public static bool TryReadValue(byte[] data, int offset, int size, bool isSigned, out double value) {
			// value is 0 on every false return.
			value = 0;
			if (size < 1 || size > 4) return false;
			ulong raw = 0; bool allFf = true;
			for (int i = 0; i < size; i++) {
				// Little-endian: bytes 20 03 give 0x0320 = 800.
				raw |= ((ulong)data[offset + i]) << (8 * i);
				if (data[offset + i] != 0xFF) allFf = false;
			}
			// The check covers the whole field, so FF FF is skipped but FF 7F is decoded.
			if (allFf) return false; // toàn FF = tín hiệu bỏ qua
			if (isSigned) {
				long signedValue = (long)raw;
				int bits = 8 * size;
				// Two's-complement extension: for size 2, raw 0xFFFE has bit 15 set, so 65534 -
				// 65536 = -2.
				if (((long)raw & (1L << (bits - 1))) != 0) signedValue -= (1L << bits);
				value = signedValue;
			} else value = raw;
			return true;
		}

		// Xếp ba cặp 2 bit thấp vào một byte, hai bit cao luôn bật.
		public static int PackSlotBits(int bits) {
			// Only the low six bits count. Example: bits 38 splits into pairs 2, 1, 2, which
			// become 0xC0 | 0x20 | 0x04 | 0x02 = 0xE6. The lowest pair lands in bits 4–5.
			int first = bits & 0x3;
			int second = (bits >> 2) & 0x3;
			int third = (bits >> 4) & 0x3;
			return 0xC0 | (first << 4) | (second << 2) | third;
		}

		public class FieldEntry {
			/// <summary>
			/// Filled by ParseFieldEntries. Values of 256 and above use the same extended
			/// convention as IsExtended.
			/// </summary>
			public int SlotNumber;
			public bool IsSidEntry;
			public bool IsCounter;
			public int SubType;
			public int RepeatCount = -1; // -1 = không kèm
		}

		// Quét từng mục 2 byte, kèm 1 byte số lần khi bit 7 của byte thứ hai bật.
		public static List<FieldEntry> ParseFieldEntries(byte[] data, int offset, int length) {
			List<FieldEntry> entries = new List<FieldEntry>();
			int pos = 0;
			// Requires both bytes of an entry; a lone trailing byte is ignored.
			while (pos + 1 < length) {
				int number = data[offset + pos];
				int flags = data[offset + pos + 1];
				pos += 2;
				// Flags byte: bit 4 marks an SID entry, bit 6 a counter, and the low nibble is the
				// subtype.
				FieldEntry entry = new FieldEntry { SlotNumber = number, IsSidEntry = (flags & 0x10) != 0, IsCounter = (flags & 0x40) != 0, SubType = flags & 0x0F };
				// With bit 5 clear on a non-SID entry, the number moves into the extended range,
				// so bytes 05 00 give slot 261.
				if ((flags & 0x20) == 0 && !entry.IsSidEntry) entry.SlotNumber += 256;
				if ((flags & 0x80) != 0) { // có kèm số lần xuất hiện
					// If the count byte is missing, the entry is dropped, because the loop breaks
					// before adding it.
					if (pos >= length) break;
					entry.RepeatCount = data[offset + pos]; pos++;
				}
				// Only a final slot number of 0 is skipped. A raw 0 that was shifted to 256 is
				// kept.
				if (entry.SlotNumber != 0) entries.Add(entry);
			}
			return entries;
		}

		// Tốc độ động cơ (mã 190, nấc 0.25) từ khung bỏ byte đầu; -1 nếu không có.
		public static double ExtractScaledValue(byte[] data, int offset, int length) {
			// One byte is skipped, so at least one more byte is needed for any pair.
			if (length < 2) return -1;
			double result = -1;
			// The lambda writes into result. If id 190 appears more than once, the last readable
			// one wins, and an all-FF value leaves -1.
			ParseFrames(data, offset + 1, length - 1, (id, buffer, pos, size) => {
				double raw;
				// Id 190 sits in the two-byte range, so size is always 2 here; extended id 446
				// does not match.
				if (id == 190 && size >= 2 && TryReadValue(buffer, pos, 2, false, out raw)) result = raw * 0.25;
			});
			return result;
		}

		// Ghép các đoạn của một gói nhiều phần; trả gói đủ khi đã nhận hết các đoạn.
		public class ChunkAssembler {
			/// <summary>
			/// Keyed by source, so each source can have only one packet in progress at a time.
			/// </summary>
			private readonly Dictionary<int, ChunkState> _dang = new Dictionary<int, ChunkState>();

			/// <summary>
			/// PidGoc is the packet id being assembled, DoanCuoi the last piece index, Tong the
			/// total byte count from piece 0, and Doan holds the pieces by index.
			/// </summary>
			private class ChunkState {
				public int PidGoc;
				public int DoanCuoi = -1;
				public int Tong = -1;
				public Dictionary<int, byte[]> Doan = new Dictionary<int, byte[]>();
			}

			/// <summary>
			/// Piece layout: id byte, then a header whose high nibble is the last index and low
			/// nibble this piece's index; piece 0 also carries a total-length byte. Returns null,
			/// with pid -1, until the packet is complete.
			/// </summary>
			public byte[] ReassembleChunk(int source, byte[] data, int offset, int length, out int pid) {
				pid = -1;
				if (length < 3) return null;
				int pidGoc = data[offset];
				byte header = data[offset + 1];
				int lastIndex = (header >> 4) & 0xF;
				int index = header & 0xF;
				ChunkState state;
				// A piece with a different id from the same source discards the earlier partial
				// packet.
				if (!_dang.TryGetValue(source, out state) || state.PidGoc != pidGoc) {
					state = new ChunkState { PidGoc = pidGoc };
					_dang[source] = state;
				}
				// Each piece overwrites the last index, so the latest header decides how many
				// pieces are expected.
				state.DoanCuoi = lastIndex;
				int start = offset + 2;
				int remaining = length - 2;
				if (index == 0) {
					if (remaining < 1) return null;
					state.Tong = data[start];
					start++;
					remaining--;
				}
				byte[] part = new byte[Math.Max(0, remaining)];
				Array.Copy(data, start, part, 0, part.Length);
				// A repeated index replaces the earlier piece.
				state.Doan[index] = part;
				// Pieces indexed above lastIndex still count here, so a gap is caught by the loop
				// below, which returns null.
				if (state.Doan.Count < lastIndex + 1) return null;
				List<byte> all = new List<byte>();
				for (int i = 0; i <= lastIndex; i++) {
					byte[] chunk;
					if (!state.Doan.TryGetValue(i, out chunk)) return null;
					all.AddRange(chunk);
				}
				// State is removed only on success; incomplete packets stay until replaced.
				_dang.Remove(source);
				pid = pidGoc;
				byte[] result = all.ToArray();
				// Trims only, never pads. Example: last index 2 with three 4-byte pieces and total
				// 10 gives 12 bytes cut to 10. Without piece 0, or when total is 0, nothing is
				// trimmed.
				if (state.Tong > 0 && result.Length > state.Tong) Array.Resize(ref result, state.Tong);
				return result;
			}
		}

		/// <summary>
		/// Seven codes map to small fixed indexes, seven more share index 249, and the rest become
		/// 256 + code. ToWireId reverses only the seven single codes, so 154 maps to 249 and back
		/// to -1, while 300 round-trips through 556.
		/// </summary>
		public static int ToSlotIndex(int code) {
			switch (code) {
				case 128: return 0;
				case 175: return 1;
				case 129: return 2;
				case 130: return 3;
				case 136: return 11;
				case 173: return 15;
				case 140: return 23;
				case 154: case 155: case 156: case 157: case 172: case 180: case 182: return 249;
				default: return 256 + code;
			}
		}

		public static bool IsExtended(int index) => index >= 256;

		/// <summary>
		/// Returns -1 for indexes below 256.
		/// </summary>
		public static int GetExtendedIndex(int index) => index < 256 ? -1 : index - 256;

		// Đổi chỉ số về mã gốc; -1 nếu không có.
		public static int ToWireId(int index) {
			// Extended indexes return to their code by subtracting 256.
			if (index >= 256) return index - 256;
			switch (index) {
				case 0: return 128;
				case 1: return 175;
				case 2: return 129;
				case 3: return 130;
				case 11: return 136;
				case 15: return 173;
				case 23: return 140;
				default: return -1;
			}
		}

		/// <summary>
		/// The two ranges use different resource prefixes, and only the small range is formatted
		/// with the shared format string.
		/// </summary>
		public static string DescribeSlot(int index) {
			if (index < 256) return Resources.UiText.FA() + index.ToString(Resources.UiText.ie());
			return Resources.UiText.aAs() + (index - 256).ToString();
		}

		/// <summary>
		/// Codes 137–139 share one name. Unlisted codes fall back to a prefix plus the decimal
		/// code.
		/// </summary>
		public static string GetSlotName(int code) {
			switch (code) {
				case 128: return Resources.UiText.aEw();
				case 129: return Resources.UiText.aEX();
				case 130: return Resources.UiText.aEx();
				case 131: return Resources.UiText.aEY();
				case 132: return Resources.UiText.aEy();
				case 136: return Resources.UiText.aEZ();
				case 137: case 138: case 139: return Resources.UiText.aEz();
				case 140: return Resources.UiText.aeA();
				case 141: return Resources.UiText.aea();
				case 142: return Resources.UiText.aeB();
				case 143: return Resources.UiText.aeb();
				case 144: return Resources.UiText.aeC();
				case 146: return Resources.UiText.aec();
				case 150: return Resources.UiText.aeD();
				case 158: return Resources.UiText.aed();
				case 162: return Resources.UiText.aeE();
				case 163: return Resources.UiText.aee();
				case 165: return Resources.UiText.aeF();
				case 170: return Resources.UiText.aef();
				case 171: return Resources.UiText.aeG();
				case 172: return Resources.UiText.aeg();
				case 173: return Resources.UiText.aeH();
				case 174: return Resources.UiText.aeh();
				case 175: return Resources.UiText.aeI();
				case 176: return Resources.UiText.aei();
				case 178: return Resources.UiText.aeJ();
				case 179: return Resources.UiText.aej();
				case 181: return Resources.UiText.aeK();
				case 183: return Resources.UiText.aek();
				default: return Resources.UiText.aAs() + code.ToString();
			}
		}

		/// <summary>
		/// Returns null for ids not in the Pid table.
		/// </summary>
		public static string GetParameterName(int pid) => Pid.TryGetValue(pid, out ParameterDefinition definition) ? definition.Name : null;

		// Tên nhóm: bảng dựng sẵn trước, rồi bảng SID_NHOM.
		public static string GetGroupLabel(int pid, int sid) => GetFixedGroupLabel(pid, sid) ?? LookupSidTable(pid, sid);

		/// <summary>
		/// Each entry is "codes|n=name|n=name…". The codes part is comma-separated, and one token,
		/// matched against a resource string, means key -1: the table shared by all ids.
		/// </summary>
		private static readonly string[] SID_NHOM = new[] {
			Resources.UiText.afL(), Resources.UiText.afl(), Resources.UiText.afM(), Resources.UiText.afm(), Resources.UiText.afN(), Resources.UiText.afn(), Resources.UiText.afO(), Resources.UiText.afo(), Resources.UiText.afP(), Resources.UiText.afp(), Resources.UiText.afQ(), Resources.UiText.afq(), Resources.UiText.afR(), Resources.UiText.afr(), Resources.UiText.afS(), Resources.UiText.afs(), Resources.UiText.afT(), Resources.UiText.aft(), Resources.UiText.afU(), Resources.UiText.afu()
		};
		private static readonly object _khoaSid = new object();
		/// <summary>
		/// Stays null until the first lookup through GetGroupLabel misses the fixed labels.
		/// </summary>
		private static Dictionary<int, Dictionary<int, string>> _sidNhom;

		private static string LookupSidTable(int pid, int sid) {
			// The outer check skips the lock once the table exists. _sidNhom is assigned only
			// after the whole table is built, so readers never see a half-filled table.
			if (_sidNhom == null) lock (_khoaSid) if (_sidNhom == null) {
				Dictionary<int, Dictionary<int, string>> thuc = new Dictionary<int, Dictionary<int, string>>();
				foreach (string chuoi in SID_NHOM) {
					string[] manh = chuoi.Split('|');
					Dictionary<int, string> tai_bo = new Dictionary<int, string>();
					// Pairs without '=', with an empty key or with a non-numeric key are skipped.
					for (int i = 1; i < manh.Length; i++) {
						int doi = manh[i].IndexOf('=');
						int ma;
						if (doi > 0 && int.TryParse(manh[i].Substring(0, doi), out ma)) tai_bo[ma] = manh[i].Substring(doi + 1);
					}
					foreach (string code in manh[0].Split(',')) {
						// Any code other than the shared token goes through int.Parse, so a
						// non-numeric code throws during the build.
						int loai = code == Resources.UiText.aaf() ? -1 : int.Parse(code);
						// An id listed in several strings gets their pairs merged, and later
						// strings override earlier ones.
						if (thuc.TryGetValue(loai, out Dictionary<int, string> sdo)) {
							foreach (KeyValuePair<int, string> kv in tai_bo) sdo[kv.Key] = kv.Value;
						} else thuc[loai] = new Dictionary<int, string>(tai_bo);
					}
				}
				_sidNhom = thuc;
			}
			// For SID 151 and above, the shared table is checked before the per-id table.
			if (sid >= 151 && _sidNhom.TryGetValue(-1, out Dictionary<int, string> chung) && chung.TryGetValue(sid, out string ten0)) return ten0;
			// Looked up by the raw id, not by its slot index.
			if (_sidNhom.TryGetValue(pid, out Dictionary<int, string> tren) && tren.TryGetValue(sid, out string ten)) return ten;
			return null;
		}

		private static string GetFixedGroupLabel(int pid, int sid) {
			// From GetGroupLabel, SIDs 151–155 are always answered here, so the shared table is
			// never consulted for them.
			if (sid >= 151 && sid <= 155) return Resources.UiText.aeL() + (sid - 150); // chung cho mọi loại
			// Any SID of 207 or more is decided here; unmatched values return null so that
			// LookupSidTable is tried next.
			if (sid >= 207) {
				switch (sid) {
					case 207: return Resources.UiText.ael();
					case 208: return Resources.UiText.aeM();
					case 209: return Resources.UiText.aem();
					case 210: return Resources.UiText.aeN();
					case 211: return Resources.UiText.aen();
					case 212: return Resources.UiText.aeO();
					case 214: return Resources.UiText.aeo();
					case 216: return Resources.UiText.aeP();
					case 217: return Resources.UiText.aep();
					case 218: return Resources.UiText.aeQ();
					case 219: return Resources.UiText.aeq();
					case 221: return Resources.UiText.aeR();
					case 222: return Resources.UiText.aer();
					case 224: return Resources.UiText.aeS();
					case 226: return Resources.UiText.aes();
					case 227: return Resources.UiText.aeT();
					case 230: return Resources.UiText.aet();
					case 231: return Resources.UiText.aeU();
					case 232: return Resources.UiText.aeu();
					case 233: return Resources.UiText.aeV();
					case 237: return Resources.UiText.aev();
					case 238: return Resources.UiText.aeW();
					case 239: return Resources.UiText.aew();
					case 240: return Resources.UiText.aeX();
					case 242: return Resources.UiText.aex();
					case 243: return Resources.UiText.aeY();
					case 244: return Resources.UiText.aey();
					case 245: return Resources.UiText.aeZ();
					case 246: return Resources.UiText.aez();
					case 247: return Resources.UiText.aFA();
					case 248: return Resources.UiText.aFa();
					case 249: return Resources.UiText.aFB();
					case 250: return Resources.UiText.aFb();
					case 251: return Resources.UiText.aFC();
					case 252: return Resources.UiText.aFc();
					case 253: return Resources.UiText.aFD();
					case 254: return Resources.UiText.aFd();
					default: return null;
				}
			}
			// Below SID 207, only ids 128, 175 and 129 (slots 0, 1, 2) get fixed labels.
			int loai = ToSlotIndex(pid);
			if (loai != 0 && loai != 1 && loai != 2) return null;
			// These three ranges continue one series: 1–16 are 1–16, 47–50 become 17–20, and 72–75
			// become 21–24.
			if (sid >= 1 && sid <= 16) return Resources.UiText.aFE() + sid.ToString();
			if (sid >= 47 && sid <= 50) return Resources.UiText.aFE() + (sid - 30).ToString();
			if (sid >= 72 && sid <= 75) return Resources.UiText.aFE() + (sid - 51).ToString();
			// 90–113 become 1–24 and 129–144 become 1–16, each with its own suffix.
			if (sid >= 90 && sid <= 113) return Resources.UiText.aFe() + (sid - 89).ToString() + Resources.UiText.aFF();
			if (sid >= 129 && sid <= 144) return Resources.UiText.aFe() + (sid - 128).ToString() + Resources.UiText.aFf();
			switch (sid) {
				case 17: return Resources.UiText.aFG();
				case 18: return Resources.UiText.aFg();
				case 19: return Resources.UiText.aFH();
				case 20: return Resources.UiText.aFh();
				case 21: return Resources.UiText.aFI();
				case 22: return Resources.UiText.aFi();
				case 23: return Resources.UiText.aFJ();
				case 24: return Resources.UiText.aFj();
				case 25: return Resources.UiText.aFK();
				case 26: return Resources.UiText.aFk();
				case 27: return Resources.UiText.aFL();
				case 28: return Resources.UiText.aFl();
				case 29: return Resources.UiText.aFM();
				case 30: return Resources.UiText.aFm();
				case 31: return Resources.UiText.aFN();
				case 32: return Resources.UiText.aFn();
				case 33: return Resources.UiText.aFO();
				case 34: return Resources.UiText.aFo();
				case 35: return Resources.UiText.aFP();
				case 36: return Resources.UiText.aFp();
				case 37: return Resources.UiText.aFQ();
				case 38: return Resources.UiText.aFq();
				case 39: return Resources.UiText.aFR();
				case 40: return Resources.UiText.aFr();
				case 41: return Resources.UiText.aFS();
				case 42: return Resources.UiText.aFs();
				case 51: return Resources.UiText.aFT();
				case 52: return Resources.UiText.aFt();
				case 53: return Resources.UiText.aFU();
				case 54: return Resources.UiText.aFu();
				case 55: return Resources.UiText.aFV();
				case 56: return Resources.UiText.aFv();
				case 57: return Resources.UiText.aFW();
				case 58: return Resources.UiText.aFw();
				case 59: return Resources.UiText.aFX();
				case 60: return Resources.UiText.aFx();
				case 64: return Resources.UiText.aFY();
				case 70: return Resources.UiText.aFy();
				case 71: return Resources.UiText.aFZ();
				case 76: return Resources.UiText.aFz();
				case 77: return Resources.UiText.afA();
				case 78: return Resources.UiText.afa();
				case 79: return Resources.UiText.afB();
				case 80: return Resources.UiText.afb();
				case 81: return Resources.UiText.afC();
				case 82: return Resources.UiText.afc();
				case 83: return Resources.UiText.afD();
				case 84: return Resources.UiText.afd();
				case 87: return Resources.UiText.afE();
				case 88: return Resources.UiText.afe();
				case 89: return Resources.UiText.afF();
				case 114: return Resources.UiText.aff();
				case 115: return Resources.UiText.afG();
				case 116: return Resources.UiText.afg();
				case 117: return Resources.UiText.afH();
				case 118: return Resources.UiText.afh();
				case 119: return Resources.UiText.afI();
				case 120: return Resources.UiText.afi();
				case 125: return Resources.UiText.afJ();
				case 126: return Resources.UiText.afj();
				case 127: return Resources.UiText.afK();
				case 128: return Resources.UiText.afk();
				default: return null;
			}
		}
	}
}
