using System;
using System.Collections.Generic;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lanlara.Utils.Parsers
{
  public static class ExcelHelper
  {
    /// <summary>
    /// Получить значения из таблицы, размещенной в Excel и преобразование его в список словарей, где key – заголовок столбца таблицы, а value – значения таблицы.
    /// </summary>
    /// <param name="worksheet">Лист Excel с таблицей</param>
    /// <returns>Список строк таблицы в виде словарей</returns>
    public static List<Dictionary<string, string>> GetTableValues(Excel.Worksheet worksheet)
    {
      Excel.Range range = worksheet.UsedRange;
      int rowCount = range.Rows.Count;
      int colCount = range.Columns.Count;
      List<Dictionary<string, string>> result = new List<Dictionary<string, string>>();

      int rowIndex = 1;

      // Пропускаем строки без заголовков
      for (int row = 1; row <= rowCount; row++)
      {
        bool hasHeaders = false;
        for (int col = 1; col <= colCount; col++)
        {
          // Rows before the first cell that holds a string are skipped; numeric headers do not
          // count. The first row with one becomes the header row.
          Excel.Range cell = range.Cells[row, col] as Excel.Range;
          if (cell != null && !String.IsNullOrEmpty(cell.Value2 as string))
          {
            hasHeaders = true;
            break;
          }
        }

        if (hasHeaders)
        {
          break;
        }
        else
        {
          rowIndex++;
        }
      }

      // Формируем список данных, а ключом будет заголовок столбца из первых строк
      for (int row = rowIndex + 1; row <= rowCount; row++)
      {
        var resultRow = new Dictionary<string, string>();
        for (int col = 1; col <= colCount; col++)
        {
          string value = String.Empty;
          Excel.Range key = range.Cells[rowIndex, col] as Excel.Range;
          if (key != null)
          {
            string keyStr = key.Value2 as string;
            Excel.Range keyVal = range.Cells[row, col] as Excel.Range;
            if (keyVal != null)
            {
              value = Convert.ToString(keyVal.Value2);
            }

            // Keys are lowercased header texts. Columns without a text header are left out, and
            // when headers repeat, the rightmost column wins.
            if (keyStr != null)
              resultRow[keyStr.ToLower()] = value;
          }
        }
        result.Add(resultRow);
      }
      return result;
    }
  }
}
