using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Lanlara.Xml
{
  ///<summary>
  /// Средства для работы со строками
  ///</summary>
  public class Text
  {
    /// <summary>
    /// Splits off the first backslash-separated segment into first and leaves the rest in path;
    /// with no backslash the whole path goes to first and path becomes empty, which ends the loops
    /// in CorrectDirrectoryName.
    /// </summary>
    private static void SplitPath(ref string path, ref string first)
    {
      int index = path.IndexOf('\\');
      if (index >= 0)
      {
        first = path.Substring(0, index);
        path = path.Substring(index + 1);
      }
      else
      {
        first = path;
        path = "";
      }
    }

    ///<summary>
    /// Преобразовать текст в массив строк по разделителю \r\n
    ///</summary>
    ///<param name="text">Строка для преобразования</param>
    ///<returns>Массив строк из исходной строки</returns>
    public static ArrayList Split(string text)
    {
      ArrayList stringList = new ArrayList();
      if (!String.IsNullOrEmpty(text))
      {
        string s = text;

        // Empty lines are dropped: a leading "\r\n" is skipped without adding an entry, so
        // "a\r\n\r\nb" gives ["a", "b"].
        while (s != "")
        {
          int pos = s.IndexOf("\r\n");
          if (pos == 0)
          {
            s = s.Substring(pos + 2);
            continue;
          }
          if (pos >= 0)
          {
            string part = s.Substring(0, pos);
            stringList.Add(part);
            s = s.Substring(pos + 2);
          }
          else
          {
            stringList.Add(s);
            break;
          }
        }
      }
      return stringList;
    }

    ///<summary>
    /// Корректировка имени файла - заключение между кавычками, если в имени есть пробелы, или оставление без изменений, если кавычки отсутствуют
    ///</summary>
    ///<param name="originalName">Исходное имя файла/каталога</param>
    ///<returns>Исходное имя, заключённое в кавычки, если кавычек нет и в имени есть пробелы, иначе - неизменённое имя файла</returns>
    public static string CorrectFileName(string originalName)
    {
      // A name that is already fully quoted, or that has no spaces, is returned unchanged; a null
      // name throws.
      if (originalName.IndexOf(' ') < 0 || (originalName.StartsWith("\"") && originalName.EndsWith("\"")))
        return originalName;
      return '\"' + originalName + '\"';
    }

    ///<summary>
    /// Корректировка имени каталога для передачи в консольные программы
    ///</summary>
    ///<param name="baseDirectory">Текущий каталог (полное имя)</param>
    ///<param name="selectedDirectory">Выбранный каталог (может быть задан полным именем или в терминах отклонения относительно текущего каталога)</param>
    ///<returns>Если selectedDirectory описывает подкаталог каталога baseDirectory, то имя вернётся как отклонение относительно baseDirectory, иначе - в неизменённом виде</returns>
    public static string CorrectDirrectoryName(string baseDirectory, string selectedDirectory)
    {
      string relativeDirectory = "";
      if (baseDirectory != null && !String.IsNullOrEmpty(selectedDirectory))
      {
        // Paths rooted at a backslash, and an empty base, are returned as given, because no
        // relative form is built for them.
        if (selectedDirectory.StartsWith(@"\") || baseDirectory.StartsWith(@"\") || baseDirectory == "")
        {
          relativeDirectory = selectedDirectory;
        }
        else
        {
          string baseDir = baseDirectory;
          if (baseDir.EndsWith(@"\"))
            baseDir = baseDir.Substring(0, baseDir.Length - 1);
          string selDir = selectedDirectory;
          if (selDir.EndsWith(@"\"))
            selDir = selDir.Substring(0, selDir.Length - 1);
          string basePart = "";
          string selPart = "";
          SplitPath(ref baseDir, ref basePart);
          SplitPath(ref selDir, ref selPart);
          // A different first segment, for example another drive, means no common root, so the
          // selected path is returned unchanged.
          if (basePart.ToUpper() != selPart.ToUpper())
          {
            relativeDirectory = selectedDirectory;
          }
          else
          {
            // This drops the shared leading segments, ignoring case. When the loop ends, basePart
            // and selPart hold the first segments that differ.
            while (basePart.ToUpper() != "" && basePart.ToUpper() == selPart.ToUpper())
            {
              SplitPath(ref baseDir, ref basePart);
              SplitPath(ref selDir, ref selPart);
            }
            // Each base segment left over becomes one "..". Example: base C:\a\b\c, selected
            // C:\a\d gives "..\..\d".
            if (basePart != "")
            {
              if (relativeDirectory != "")
                relativeDirectory += @"\";
              relativeDirectory += "..";
            }
            while (baseDir != "")
            {
              if (relativeDirectory != "")
                relativeDirectory += @"\";
              relativeDirectory += "..";
              SplitPath(ref baseDir, ref basePart);
            }
            // If the selected path equals the base, the result is empty here. If it ends in "..",
            // "\." is appended, so C:\a\b against base C:\a\b\c gives "..\.".
            if (selPart != "")
            {
              if (relativeDirectory != "")
                relativeDirectory += @"\";
              relativeDirectory += selPart;
            }
            if (selDir != "")
            {
              if (relativeDirectory != "")
                relativeDirectory += @"\";
              relativeDirectory += selDir;
            }
            if (relativeDirectory.EndsWith(".."))
              relativeDirectory += @"\.";
          }
        }
      }
      return relativeDirectory;
    }

    ///<summary>
    /// Преобразует байт в строку из 2-х hex-символов
    ///</summary>
    ///<param name="b">Байт</param>
    ///<returns>Строка, состоящая из 2-х 16-ричных символов, соответствующих старшей и младшей частям байта</returns>
    public static string Byte2Str(byte b)
    {
      byte[] tmp = new byte[2];

      tmp[0] = b;
      tmp[0] >>= 4;
      // 0x30 maps nibbles 0-9 to '0'-'9', and 0x37 maps 10-15 to 'A'-'F'. Example: 0x3C gives
      // "3C".
      tmp[0] += (tmp[0] <= 0x09) ? (byte)0x30 : (byte)0x37;

      tmp[1] = b;
      tmp[1] &= 0x0F;
      tmp[1] += (tmp[1] <= 0x09) ? (byte)0x30 : (byte)0x37;

      return Encoding.ASCII.GetString(tmp);
    }

    ///<summary>
    /// Преобразует массив байт в строку
    ///</summary>
    ///<param name="b">Массив байт</param>
    ///<returns>Строка-hex-представление байтового массива</returns>
    public static string Bytes2Str(byte[] b)
    {
      StringBuilder res = new StringBuilder();
      if ((b != null) && (b.Length > 0))
      {
        for (long i = 0; i < b.Length; i++)
        {
          res.Append(Byte2Str(b[i]));
        }
      }
      return res.ToString();
    }

    ///<summary>
    /// Преобразует строку из 2-х hex-символов в байт
    ///</summary>
    ///<param name="data">Строка, состоящая из 2-х 16-ричных символов, которые соответствуют старшей и младшей частям байта</param>
    ///<returns>Один байт, полученный из 16-ричных символов, или 0, если строковый буфер null или его длина меньше 2-ух символов</returns>
    public static byte Str2Byte(string data)
    {
      byte res = 0;
      if ((data != null) && (data.Length >= 2))
      {
        // парсинг по 2 символа
        byte[] tmp = Encoding.ASCII.GetBytes(data.Substring(0, 2));
        // Letters are converted by taking the low nibble plus 9, so 'A' (0x41) and 'a' (0x61) both
        // give 10. Other characters are not rejected and produce meaningless values.
        if (tmp[0] > 0x39)
          tmp[0] = (byte)((tmp[0] & 0x0F) + 0x09);
        else
          tmp[0] = (byte)(tmp[0] & 0x0F);
        if (tmp[1] > 0x39)
          tmp[1] = (byte)((tmp[1] & 0x0F) + 0x09);
        else
          tmp[1] = (byte)(tmp[1] & 0x0F);
        res = tmp[0];
        res <<= 4;
        res += tmp[1];
      }
      return res;
    }

    ///<summary>
    /// Преобразует строку из 2-х hex-символов в массив байт
    ///</summary>
    ///<param name="data">Строка, состоящая из (2xN) 16-ричных символов, каждые два из которых соответствуют старшей и младшей частям байта</param>
    ///<returns>Массив байт, или null, если строка длиной меньше 2-ух символов</returns>
    public static byte[] Str2Bytes(string data)
    {
      byte[] res = null;
      if ((data != null) && (data.Length >= 2))
      {
        // An odd trailing character is ignored, so "ABC" gives one byte, 0xAB.
        res = new byte[data.Length / 2];
        for (int i = 0; i < data.Length / 2; i++)
        {
          res[i] = Str2Byte(data.Substring(i * 2, 2));
        }
      }
      return res;
    }

    ///<summary>
    /// Преобразование символьной строки в массив BCD-байт
    ///</summary>
    ///<param name="str">Символьная строка (0-9A-F)</param>
    ///<returns>Массив BCD-байт</returns>
    public static byte[] Str2BCD(string str)
    {
      List<byte> res = new List<byte>();
      string strUpper = str.ToUpper();
      byte tmp;
      int i = 0;
      while (i < strUpper.Length)
      {
        // Characters are packed two per byte, high nibble first. A lone last character fills the
        // high nibble and leaves the low nibble zero, so "123" gives 0x12 0x30.
        if (strUpper.Length - i >= 2)
        {
          tmp = (byte)strUpper[i];
          // Uppercasing first means only the 'A'-'F' branch has to handle letters; other
          // characters give undefined nibbles.
          if (tmp > 0x39)
            tmp = (byte)(tmp - 0x41 + 10);
          else
            tmp -= 0x30;
          byte bcd = (byte)((tmp << 4) & 0xF0);
          i++;
          tmp = (byte)strUpper[i];
          if (tmp > 0x39)
            tmp = (byte)(tmp - 0x41 + 10);
          else
            tmp -= 0x30;
          bcd |= tmp;
          res.Add(bcd);
          i++;
        }
        else if (strUpper.Length - i == 1)
        {
          tmp = (byte)strUpper[i];
          if (tmp > 0x39)
            tmp = (byte)(tmp - 0x41 + 10);
          else
            tmp -= 0x30;
          res.Add((byte)((tmp << 4) & 0xF0));
          i++;
        }
        else
          break;
      }
      return res.ToArray();
    }

    ///<summary>
    /// Преобразование массива BCD-байт в символьную строку
    ///</summary>
    ///<param name="buf">Буфер, из которого нужно сделать строку</param>
    ///<param name="offset">Смещение начала данных для копирования в буфере</param>
    ///<param name="len">Длина данных в BCD, которые должны быть скопированы</param>
    ///<returns>Символьное представление символов BCD-байт (0-9A-Fa-f)</returns>
    public static string BCD2Str(byte[] buf, int offset, int len)
    {
      return BCD2Str(buf, offset, len, true);
    }
    /// <summary>
    /// Преобразование BCD-массива байт в строку.
    /// </summary>
    /// <param name="buf">Буфер, которые нужно преобразовать в строку.</param>
    /// <param name="offset">Смещение BCD-данных в буфере.</param>
    /// <param name="len">Длина BCD-данных в буфере</param>
    /// <param name="padLeft">Если true и длина данных нечётная, первый полубайт буфера пропускается.</param>
    /// <returns>Полученная строка</returns>
    public static string BCD2Str(byte[] buf, int offset, int len, bool padLeft)
    {
      var res = new StringBuilder(len);
      // len counts nibbles, not bytes. With an odd len and padLeft set, the first nibble is
      // skipped, so the digits are right-aligned. Example: buf 0x01 0x23 with len 3 gives "123".
      for (int i = (len % 2 == 1 && padLeft) ? 1 : 0; i < len + ((len % 2 == 1 && padLeft) ? 1 : 0); i++)
      {
        int shift = (i % 2 == 1) ? 0 : 4;
        int digit =  (buf[offset + (i / 2)] >> shift) & 0x0F;
        // Nibble 13 (0xD) is printed as '=' instead of 'D'.
        if (digit == 13)
          res.Append('=');
        else if ((digit >= 0) && (digit <= 9))
          res.Append(digit);
        else
          res.Append((char)(65 + digit - 10));
      }
      // Trailing 'F' nibbles are treated as padding and removed, so any real trailing F digits are
      // lost as well.
      return res.ToString().TrimEnd(new char[] { 'F' });
    }

    /// <summary>
    /// Создает string шестнадцатиричного представления массива байт.
    /// </summary>
    /// <param name="hex">Массив байт (если null, возвращает пустую строку).</param>
    /// <param name="offset">Смещение в исходном массиве.</param>
    /// <param name="len">Длина в исходном массиве.</param>
    /// <returns>Шестнадцатиричное представление исходного массива.</returns>
    /// <exception cref="ArgumentOutOfRangeException">Указанный диапазон выходит за границы массива.</exception>
    public static string ByteArrayToHexString(byte[] hex, int offset, int len)
    {
      StringBuilder sb = new StringBuilder("");
      if (hex == null) return sb.ToString();
      // The null check comes first, so a null array returns an empty string whatever range is
      // given.
      if (offset < 0 || len < 0 || offset + len > hex.Length) throw new ArgumentOutOfRangeException("Position is out of range");

      for (int i = 0; i < len; i++)
      {
        sb.AppendFormat("{0:X2}", hex[offset + i]);
      }
      return sb.ToString();
    }

    /// <summary>
    /// Проверяет, начинается ли путь A с пути B
    /// </summary>
    /// <param name="pathA">Путь A, проверяемый</param>
    /// <param name="pathB">Путь B, на начало которого необходимо проверить путь A</param>
    /// <returns>Истина, если путь A начинается на путь B</returns>
    public static bool IsPathStartWith(string pathA, string pathB)
    {
      var arrPathA = pathA.Split(new char[] { '\\' });
      var arrPathB = pathB.Split(new char[] { '\\' });
      return IsPathStartWith(arrPathA, arrPathB);
    }

    /// <summary>
    /// Проверяет, начинается ли путь A с пути B
    /// </summary>
    /// <param name="pathA">Путь A, проверяемый</param>
    /// <param name="pathB">Путь B, на начало которого необходимо проверить путь A</param>
    /// <returns>Истина, если путь A начинается на путь B</returns>
    public static bool IsPathStartWith(string[] pathA, string[] pathB)
    {
      // Segments are compared case-insensitively and only as whole segments, so "C:\ab" does not
      // start with "C:\a". An empty pathB array never matches.
      if (pathA.Length >= pathB.Length && pathB.Length > 0)
      {
        for (int i = pathB.Length - 1; i >= 0; i--)
        {
          if (!pathB[i].Equals(pathA[i], StringComparison.OrdinalIgnoreCase))
          {
            return false;
          }
        }
        return true;
      }
      else
      {
        return false;
      }
    }

    /// <summary>
    /// Перенос строки с обрезкой по словам
    /// </summary>
    /// <param name="text">Overflow Text</param>
    /// <param name="maxLength">Max length</param>
    /// <returns>Lines</returns>
    public static List<string> WrapText(string text, int maxLength)
    {
      if (String.IsNullOrEmpty(text))
        return new List<string>();

      string[] words = text.Split(new char[] { ' ' });
      var lines = new List<string>();
      var line = new StringBuilder();

      foreach (var word in words)
      {
        // A single word longer than maxLength is never split and forms its own over-long line.
        // Consecutive spaces produce empty words, which add extra spaces.
        if (line.Length > 0 && line.Length + 1 + word.Length > maxLength)
        {
          lines.Add(line.ToString());
          line.Clear();
        }

        if (line.Length > 0)
        {
          line.Append(" ");
          line.Append(word);
        }
        else
        {
          line.Append(word);
        }
      }

      if (line.Length > 0)
        lines.Add(line.ToString());

      return lines;
    }

    /// <summary>
    /// Перенос строки с обрезкой по словам
    /// </summary>
    /// <param name="text">Overflow Text</param>
    /// <param name="maxLength">Max length</param>
    /// <param name="crLf">CR LF</param>
    /// <returns>Lines</returns>
    public static string WrapText(string text, int maxLength, string crLf)
    {
      var lines = new StringBuilder();

      var substrings = WrapText(text, maxLength);

      foreach (var substring in substrings)
      {
        lines.Append(substring + crLf);
      }
      // Removes the separator that follows the last line, so there are crLf separators only
      // between lines.
      return (lines.Length > 0) ? lines.ToString().Substring(0, lines.Length - crLf.Length) : "";
    }
  }
}
