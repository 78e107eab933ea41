/*
 * Splits large parameter sets into batches that fit a maximum SQL length. Each batch comes from
 * MoveNext, which fills a text property and CurrentBlock, the matching parameter values. The where
 * iterator builds comma-separated "?" placeholder lists for an IN clause, holding at most 999
 * items each. The insert iterator builds multi-row INSERT statements, in a multi-table INSERT ALL
 * form when isOracle is set. Both keep a position index that advances across calls until the input
 * runs out. Reset rewinds that index to 0.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Lanlara.LogRoute;
using Lanlara.Xml;

namespace Lanlara.DB
{
    public class WhereConditionsAndParametersTemplate<T>
    {
        private const int maxItemsIn = 999;

        private readonly List<T> allConditions;

        /// <summary>
        /// Position of the next condition not yet placed in a batch.
        /// </summary>
        private int index;

        private string currentParamsString;

        private readonly int maxSQLQueryLength;

        public WhereConditionsAndParametersTemplate(List<T> allConditions, int maxSQLQueryLength)
        {
            this.allConditions = allConditions;
            this.maxSQLQueryLength = maxSQLQueryLength;
        }

        /// <summary>
        /// Holds only a fixed query; allConditions stays null, so MoveNext returns false at once.
        /// </summary>
        public WhereConditionsAndParametersTemplate(string query)
        {
            QueryOnly = query;
            CurrentBlock = null;
        }

        public string CurrentParameters
        {
            get
            {
                return currentParamsString;
            }
        }
        public List<string> CurrentBlock { get; private set; }

        public string QueryOnly { get; private set; }

        /// <summary>
        /// MergeConditionsForWhere advances index past the items it used, and that range becomes
        /// CurrentBlock as strings. An empty placeholder string ends iteration with both properties
        /// cleared.
        /// </summary>
        public bool MoveNext()
        {
            if (allConditions != null && index < allConditions.Count)
            {
                int startIndex = index;
                string currentParams = MergeConditionsForWhere(allConditions, ref index, maxSQLQueryLength);
                if (!string.IsNullOrEmpty(currentParams))
                {
                    currentParamsString = currentParams;
                    var strs = new string[index - startIndex];
                    for (int i = 0; i < strs.Length; i++)
                    {
                        strs[i] = allConditions[startIndex + i].ToString();
                    }
                    CurrentBlock = new List<string>(strs);
                    return true;
                }
            }
            currentParamsString = null;
            CurrentBlock = null;
            return false;
        }

        public void Reset()
        {
            index = 0;
            currentParamsString = null;
            CurrentBlock = null;
        }

        private static string MergeConditionsForWhere(List<T> conditions, ref int indx, int maxLength)
        {
            try
            {
                var result = new StringBuilder();
                bool needsSeparator = false;
                // Stops at 999 items or when two more characters (",?") would reach maxLength.
                // With maxLength 6 it yields "?,?,?" and consumes three items. With maxLength 2 or
                // less nothing is added, so the result is empty.
                for (int i = 0; indx < conditions.Count && i < maxItemsIn; i++)
                {
                    if ((result.Length + 2) >= maxLength)
                    {
                        break;
                    }
                    if (needsSeparator)
                    {
                        result.Append(',');
                    }
                    else
                    {
                        needsSeparator = true;
                    }
                    result.Append('?');
                    indx++;
                }
                return result.ToString();
            }
            catch (Exception ex)
            {
                Log.Write(ex);
                return null;
            }
        }
    }

    public class WhereConditionsAndParameters : WhereConditionsAndParametersTemplate<CAnchor>
    {
        public WhereConditionsAndParameters(List<CAnchor> allConditions, int maxSQLQueryLength) : base(allConditions, maxSQLQueryLength){}

        /// <summary>
        /// Same batching as the base class, applied to CAnchor conditions.
        /// </summary>
        public WhereConditionsAndParameters(string query) : base(query){}
    }

    /// <summary>
    /// Values is a flat row-major list with columnNames.Count entries per row. Each MoveNext
    /// consumes as many whole rows as fit under maxSQLQueryLength.
    /// </summary>
    public class InsertValuesAndParameters
    {
        private readonly List<string> columnNames;

        private readonly List<string> values;

        /// <summary>
        /// Offset into values of the first row not yet emitted; it always moves by whole rows.
        /// </summary>
        private int index;

        private string currentQueryString;

        private readonly int maxSQLQueryLength;

        private readonly string tableName;

        private readonly bool isOracle;

        public InsertValuesAndParameters(List<string> columnNames, List<string> values, int maxSQLQueryLength, string tableName, bool isOracle)
        {
            this.columnNames = columnNames;
            this.values = values;
            this.maxSQLQueryLength = maxSQLQueryLength;
            this.tableName = tableName;
            this.isOracle = isOracle;
        }

        public string CurrentQuery
        {
            get
            {
                return currentQueryString;
            }
        }

        public List<string> CurrentBlock { get; private set; }

        public bool MoveNext()
        {
            if (values != null && index < values.Count)
            {
                var query = MergeConditionsForInsert(columnNames, values, ref index, maxSQLQueryLength, tableName, isOracle);
                // A batch counts only if at least one row fit; a null pair from a caught error
                // also ends iteration.
                if(!string.IsNullOrEmpty(query.First) && query.Second != null && query.Second.Count > 0)
                {
                    currentQueryString = query.First;
                    CurrentBlock = query.Second;
                    return true;                    
                }
            }
            currentQueryString = null;
            CurrentBlock = null;
            return false;
        }

        public void Reset()
        {
            index = 0;
            currentQueryString = null;
            CurrentBlock = null;
        }

        /// <summary>
        /// With columns a,b, values 1,2,3,4 and a large limit, the non-Oracle text is "INSERT INTO
        /// T (a,b) VALUES (?,?),(?,?)" and the values are 1,2,3,4. When values.Count is not a
        /// multiple of the column count, the last row read throws inside the try. The error is
        /// logged and a null pair is returned.
        /// </summary>
        private static Pair<string, List<string>> MergeConditionsForInsert(List<string> columns, List<string> values, ref int index, int maxLength, string tableName, bool isOracle)
        {            
            try
            {                
                var query = new StringBuilder();
                var columnsStr = new StringBuilder();
                            int i;

                for (i=0;i < columns.Count;i ++)
                {
                    columnsStr.Append(columns[i]);
                    if(i != (columns.Count - 1))
                    {
                        columnsStr.Append(",");
                    }
                }                

                if (!isOracle)
                {
                    query.AppendFormat("INSERT INTO {0}", tableName);
                    query.Append(" (");
                    query.Append(columnsStr);
                    query.Append(") VALUES ");
                    
                }
                else//oracle multiline insert
                {
                    query.Append("INSERT ALL ");                    
                }
                var result = new List<string>();
                while (index < values.Count)
                {
                    var valueBuilder = new StringBuilder();
                    var valuesStr = new StringBuilder();
                    var rowValues = new List<string>();
                    for (i = 0; i < columns.Count; i ++)
                    {
                        // Reads one row at index without moving it, so a row that does not fit is
                        // retried in the next batch.
                        rowValues.Add(values[index + i]);
                        valuesStr.Append("?");
                        if (i != (columns.Count - 1))
                        {
                            valuesStr.Append(",");
                        }
                    }
                    if (!isOracle)//not oracle
                    {
                        valueBuilder.AppendFormat("({0}),",valuesStr);
                    }
                    else//oracle
                    {
                        valueBuilder.AppendFormat("INTO {0} ({1}) VALUES ({2}) ", tableName, columnsStr, valuesStr);
                    }
                    // A row is kept only if the statement text stays under maxLength; otherwise
                    // the loop ends and the row stays pending.
                    if ((query.Length + valueBuilder.Length) >= maxLength)
                    {
                        break;
                    }
                    query.Append(valueBuilder);
                    result.AddRange(rowValues);
                    index += columns.Count;
                }

                if (isOracle)
                {
                    // Completes the INSERT ALL statement; this tail is added after the length
                    // checks.
                    query.Append(" SELECT * FROM DUAL");
                }

                // TrimEnd drops the comma after the last "(...)" group in the non-Oracle form.
                return new Pair<string, List<string>>(query.ToString().TrimEnd(','), result);
            }
            catch (Exception ex)
            {
                Log.Write(ex);
                return new Pair<string, List<string>>(null, null);
            }
        }
    }
}
