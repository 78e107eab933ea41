/*
 * Converts text to bytes in code page 1256 with Arabic put into left-to-right visual order and
 * replaced by pre-shaped forms. GetBytes(string) splits the text into lines and encodes each one.
 * GetBytesForLine then reverses runs of bytes at or above 128 and maps each byte, or each matching
 * two-byte pair found in ArabicLigatures, to a form taken from ArabicChars. Both tables are static
 * and shared by every encoder instance. All other Encoding members pass straight to code page 1256
 * with no reordering or shaping.
 */
namespace PosVisualTools {

using System;
using System.Collections;
using System.Text;

public class ArabicEncoder: Encoding {
	
	private static ArabicChars arabicChars = new ArabicChars();
	private static ArabicLigatures arabicLigatures = new ArabicLigatures();
	/// <summary>
	/// Set lazily by GetBytes(string) and then reused; GetBytesForLine reads it, so it must only
	/// run after that setup.
	/// </summary>
	private static Encoding encoding = null;
	
	/// <summary>
	/// These overrides give counts and bytes for plain unshaped text, so their lengths can differ
	/// from GetBytes(string), where a ligature pair becomes one byte and a lone carriage return
	/// becomes two.
	/// </summary>
	public override int GetMaxCharCount(int byteCount) {
		return Encoding.GetEncoding(1256).GetMaxCharCount(byteCount);
	}
	public override int GetMaxByteCount(int charCount) {
		return Encoding.GetEncoding(1256).GetMaxByteCount(charCount);
	}
	public override int GetChars(byte[] bytes, int byteIndex, int byteCount, char[] chars, int charIndex) {
		return Encoding.GetEncoding(1256).GetChars(bytes, byteIndex, byteCount, chars, charIndex);
	}
	public override int GetCharCount(byte[] bytes, int index, int count) {
		return Encoding.GetEncoding(1256).GetCharCount(bytes, index, count);
	}
	public override int GetByteCount(char[] chars, int index, int count) {
		return Encoding.GetEncoding(1256).GetByteCount(chars, index, count);
	}
	public override int GetBytes(char[] chars, int charIndex, int charCount, byte[] bytes, int byteIndex) {
		return Encoding.GetEncoding(1256).GetBytes(chars, charIndex, charCount, bytes, byteIndex);
	}
	
	public override int CodePage {
		get { return Encoding.GetEncoding(1256).CodePage; }
	}
	public override string EncodingName {
	    get { return "Verifone-POS-1256"; }
	}
	
	/// <summary>
	/// Null or empty input returns an empty array. Each line is shaped on its own, so reordering
	/// never moves bytes across a line break.
	/// </summary>
	public override byte[] GetBytes(string s) {
		// logic for the whole string
		byte[] arr = new byte[0];
		if (encoding == null) {
			try {
				encoding = Encoding.GetEncoding(1256);
			} catch {
			}
			if (encoding == null) {
				throw new Exception("Encoding.GetEncoding(1256) error.");
			}
		}
		byte[] tmp = null;
		while (s!=null && s.Length>0) {
			// logic for the current line
			byte[] lineArr = new byte[0];
			// Pos is the first CR or LF; the three branches handle no break, text before a break,
			// and a break at the very start.
			int Pos = s.IndexOfAny(new char[]{'\r','\n'});
			if (Pos < 0) { // no line endings found
				lineArr = GetBytesForLine(s);
				s = String.Empty;
			}
			else if (Pos > 0) { // line endings found
				lineArr = GetBytesForLine(s.Substring(0, Pos));
				// A '\r' ends the line together with a '\n' right after it, if there is one, and
				// the output is always 13, 10. A lone '\n' gives 10 only.
				if (s[Pos]=='\r') {
					tmp = new byte[lineArr.Length+2];
					tmp[lineArr.Length] = 13;
					tmp[lineArr.Length+1] = 10;
					s = s.Substring((Pos+1<s.Length && s[Pos+1]=='\n') ? Pos+2 : Pos+1);
				}
				else {
					tmp = new byte[lineArr.Length+1];
					tmp[lineArr.Length] = 10;
					s = s.Substring(Pos+1);
				}
				if (lineArr.Length>0) {
					Array.Copy(lineArr, 0, tmp, 0, lineArr.Length);
				}
				lineArr = tmp;
			}
			else { // line ending starts with s
				if (s[Pos]=='\r') {
					lineArr = new byte[2];
					lineArr[0] = 13;
					lineArr[1] = 10;
					s = s.Substring((Pos+1<s.Length && s[Pos+1]=='\n') ? Pos+2 : Pos+1);
				}
				else {
					lineArr = new byte[1];
					lineArr[0] = 10;
					s = s.Substring(Pos+1);
				}
			}
			// combine with global string
			if (lineArr.Length>0) {
				// Each line's bytes are appended by copying both arrays into a new one.
				if (arr.Length>0) {
					tmp = new byte[arr.Length+lineArr.Length];
					Array.Copy(arr, 0, tmp, 0, arr.Length);
					Array.Copy(lineArr, 0, tmp, arr.Length, lineArr.Length);
					arr = tmp;
				}
				else {
					arr = lineArr;
				}
			}
		}
		return arr;
	}
	/// <summary>
	/// Moves the run of trailing bytes at or below 32 to index pos, keeping their order, so a space
	/// after a right-to-left letter lands before it once the next letter is inserted at pos.
	/// Nothing moves if there is no such run or if the whole list is that run. For [A, sp] and pos
	/// 0 the result is [sp, A].
	/// </summary>
	private void SwapSpaces(ref ArrayList list, int pos) {
		int spaces = 0;
		for (int i = list.Count-1; i>=0; i--) {
			if ((byte)list[i]<=32) {
				spaces++;
			}
			else {
				break;
			}
		}
		if ((spaces > 0) && (spaces < list.Count)) {
			for (;spaces>0;spaces--) {
				list.Insert(pos, (byte)list[list.Count-1]);
				list.RemoveAt(list.Count-1);
			}
		}		
	}
	/// <summary>
	/// Works in two passes: it reorders one line's code-page bytes into visual order, then maps
	/// each byte or ligature pair to its contextual form. A line with no byte at or above 128 comes
	/// back exactly as encoded.
	/// </summary>
	private byte[] GetBytesForLine(string s) {
		
		byte[] arr = encoding.GetBytes(s);
		
		bool changed = false;
		bool reversed = false;
		int val_pos = 0;
		ArrayList list = new ArrayList();
		byte prevChar = 0;
		
		// val_pos is where the next right-to-left byte is inserted. reversed stays on from the
		// first high byte until an ASCII byte above 32 that is not a digit. Letters A, B, C give
		// [A], then [B, A], then [C, B, A]; with a leading x, val_pos starts at 1 and the result
		// is [x, C, B, A].
		foreach (byte val in arr) {
			if (val<=32) {
				list.Add(val);
			}
			else if (!reversed) {
				if (val<128) {
					list.Add(val);
				}
				else {
					changed = true;
					val_pos = list.Count;
					list.Add(val);
					reversed = true;
				}
			}
			else {
				if (val>=128) { // Arabic Alphabet
					SwapSpaces(ref list, val_pos);
					changed = true;
					// After a digit, val_pos points past the digit run, so it is reset to 0 to put
					// the letter in front of the digits.
					if (prevChar>=48 && prevChar<=57) { 
						val_pos = 0;
						SwapSpaces(ref list, val_pos);
					}
					list.Insert(val_pos, val);
				}
				else {
					// Digits keep their own left-to-right order: the first digit of a run goes to
					// index 0 and each later digit goes right after it. A, 1, 2, B gives [A], [1,
					// A], [1, 2, A], then [B, 1, 2, A].
					if (val>=48 && val<=57) { // numeric char
						if (prevChar<48 || prevChar>57) {
							val_pos = 0;
						}
						SwapSpaces(ref list, val_pos);
						list.Insert(val_pos, val);
						val_pos++;
					}
					else {
						// Any other printable ASCII byte is appended and ends the run, so later
						// letters start a new run at their own position.
						list.Add(val);
						reversed = false;
					}
				}
			}
			prevChar = val;
		}

		if (!changed) {
			return arr;
		}

		// copy source array
		arr = new byte[list.Count];
		for (int pos=0; pos<list.Count; pos++) {
			arr[pos] = (byte)list[pos];
		}

		ArrayList arrList = new ArrayList();
		
		bool chain = false;
		for (int pos = 0; pos < arr.Length; ) {
			ArabicChar ligature = null;
			// processing ligature two chars
			if (arabicLigatures.Count > 0 && pos+1 < arr.Length && arr[pos]>=128 && arr[pos+1] >= 128) {
				ushort ch = arr[pos];
				ch <<= 8;
				ch += arr[pos+1];
				for (byte j=0; j<arabicLigatures.Count; j++) {
					if (arabicLigatures[j].Ligature==ch) {
						ligature = arabicLigatures[j];
						pos += 2;
						break;
					}
				}
			}
			if (ligature == null) {
				ligature = arabicChars[arr[pos]];
				pos++;
			}
			
			// At the end of the line the next entry has all forms zero and counts as not chaining.
			// ASCII bytes and spaces count the same way, because their entries hold only an
			// isolated form.
			ArabicChar nextLigature = new ArabicChar(0);
			if (pos < arr.Length) {
				nextLigature = arabicChars[arr[pos]];
			}
			
			// chain tells whether the previous output joins this one. For bytes 200, 202 and 203,
			// which all have four forms, 200 starts unchained next to a chaining byte and gets its
			// final form 0xa9. 202 gets its medial form 0xca, and 203, at the end of the line,
			// gets its initial form 0xcb.
			if (chain) {
				// previous chained
				if ((nextLigature.Medial==0) && (nextLigature.Initial==0)) { 
					// next char is not chaining with previous
					if (ligature.Initial!=0) {
						arrList.Add(ligature.Initial);
					}
					else {
						arrList.Add(ligature.Isolated);
					}
					chain = false;
				}
				else { // next char is chaining with current
					// A byte with no medial form cannot join onward, so it closes the chain with
					// its initial or isolated form.
					if (ligature.Medial==0) {
						if (ligature.Initial!=0) {
							arrList.Add(ligature.Initial);
						}
						else {
							arrList.Add(ligature.Isolated);
						}
						chain = false;
					}
					else {
						arrList.Add(ligature.Medial);
						chain = true;
					}
				}
			}
			else { // preveous was not chained
				if ((nextLigature.Medial==0) && (nextLigature.Initial==0)) { 
					// next char is not chaining with previous
					arrList.Add(ligature.Isolated);
					chain = false;
				}
				else { // next char is chaining with current
					if (ligature.Final==0) {
						arrList.Add(ligature.Isolated);
						chain = false;
					}
					else {
						arrList.Add(ligature.Final);
						chain = true;
					}
				}
			}
		}
		
		arr = new byte[arrList.Count];
		for (int pos=arrList.Count-1; pos>=0; pos--) {
			arr[pos] = (byte)arrList[pos];
		}
		
		return arr;	
		
	}
	
}

/// <summary>
/// A zero form means the form does not exist, and GetBytesForLine then falls back to Initial or
/// Isolated. Only the five-argument constructor sets Ligature, the two-byte key searched in
/// ArabicLigatures.
/// </summary>
public class ArabicChar {
	public readonly ushort Ligature = 0;
	public readonly byte Isolated = 0;
	public readonly byte Initial = 0;
	public readonly byte Medial = 0;
	public readonly byte Final = 0;
	public ArabicChar(ushort ligature, byte isolated, byte initial, byte medial, byte final) {
		Ligature = ligature;
		Isolated = isolated;
		Initial = initial;
		Medial = medial;
		Final = final;
	}
	public ArabicChar(byte isolated, byte initial, byte medial, byte final) {
		Isolated = isolated;
		Initial = initial;
		Medial = medial;
		Final = final;
	}
	public ArabicChar(byte isolated, byte initial, byte medial) {
		Isolated = isolated;
		Initial = initial;
		Medial = medial;
	}
	public ArabicChar(byte isolated, byte initial) {
		Isolated = isolated;
		Initial = initial;
	}
	public ArabicChar(byte isolated) {
		Isolated = isolated;
	}
}

public class ArabicChars {
	protected ArrayList arabicChar = new ArrayList();
	public virtual int Count {
		get { return arabicChar.Count; }
	}
	public virtual ArabicChar this[byte index] {
		get {
			if (index<0 || index>=arabicChar.Count) { 
				return new ArabicChar(0x3f); // '?'
			}
			return (ArabicChar)arabicChar[index];
		}
	}
	/// <summary>
	/// Builds a 256-entry table indexed by code-page byte. Bytes below 128 map to themselves with
	/// an isolated form only, and the assignments below override chosen high bytes. Constructor
	/// arguments are in the order isolated, initial, medial, final.
	/// </summary>
	public ArabicChars() {
		// Verifone Arabic code page 1256, page.478
		arabicChar = new ArrayList();
		int j;
		for (j=0; j<128; j++) {
			arabicChar.Add(new ArabicChar((byte)j));
		}
		for (j=128; j<256; j++) {
			arabicChar.Add(new ArabicChar(0x3f)); // '?'
		}
		// Verifone Arabic code page 1256, page.479
		arabicChar[161] = new ArabicChar(0xac);
		arabicChar[193] = new ArabicChar(0xc1);
		arabicChar[194] = new ArabicChar(0xc2, 0x00,0x00, 0xa2);
		arabicChar[195] = new ArabicChar(0xc3, 0x00,0x00, 0xa7);
		arabicChar[196] = new ArabicChar(0xc4, 0x00,0x00, 0xc4);
		arabicChar[197] = new ArabicChar(0xc7, 0x00,0x00, 0xa8);
		arabicChar[198] = new ArabicChar(0xf5, 0xc6,0xc6, 0xf5);
		arabicChar[199] = new ArabicChar(0xc7, 0x00,0x00, 0xa8);
		arabicChar[200] = new ArabicChar(0xa9, 0xc8,0xc8, 0xa9);
		arabicChar[201] = new ArabicChar(0xc9, 0x00,0x00, 0xc9);
		arabicChar[202] = new ArabicChar(0xaa, 0xca,0xca, 0xaa);
		arabicChar[203] = new ArabicChar(0xab, 0xcb,0xcb, 0xab);
		arabicChar[204] = new ArabicChar(0xad, 0xcc,0xcc, 0xad);
		arabicChar[205] = new ArabicChar(0xae, 0xcd,0xcd, 0xae);
		arabicChar[206] = new ArabicChar(0xaf, 0xce,0xce, 0xaf);
		arabicChar[207] = new ArabicChar(0xcf, 0x00,0x00, 0xcf);
		arabicChar[208] = new ArabicChar(0xd0, 0x00,0x00, 0xd0);
		arabicChar[209] = new ArabicChar(0xd1, 0x00,0x00, 0xd1);
		arabicChar[210] = new ArabicChar(0xd2, 0x00,0x00, 0xd2);
		arabicChar[211] = new ArabicChar(0xbc, 0xd3,0xd3, 0xbc);
		arabicChar[212] = new ArabicChar(0xbd, 0xd4,0xd4, 0xbd);
		arabicChar[213] = new ArabicChar(0xbe, 0xd5,0xd5, 0xbe);
		arabicChar[214] = new ArabicChar(0xeb, 0xd6,0xd6, 0xeb);
		arabicChar[216] = new ArabicChar(0xd7, 0xd7,0xd7, 0xd7);
		arabicChar[217] = new ArabicChar(0xd8, 0xd8,0xd8, 0xd8);
		arabicChar[218] = new ArabicChar(0xdf, 0xd9,0xec, 0xc5);
		arabicChar[219] = new ArabicChar(0xee, 0xda,0xf7, 0xed);
		arabicChar[220] = new ArabicChar(0xe0, 0xe0,0xe0, 0xe0);
		arabicChar[221] = new ArabicChar(0xba, 0xe1,0xe1, 0xba);
		arabicChar[222] = new ArabicChar(0xf8, 0xe2,0xe2, 0xf8);
		arabicChar[223] = new ArabicChar(0xfc, 0xe3,0xe3, 0xfc);
		arabicChar[225] = new ArabicChar(0xfb, 0xe4,0xe4, 0xfb);
		arabicChar[227] = new ArabicChar(0xef, 0xe5,0xe5, 0xef);
		arabicChar[228] = new ArabicChar(0xf2, 0xe6,0xe6, 0xf2);
		arabicChar[229] = new ArabicChar(0xf3, 0xe7,0xf4, 0xf3);
		arabicChar[230] = new ArabicChar(0xe8, 0x00,0x00, 0xe8);
		arabicChar[236] = new ArabicChar(0xf5, 0x00,0x00, 0xf5);
		arabicChar[237] = new ArabicChar(0xfd, 0xea,0xea, 0xfd);
	}
}

/// <summary>
/// Keeps the indexer and Count of ArabicChars but replaces the list, so only the entries added here
/// are searched. Each entry has a two-byte key plus isolated and final forms only.
/// </summary>
public class ArabicLigatures:ArabicChars {
	public ArabicLigatures():base() {
		// ALEF + LAM
		// ALEF WITH HAMZA BELOW + LAM
		// ALEF WITH HAMZA ABOVE + LAM
		arabicChar = new ArrayList();
		arabicChar.Add(new ArabicChar(0xC7E1, 0xFA, 0x00, 0x00, 0xFA));
		arabicChar.Add(new ArabicChar(0xC5E1, 0xFA, 0x00, 0x00, 0xFA));
		arabicChar.Add(new ArabicChar(0xC3E1, 0xF9, 0x00, 0x00, 0xF9));
	}
}

}
