/*
 * Builds, once per process, a table from coded character set identifiers (CCSIDs) to .NET encoding
 * names, and resolves CCSIDs to System.Text.Encoding objects. The static constructor fills a
 * name-to-CCSID dictionary that holds many aliases per CCSID. It then inverts that dictionary,
 * picking for each CCSID a name that Encoding.GetEncoding accepts, with the code-pages provider
 * registered, whenever one exists. After that, the inverted table is only read: ValidateCcsid
 * checks membership, and GetEncodingFromCcsId looks up the name and builds the encoding, returning
 * null for an unmapped CCSID. Channel.CreateContainer with a CCSID argument relies on that null to
 * reject the CCSID, and Channel also uses DefaultContainerCcsid for string containers and when
 * writing a channel whose CCSID is still zero.
 */
using System.Collections.Generic;

namespace IBM.CTG {
	
	/// <summary>
	/// This class is used to map CCSIDs to .NET encodings.
	/// </summary>
	internal static class CcsidMappings {

		/// <summary>
		/// Inverse table holding one name per CCSID, filled only by the static constructor. Its key
		/// set is exactly the set of distinct values in encToCcsid, so a CCSID that no entry
		/// produces, such as 838 (see IBM-838 below), is unsupported.
		/// </summary>
		private static Dictionary<int, string> ccsidToEnc = new();
		/// <summary>
		/// Many-to-one table from name to CCSID. Keys use the default case-sensitive comparison, so
		/// "WINDOWS-31j" and "WINDOWS-31J" would be two keys. Add throws on a repeated key, and
		/// because that happens in the static constructor, the whole type would then fail to
		/// initialize.
		/// </summary>
		private static Dictionary<string, int> encToCcsid = new();

		/// <summary> 1208 indicates UTF-8  </summary>
		public const int DefaultContainerCcsid = 1208;

		// Be careful adding new values into this map. Values map on, but we want to map
		// back the other direction with the best mapping.
		// e.g. Both US-ASCII and 437 -> 437, but 437 -> US-ASCII, not vice-versa.
		static CcsidMappings() {
			// The runtime runs this constructor once, before any member is first used, so both
			// tables are complete before any lookup reads them.
			Trace.Entry(typeof(CcsidMappings), 6400, "static CcsidMappings"); // Internal method, no parms

			// Encoding name to CCSID value, sourced from Java but including additions & duplicates
			encToCcsid.Add("BIG5", 950);
			encToCcsid.Add("BIG5-HKSCS", 1375);
			encToCcsid.Add("CESU-8", 9400);
			encToCcsid.Add("EUC-CN", 1383);
			encToCcsid.Add("EUC-JP", 954);
			encToCcsid.Add("EUC-KR", 970);
			encToCcsid.Add("EUC-TW", 964);
			encToCcsid.Add("GB18030", 5488);
			encToCcsid.Add("GB2312", 1383);
			encToCcsid.Add("GBK", 1386);
			encToCcsid.Add("HP-ROMAN8", 1051);
			encToCcsid.Add("IBM00858", 858);
			encToCcsid.Add("IBM01140", 1140);
			encToCcsid.Add("IBM01141", 1141);
			encToCcsid.Add("IBM01142", 1142);
			encToCcsid.Add("IBM01143", 1143);
			encToCcsid.Add("IBM01144", 1144);
			encToCcsid.Add("IBM01145", 1145);
			encToCcsid.Add("IBM01146", 1146);
			encToCcsid.Add("IBM01147", 1147);
			encToCcsid.Add("IBM01148", 1148);
			encToCcsid.Add("IBM01149", 1149);
			// Spellings with and without the hyphen, and the X- and CP forms further down, all
			// point at the same CCSID. They matter only as candidates when the inverse table picks
			// one name per CCSID.
			encToCcsid.Add("IBM037", 37);
			encToCcsid.Add("IBM-037", 37);
			encToCcsid.Add("IBM-1006", 1006);
			encToCcsid.Add("IBM-1025", 1025);
			encToCcsid.Add("IBM1026", 1026);
			encToCcsid.Add("IBM-1026", 1026);
			encToCcsid.Add("IBM-1027", 1027);
			encToCcsid.Add("IBM-1041", 1041);
			encToCcsid.Add("IBM-1043", 1043);
			encToCcsid.Add("IBM-1046", 1046);
			encToCcsid.Add("IBM-1046S", 1046);
			encToCcsid.Add("IBM01047", 1047);
			encToCcsid.Add("IBM-1047", 1047);
			encToCcsid.Add("IBM-1088", 1088);
			encToCcsid.Add("IBM-1097", 1097);
			encToCcsid.Add("IBM-1098", 1098);
			encToCcsid.Add("IBM-1112", 1112);
			encToCcsid.Add("IBM-1114", 1114);
			encToCcsid.Add("IBM-1115", 1115);
			encToCcsid.Add("IBM-1122", 1122);
			encToCcsid.Add("IBM-1123", 1123);
			encToCcsid.Add("IBM-1124", 1124);
			encToCcsid.Add("IBM-1140", 1140);
			encToCcsid.Add("IBM-1141", 1141);
			encToCcsid.Add("IBM-1142", 1142);
			encToCcsid.Add("IBM-1143", 1143);
			encToCcsid.Add("IBM-1144", 1144);
			encToCcsid.Add("IBM-1145", 1145);
			encToCcsid.Add("IBM-1146", 1146);
			encToCcsid.Add("IBM-1147", 1147);
			encToCcsid.Add("IBM-1148", 1148);
			encToCcsid.Add("IBM-1149", 1149);
			encToCcsid.Add("IBM-1351", 1351);
			encToCcsid.Add("IBM-1362", 1362);
			encToCcsid.Add("IBM-1363", 1363);
			encToCcsid.Add("IBM-1363C", 1363);
			encToCcsid.Add("IBM-1364", 1364);
			encToCcsid.Add("IBM-1370", 1370);
			encToCcsid.Add("IBM-1371", 1371);
			encToCcsid.Add("IBM-1380", 1380);
			encToCcsid.Add("IBM-1381", 1381);
			encToCcsid.Add("IBM-1382", 1382);
			encToCcsid.Add("IBM-1383", 1383);
			encToCcsid.Add("IBM-1385", 1385);
			encToCcsid.Add("IBM-1386", 1386);
			encToCcsid.Add("IBM-1388", 1388);
			encToCcsid.Add("IBM-1390", 1390);
			encToCcsid.Add("IBM-1399", 1399);
			encToCcsid.Add("IBM273", 273);
			encToCcsid.Add("IBM-273", 273);
			encToCcsid.Add("IBM277", 277);
			encToCcsid.Add("IBM-277", 277);
			encToCcsid.Add("IBM278", 278);
			encToCcsid.Add("IBM-278", 278);
			encToCcsid.Add("IBM280", 280);
			encToCcsid.Add("IBM-280", 280);
			encToCcsid.Add("IBM284", 284);
			encToCcsid.Add("IBM-284", 284);
			encToCcsid.Add("IBM285", 285);
			encToCcsid.Add("IBM-285", 285);
			encToCcsid.Add("IBM-290", 290);
			encToCcsid.Add("IBM297", 297);
			encToCcsid.Add("IBM-297", 297);
			encToCcsid.Add("IBM-300", 300);
			encToCcsid.Add("IBM-301", 301);
			encToCcsid.Add("IBM-33722", 33722);
			encToCcsid.Add("IBM-33722C", 33722);
			encToCcsid.Add("IBM420", 420);
			encToCcsid.Add("IBM-420", 420);
			encToCcsid.Add("IBM-420S", 420);
			encToCcsid.Add("IBM424", 424);
			encToCcsid.Add("IBM-424", 424);
			encToCcsid.Add("IBM437", 437);
			encToCcsid.Add("IBM-437", 437);
			encToCcsid.Add("IBM500", 500);
			encToCcsid.Add("IBM-500", 500);
			encToCcsid.Add("IBM-720", 720);
			encToCcsid.Add("IBM-737", 737);
			encToCcsid.Add("IBM775", 775);
			encToCcsid.Add("IBM-775", 775);
			encToCcsid.Add("IBM-808", 808);
			encToCcsid.Add("IBM-833", 833);
			encToCcsid.Add("IBM-834", 834);
			encToCcsid.Add("IBM-835", 835);
			encToCcsid.Add("IBM-836", 836);
			encToCcsid.Add("IBM-837", 837);
			// IBM-838 and CP838 both map to 9030, so no entry has the value 838:
			// ValidateCcsid(838) returns false while ValidateCcsid(9030) returns true.
			encToCcsid.Add("IBM-838", 9030);
			encToCcsid.Add("IBM850", 850);
			encToCcsid.Add("IBM-850", 850);
			encToCcsid.Add("IBM852", 852);
			encToCcsid.Add("IBM-852", 852);
			encToCcsid.Add("IBM855", 855);
			encToCcsid.Add("IBM-855", 855);
			encToCcsid.Add("IBM-856", 856);
			encToCcsid.Add("IBM857", 857);
			encToCcsid.Add("IBM-857", 857);
			encToCcsid.Add("IBM-858", 858);
			encToCcsid.Add("IBM-859", 859);
			encToCcsid.Add("IBM860", 860);
			encToCcsid.Add("IBM-860", 860);
			encToCcsid.Add("IBM861", 861);
			encToCcsid.Add("IBM-861", 861);
			encToCcsid.Add("IBM862", 862);
			encToCcsid.Add("IBM-862", 862);
			encToCcsid.Add("IBM863", 863);
			encToCcsid.Add("IBM-863", 863);
			encToCcsid.Add("IBM864", 864);
			encToCcsid.Add("IBM-864", 864);
			encToCcsid.Add("IBM-864S", 864);
			encToCcsid.Add("IBM865", 865);
			encToCcsid.Add("IBM-865", 865);
			encToCcsid.Add("IBM866", 866);
			encToCcsid.Add("IBM-866", 866);
			encToCcsid.Add("IBM-867", 867);
			encToCcsid.Add("IBM868", 868);
			encToCcsid.Add("IBM-868", 868);
			encToCcsid.Add("IBM869", 869);
			encToCcsid.Add("IBM-869", 869);
			encToCcsid.Add("IBM870", 870);
			encToCcsid.Add("IBM-870", 870);
			encToCcsid.Add("IBM871", 871);
			encToCcsid.Add("IBM-871", 871);
			// The same pattern holds for 874: IBM-874 and CP874 give 9066, and only X-IBM874
			// further down produces a key of 874 in the inverse table.
			encToCcsid.Add("IBM-874", 9066);
			encToCcsid.Add("IBM-875", 875);
			encToCcsid.Add("IBM-897", 897);
			encToCcsid.Add("IBM918", 918);
			encToCcsid.Add("IBM-918", 918);
			encToCcsid.Add("IBM-921", 921);
			encToCcsid.Add("IBM-922", 922);
			encToCcsid.Add("IBM-924", 924);
			encToCcsid.Add("IBM-927", 927);
			encToCcsid.Add("IBM-930", 930);
			encToCcsid.Add("IBM-932", 932);
			encToCcsid.Add("IBM-933", 933);
			encToCcsid.Add("IBM-935", 935);
			encToCcsid.Add("IBM-937", 937);
			encToCcsid.Add("IBM-939", 939);
			encToCcsid.Add("IBM-942", 942);
			encToCcsid.Add("IBM-942C", 942);
			encToCcsid.Add("IBM-943", 943);
			encToCcsid.Add("IBM-943C", 943);
			encToCcsid.Add("IBM-947", 947);
			encToCcsid.Add("IBM-948", 948);
			encToCcsid.Add("IBM-949", 949);
			encToCcsid.Add("IBM-949C", 949);
			encToCcsid.Add("IBM-950", 950);
			encToCcsid.Add("IBM-951", 951);
			encToCcsid.Add("IBM-954", 954);
			encToCcsid.Add("IBM-954C", 954);
			encToCcsid.Add("IBM-964", 964);
			encToCcsid.Add("IBM-971", 971);
			encToCcsid.Add("ISO-2022-JP", 5054);
			encToCcsid.Add("ISO-2022-KR", 25546);
			encToCcsid.Add("ISO-8859-1", 819);
			encToCcsid.Add("ISO-8859-15", 923);
			encToCcsid.Add("ISO-8859-2", 912);
			encToCcsid.Add("ISO-8859-5", 915);
			encToCcsid.Add("ISO-8859-6", 1089);
			encToCcsid.Add("ISO-8859-7", 813);
			encToCcsid.Add("ISO-8859-8", 916);
			encToCcsid.Add("ISO-8859-9", 920);
			// The three JIS names share 5050, and the inverse table keeps one of them by the rule
			// in the loop below.
			encToCcsid.Add("JIS0201", 5050);
			encToCcsid.Add("JIS0208", 5050);
			encToCcsid.Add("JIS0212", 5050);
			encToCcsid.Add("SHIFT_JIS", 943);
			encToCcsid.Add("US-ASCII", 437);
			encToCcsid.Add("UTF-16", 1204);
			encToCcsid.Add("UTF-16BE", 1200);
			encToCcsid.Add("UTF-16LE", 1202);
			encToCcsid.Add("UTF-32", 1236);
			encToCcsid.Add("UTF-32BE", 1232);
			encToCcsid.Add("UTF-32LE", 1234);
			// These entries are tied to the constant, so changing DefaultContainerCcsid moves
			// UTF-8, UTF-8J and UTF8 with it. The default container CCSID then resolves to
			// whichever of these names the loop keeps.
			encToCcsid.Add("UTF-8", DefaultContainerCcsid);
			encToCcsid.Add("UTF-8J", DefaultContainerCcsid);
			// The WINDOWS- names map to values from 5346 to 5354, not to the page number in the
			// name; the CP125x names below give the same values.
			encToCcsid.Add("WINDOWS-1250", 5346);
			encToCcsid.Add("WINDOWS-1251", 5347);
			encToCcsid.Add("WINDOWS-1252", 5348);
			encToCcsid.Add("WINDOWS-1253", 5349);
			encToCcsid.Add("WINDOWS-1254", 5350);
			encToCcsid.Add("WINDOWS-1255", 5351);
			encToCcsid.Add("WINDOWS-1256", 5352);
			encToCcsid.Add("WINDOWS-1256S", 5352);
			encToCcsid.Add("WINDOWS-1257", 5353);
			encToCcsid.Add("WINDOWS-1258", 5354);
			encToCcsid.Add("WINDOWS-31j", 943);
			encToCcsid.Add("WINDOWS-932", 943);
			encToCcsid.Add("WINDOWS-936", 1386);
			// CCSID 1363 collects IBM-1363, IBM-1363C, WINDOWS-949, MS949 and KS_C_5601-1987, and
			// the loop keeps one of them.
			encToCcsid.Add("WINDOWS-949", 1363);
			encToCcsid.Add("X-IBM1006", 1006);
			encToCcsid.Add("X-IBM1025", 1025);
			encToCcsid.Add("X-IBM1046", 1046);
			encToCcsid.Add("X-IBM1097", 1097);
			encToCcsid.Add("X-IBM1098", 1098);
			encToCcsid.Add("X-IBM1112", 1112);
			encToCcsid.Add("X-IBM1122", 1122);
			encToCcsid.Add("X-IBM1123", 1123);
			encToCcsid.Add("X-IBM1124", 1124);
			encToCcsid.Add("X-IBM1381", 1381);
			encToCcsid.Add("X-IBM1383", 1383);
			encToCcsid.Add("X-IBM737", 737);
			encToCcsid.Add("X-IBM834", 834);
			encToCcsid.Add("X-IBM856", 856);
			encToCcsid.Add("X-IBM874", 874);
			encToCcsid.Add("X-IBM875", 875);
			encToCcsid.Add("X-IBM921", 921);
			encToCcsid.Add("X-IBM922", 922);
			encToCcsid.Add("X-IBM930", 930);
			encToCcsid.Add("X-IBM933", 933);
			encToCcsid.Add("X-IBM935", 935);
			encToCcsid.Add("X-IBM937", 937);
			encToCcsid.Add("X-IBM939", 939);
			encToCcsid.Add("X-IBM942", 942);
			encToCcsid.Add("X-IBM942C", 942);
			encToCcsid.Add("X-IBM943", 943);
			encToCcsid.Add("X-IBM943C", 943);
			encToCcsid.Add("X-IBM948", 948);
			encToCcsid.Add("X-IBM949", 949);
			encToCcsid.Add("X-IBM949C", 949);
			encToCcsid.Add("X-IBM950", 950);
			encToCcsid.Add("X-IBM964", 964);
			encToCcsid.Add("X-IBM970", 970);
			// CP1252 sits here rather than in the CP1250 to CP1258 run below, which skips it;
			// adding it there as well would be a duplicate key.
			encToCcsid.Add("CP1252", 5348);
			encToCcsid.Add("ISO8859_1", 819);
			encToCcsid.Add("UTF8", DefaultContainerCcsid);
			// ASCII, US-ASCII, IBM437, IBM-437 and CP437 all give 437. Which one the inverse table
			// keeps is decided by the loop's rule, not by this list alone.
			encToCcsid.Add("ASCII", 437);
			encToCcsid.Add("CP037", 37);
			encToCcsid.Add("CP273", 273);
			encToCcsid.Add("CP277", 277);
			encToCcsid.Add("CP278", 278);
			encToCcsid.Add("CP280", 280);
			encToCcsid.Add("CP284", 284);
			encToCcsid.Add("CP285", 285);
			encToCcsid.Add("CP297", 297);
			encToCcsid.Add("CP420", 420);
			encToCcsid.Add("CP424", 424);
			encToCcsid.Add("CP437", 437);
			encToCcsid.Add("CP500", 500);
			encToCcsid.Add("CP838", 9030);
			encToCcsid.Add("CP850", 850);
			encToCcsid.Add("CP852", 852);
			encToCcsid.Add("CP855", 855);
			encToCcsid.Add("CP856", 856);
			encToCcsid.Add("CP857", 857);
			encToCcsid.Add("CP858", 858);
			encToCcsid.Add("CP862", 862);
			encToCcsid.Add("CP864", 864);
			encToCcsid.Add("CP865", 865);
			encToCcsid.Add("CP866", 866);
			encToCcsid.Add("CP868", 868);
			encToCcsid.Add("CP869", 869);
			encToCcsid.Add("CP870", 870);
			encToCcsid.Add("CP871", 871);
			encToCcsid.Add("CP874", 9066);
			encToCcsid.Add("CP875", 875);
			encToCcsid.Add("CP918", 918);
			encToCcsid.Add("CP921", 921);
			encToCcsid.Add("CP922", 922);
			encToCcsid.Add("CP923", 923);
			encToCcsid.Add("CP930", 930);
			encToCcsid.Add("CP933", 933);
			encToCcsid.Add("CP935", 935);
			encToCcsid.Add("CP937", 937);
			encToCcsid.Add("CP939", 939);
			encToCcsid.Add("CP942", 942);
			encToCcsid.Add("CP942C", 942);
			encToCcsid.Add("CP943", 943);
			encToCcsid.Add("CP943C", 943);
			encToCcsid.Add("CP948", 948);
			encToCcsid.Add("CP949", 949);
			encToCcsid.Add("CP949C", 949);
			encToCcsid.Add("CP950", 950);
			encToCcsid.Add("CP964", 964);
			encToCcsid.Add("CP970", 970);
			encToCcsid.Add("CP1006", 1006);
			encToCcsid.Add("CP1025", 1025);
			encToCcsid.Add("CP1026", 1026);
			encToCcsid.Add("CP1097", 1097);
			encToCcsid.Add("CP1098", 1098);
			encToCcsid.Add("CP1112", 1112);
			encToCcsid.Add("CP1122", 1122);
			encToCcsid.Add("CP1123", 1123);
			encToCcsid.Add("CP1124", 1124);
			encToCcsid.Add("CP1140", 1140);
			encToCcsid.Add("CP1141", 1141);
			encToCcsid.Add("CP1142", 1142);
			encToCcsid.Add("CP1143", 1143);
			encToCcsid.Add("CP1144", 1144);
			encToCcsid.Add("CP1145", 1145);
			encToCcsid.Add("CP1146", 1146);
			encToCcsid.Add("CP1147", 1147);
			encToCcsid.Add("CP1148", 1148);
			encToCcsid.Add("CP1149", 1149);
			encToCcsid.Add("CP1250", 5346);
			encToCcsid.Add("CP1251", 5347);
			encToCcsid.Add("CP1253", 5349);
			encToCcsid.Add("CP1254", 5350);
			encToCcsid.Add("CP1255", 5351);
			encToCcsid.Add("CP1256", 5352);
			encToCcsid.Add("CP1257", 5353);
			encToCcsid.Add("CP1258", 5354);
			encToCcsid.Add("CP1381", 1381);
			encToCcsid.Add("CP1383", 1383);
			encToCcsid.Add("ISO8859_2", 912);
			encToCcsid.Add("ISO8859_5", 915);
			encToCcsid.Add("ISO8859_6", 1089);
			encToCcsid.Add("ISO8859_7", 813);
			encToCcsid.Add("ISO8859_8", 916);
			encToCcsid.Add("ISO8859_9", 920);
			encToCcsid.Add("ISO8859_15_FDIS", 923);
			encToCcsid.Add("MS932", 943);
			encToCcsid.Add("MS936", 1386);
			encToCcsid.Add("MS949", 1363);
			// .NET's name for the Korean Windows code page, which no name above reaches.
			encToCcsid.Add("KS_C_5601-1987", 1363);

			// Build the inverted dictionary
			System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
			// The code-pages provider is registered just above so that IsKnownEncoding also
			// accepts names outside .NET's built-in set while this loop runs. Without it, fewer
			// names would count as known and different names could be kept.
			foreach (var mapping in encToCcsid) {
				// The first name enumerated for a CCSID is kept, unless .NET does not know it and a
				// later alias it knows comes along: 943 maps back to SHIFT_JIS, not IBM-943. A CCSID
				// that no known name reaches keeps its first name.
				if (!ccsidToEnc.ContainsKey(mapping.Value)) {
					// The first name seen for a CCSID becomes its candidate.
					ccsidToEnc.Add(mapping.Value, mapping.Key);
				} else if (!IsKnownEncoding(ccsidToEnc[mapping.Value]) && IsKnownEncoding(mapping.Key)) {
					// An unusable candidate is replaced by a usable alias. Once a usable name is
					// held, later aliases never replace it; for 1383, a held name that GetEncoding
					// accepts stays even if later names such as IBM-1383 or CP1383 are also
					// accepted.
					ccsidToEnc[mapping.Value] = mapping.Key;
				}
			}

			Trace.Exit(typeof(CcsidMappings), 6401, "static CcsidMappings"); // Internal method, no return val
		}

		/// <summary>
		/// Whether Encoding.GetEncoding, with the code-page provider registered, knows the name.
		/// </summary>
		private static bool IsKnownEncoding(string name) {
			// This builds and discards an encoding purely as a test. The loop may call it twice
			// for each repeated CCSID, so the cost grows with the number of aliases.
			try {
				System.Text.Encoding.GetEncoding(name);
				return true;
			} catch (System.ArgumentException) {
				// GetEncoding reports an unknown name as ArgumentException; any other exception
				// type is not caught and would escape the static constructor.
				return false;
			}
		}

		/// <summary>
		/// Checks whether the given CCSID is supported
		/// </summary>
		public static bool ValidateCcsid(int ccsid) {
			// True means some name is mapped for the CCSID. Because GetEncoding is not called, it
			// does not show whether that name can be turned into an encoding.
			return ccsidToEnc.ContainsKey(ccsid);
		}

		/// <summary>
		/// Given a CCSID, return an Encoding. Null if not supported.
		/// </summary>
		public static System.Text.Encoding GetEncodingFromCcsId(int ccsid) {
			Trace.Entry(typeof(CcsidMappings), 6402, "GetEncodingFromCcsId", ccsid);

			// The null-forgiving initializers silence nullable warnings; encoding really stays
			// null when no mapping exists, and that null becomes the return value.
			string encodingString = null!;
			System.Text.Encoding encoding = null!;

			// The provider is registered again before GetEncoding, so resolution runs under the
			// same provider setup the constructor used to judge names.
			System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);

			// A miss leaves encoding null, and Channel.CreateContainer turns that null into a
			// NotSupportedException for its caller.
			if (!ccsidToEnc.TryGetValue(ccsid, out encodingString)) {
				Trace.Line(typeof(CcsidMappings), 6404, "No mapping found"); // Parm is probably obvious from context
			} else {
				Trace.Line(typeof(CcsidMappings), 6405, "Mapped CCSID {0} to encoding {1}", ccsid, encodingString);
				// If the loop kept a name GetEncoding does not know, because none of that CCSID's
				// names was known, this call throws ArgumentException instead of returning null.
				encoding = System.Text.Encoding.GetEncoding(encodingString);
			}
			Trace.Exit(typeof(CcsidMappings), 6403, "GetEncodingFromCcsId", encoding);
			// Returns null for any CCSID absent from the table, for example 838 or 0.
			return encoding;
		}

	}

}
