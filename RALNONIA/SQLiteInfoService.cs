/*
 * Inspects a SQLite database through plain ADO.NET. It checks whether a table exists and builds
 * text reports of the stored CREATE statements and of the column layout of every table, one line
 * per table or column, with fields joined by a separator the caller chooses. A separate helper
 * tidies a schema string by collapsing repeated whitespace markers and cutting them from both
 * ends. Every query method opens the connection if needed and closes it in a finally block, even
 * when the caller passed it in already open. A failure yields false or an empty string instead of
 * an exception, after breaking into the debugger if one is attached.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Data.Common;			// ADO.NET core

namespace RALNONIA
{
    /// <summary>
    /// CLASS: SQLiteInfoService - helper static methods to test functionality and integrity
    ///        of the sqlite database.
    /// </summary>
    static internal class SQLiteInfoService
    {
        #region module level enumerations
        #endregion module level enumerations


        #region module level constants
        /// <summary>
        /// Written into the extended reports in place of a column default that is NULL, so a
        /// missing default can be told apart from an empty one.
        /// </summary>
        internal const string str_DB_Null = @"DB_Null_Value";
        #endregion module level constants


        #region private enumerations

        #endregion private enumerations


        #region constants

        #endregion constants


        #region inner classes & structs

        #endregion inner classes & structs


        #region delegate member vars

        #endregion delegate member vars


        #region args classes

        #endregion args classes


        #region  SQL helper methods

        /// <remarks>https://docs.microsoft.com/en-us/dotnet/standard/base-types/regular-expression-language-quick-reference</remarks>
        static internal string NormalizeDbSchemaString(string dbSchema)
        {
            #region inner trim helper method
            /// <summary>
            /// remove leading/trailing pattern from a string (in a safe manner!)
            /// </summary>
            /// <param name="source">source string to be trimmed</param>
            /// <param name="pattern">the pattern (e.g. \t, \n)</param>
            /// <returns></returns>
            string trim(string source, string pattern)
            {
                if (string.IsNullOrEmpty(source))
                {
                    return source;
                }

                if (string.IsNullOrEmpty(pattern))
                {
                    return source; // hmmm... we have a source but no pattern to trim with! 
                }

                int ptrnLen = pattern.Length;
                string retVal = source;

                // leading #################
                if (retVal.StartsWith(pattern))
                {
                    // Only one copy of the pattern is removed at each end, so "\t\tX" becomes
                    // "\tX"; the caller collapses runs first, which makes a single cut enough.
                    retVal = retVal.Remove(0, ptrnLen);
                }

                // trailing ################
                if (retVal.EndsWith(pattern))
                {
                    // This check runs after the leading cut, so "\tX\t" becomes "X", and a source
                    // that is just the pattern is already empty when it gets here.
                    retVal = retVal.Remove(retVal.Length - ptrnLen, ptrnLen);
                }

                return retVal;
            }
            #endregion inner trim helper method

            if (string.IsNullOrEmpty(dbSchema))
            {
                return dbSchema;
            }

            System.Text.RegularExpressions.RegexOptions defaultOptions = System.Text.RegularExpressions.RegexOptions.None;

            // space #################
            System.Text.RegularExpressions.Regex rgxSpaceMultiple = new System.Text.RegularExpressions.Regex(@"[ ]{2,}", defaultOptions);
            // Two or more consecutive spaces become one, so "a   b" becomes "a b"; tab characters
            // and other whitespace are not touched by this pattern.
            dbSchema = rgxSpaceMultiple.Replace(dbSchema, @" ");

            // \t ####################
            System.Text.RegularExpressions.Regex rgxTabMultiple = new System.Text.RegularExpressions.Regex(@"(\\t){2,}", defaultOptions);
            // In a verbatim string "\\t" is an escaped backslash followed by t, so this matches
            // the two-character text backslash-t, not a tab character; that text repeated three
            // times collapses to a single copy.
            dbSchema = rgxTabMultiple.Replace(dbSchema, @"\t");

            // \n ####################
            System.Text.RegularExpressions.Regex rgxnNewLineMultiple = new System.Text.RegularExpressions.Regex(@"(\\n){2,}", defaultOptions);
            // The newline, form-feed and carriage-return patterns work the same way on literal
            // backslash sequences, and their replacements are the two-character texts as well.
            dbSchema = rgxnNewLineMultiple.Replace(dbSchema, @"\n");

            // \f ####################
            System.Text.RegularExpressions.Regex rgxnFormFeedMultiple = new System.Text.RegularExpressions.Regex(@"(\\f){2,}", defaultOptions);
            dbSchema = rgxnFormFeedMultiple.Replace(dbSchema, @"\f");

            // \r ####################
            System.Text.RegularExpressions.Regex rgxnCarriageReturnMultiple = new System.Text.RegularExpressions.Regex(@"(\\r){2,}", defaultOptions);
            dbSchema = rgxnCarriageReturnMultiple.Replace(dbSchema, @"\r");

            // system newLine ########
            System.Text.RegularExpressions.Regex rgxnNewLineEnvMultiple = new System.Text.RegularExpressions.Regex($@"({System.Environment.NewLine}){{2,}}", defaultOptions);
            // Runs of the platform's real line break collapse to one, so three breaks in a row
            // become a single break; on Windows the pattern is the CR LF pair.
            dbSchema = rgxnNewLineEnvMultiple.Replace(dbSchema, System.Environment.NewLine);

            // Trimming runs after collapsing, so a run at either end is already down to one copy.
            // The order of the passes still matters: text ending in backslash-t followed by
            // backslash-n keeps the backslash-t, because that pass ran before the backslash-n was
            // cut.
            dbSchema = trim(dbSchema, @"\t");
            dbSchema = trim(dbSchema, @"\n");
            dbSchema = trim(dbSchema, @"\f");
            dbSchema = trim(dbSchema, @"\r");
            dbSchema = trim(dbSchema, System.Environment.NewLine);

            return dbSchema;
        }

        static internal bool DoesTableExist(DbConnection sqlliteConnection, string tabName)
        {
            try
            {
                // The connection is opened only when it is not already open, but the finally block
                // below closes it in every case, so a caller's open connection is closed on
                // return.
                if (sqlliteConnection.State != System.Data.ConnectionState.Open)
                {
                    sqlliteConnection.Open();
                }

                using DbCommand sqliteCommand = sqlliteConnection.CreateCommand();
                // Filtering on type 'table' keeps views and indexes of the same name from
                // counting. The name is compared with =, which is case-sensitive in SQLite by
                // default, so the exact stored spelling is needed.
                sqliteCommand.CommandText = @"
                    SELECT 1
                    FROM sqlite_master AS s
                    WHERE s.type='table' AND s.name=@tabName
                ;";

                DbParameter tabNameParam = sqliteCommand.CreateParameter();
                tabNameParam.ParameterName = "@tabName";
                // A null name is bound as empty text, so the parameter always has a value.
                tabNameParam.Value = tabName ?? string.Empty;
                sqliteCommand.Parameters.Add(tabNameParam);

                using DbDataReader sqliteDatareader = sqliteCommand.ExecuteReader();
                // HasRows is true once the query yields at least one row, so no row needs to be
                // read.
                return sqliteDatareader.HasRows;
            }
            catch (Exception)
            {
                // Any failure, such as an invalid connection, makes the method answer false, so
                // false does not prove that the table is absent.
                if (Debugger.IsAttached)
                    Debugger.Break();
                return false;
            }
            finally
            {
                sqlliteConnection.Close();
            }
        }

        /// <summary>
        /// retrieves the DDL for creation of the existing table(s)
        /// </summary>
        /// <param name="sqlliteConnection">sqllite connection (must be valid)</param>
        /// <param name="colSep">column separator</param>
        /// <returns></returns>
        static internal string GetTableCreateInfo(DbConnection sqlliteConnection, string colSep)
        {
            try
            {
                if (sqlliteConnection.State != System.Data.ConnectionState.Open)
                {
                    sqlliteConnection.Open();
                }

                // Rows are added with AppendLine, so each entry ends with the platform's line
                // break.
                StringBuilder sbSchemaInfo = new StringBuilder();

                DbCommand sqliteCommand = sqlliteConnection.CreateCommand();
                // Returns one row per table, sorted by name; sql holds the CREATE TABLE text as
                // SQLite stored it.
                sqliteCommand.CommandText = @"
                    SELECT name, sql FROM sqlite_master
                    WHERE type='table'
                    ORDER BY name
                ;";

                using (DbDataReader sqliteDatareader = sqliteCommand.ExecuteReader())
                {
                    // After the inner loop has read every row of the current result set, the outer
                    // loop moves to the next one with NextResult.
                    while (sqliteDatareader.HasRows)
                    {
                        while (sqliteDatareader.Read())
                        {
                            // Each line is name, separator, statement, so with colSep " | " it
                            // reads "t | CREATE TABLE t (id INTEGER)"; a statement written over
                            // several lines keeps its own line breaks inside the entry.
                            sbSchemaInfo.AppendLine(sqliteDatareader.GetString(0) + colSep + sqliteDatareader.GetString(1));
                        }

                        sqliteDatareader.NextResult();
                    }
                }

                return sbSchemaInfo.ToString();
            }
            catch (Exception)
            {
                if (Debugger.IsAttached)
                    Debugger.Break();
                // An empty string comes back both on failure and for a database without tables.
                return string.Empty;
            }
            finally
            {
                sqlliteConnection.Close();
            }
        }

        /// <summary>
        /// retrieves essential information of the existing database schema
        /// </summary>
        /// <param name="sqlliteConnection">sqlite connection (valid)</param>
        /// <param name="colSep">column separator</param>
        /// <returns></returns>
        static internal string GetDBSchemaSimple(DbConnection sqlliteConnection, string colSep)
        {
            try
            {
                if (sqlliteConnection.State != System.Data.ConnectionState.Open)
                {
                    sqlliteConnection.Open();
                }

                StringBuilder sbSchemaInfo = new StringBuilder();

                DbCommand sqliteCommand = sqlliteConnection.CreateCommand();
                sqliteCommand.CommandText = @"
                    SELECT
                        m.name as table_name,
                        p.name as column_name,
                        p.type as column_type
                    FROM
                        sqlite_master AS m
                    JOIN
                        pragma_table_info(m.name) AS p
                    WHERE
                        m.name NOT LIKE 'sqlite_sequence%'
                    ORDER BY
                        m.name,
                        p.cid
                ;";

                using (DbDataReader sqliteDatareader = sqliteCommand.ExecuteReader())
                {
                    while (sqliteDatareader.HasRows)
                    {
                        while (sqliteDatareader.Read())
                        {
                            // Writes one line per column: table, column and declared type, so
                            // "t|id|INTEGER" with colSep "|"; a column declared without a type
                            // gives an empty last field.
                            sbSchemaInfo.AppendLine(
                                sqliteDatareader.GetString(0) + colSep +
                                sqliteDatareader.GetString(1) + colSep +
                                sqliteDatareader.GetString(2)
                            );
                        }

                        sqliteDatareader.NextResult();
                    }
                }

                return sbSchemaInfo.ToString();
            }
            catch (Exception)
            {
                if (Debugger.IsAttached)
                    Debugger.Break();
                return string.Empty;
            }
            finally
            {
                sqlliteConnection.Close();
            }
        }

        /// <summary>
        /// retrieves extended information of the existing database schema
        /// </summary>
        /// <param name="sqlliteConnection">sqlite connection (valid)</param>
        /// <param name="colSep">column separator</param>
        /// <returns>extended schema info (empty on error)</returns>
        static internal string GetDBSchemaExtended(DbConnection sqlliteConnection, string colSep)
        {
            try
            {
                if (sqlliteConnection.State != System.Data.ConnectionState.Open)
                {
                    sqlliteConnection.Open();
                }

                StringBuilder sbSchemaInfo = new StringBuilder();

                DbCommand sqliteCommand = sqlliteConnection.CreateCommand();
                // For each column, also adds the NOT NULL flag, the default as written in the DDL
                // and pk, which is 0 for columns outside the primary key and otherwise the
                // column's position within it.
                sqliteCommand.CommandText = @"
                    SELECT
                        m.name as table_name,
                        p.name as column_name,
                        p.type as column_type,
                        p.[notnull] as [not_null],
                        p.dflt_value as [default_value],
                        p.pk as [primary_key]
                    FROM
                        sqlite_master AS m
                    JOIN
                        pragma_table_info(m.name) AS p
                    WHERE
                        m.name NOT LIKE 'sqlite_sequence%'
                    ORDER BY
                        m.name,
                        p.cid
                ;";

                using (DbDataReader sqliteDatareader = sqliteCommand.ExecuteReader())
                {
                    while (sqliteDatareader.HasRows)
                    {
                        while (sqliteDatareader.Read())
                        {
                            // With colSep "|", a nullable key column without a default gives
                            // "t|id|INTEGER|False|DB_Null_Value|1"; bool.ToString writes the flag
                            // as True or False.
                            sbSchemaInfo.AppendLine(
                                sqliteDatareader.GetString(0) + colSep +
                                sqliteDatareader.GetString(1) + colSep +
                                sqliteDatareader.GetString(2) + colSep +
                                sqliteDatareader.GetBoolean(3).ToString() + colSep +
                                (sqliteDatareader.IsDBNull(4) ? str_DB_Null : sqliteDatareader.GetString(4)) + colSep +
                                sqliteDatareader.GetInt32(5).ToString()
                            );
                        }

                        sqliteDatareader.NextResult();
                    }
                }

                return sbSchemaInfo.ToString();
            }
            catch (Exception)
            {
                if (Debugger.IsAttached)
                    Debugger.Break();
                return string.Empty;
            }
            finally
            {
                sqlliteConnection.Close();
            }
        }

        /// <summary>
        /// retrieves all schema info, including CREATE DDL, of the existing database schema
        /// </summary>
        /// <param name="sqlliteConnection">sqlite connection (valid)</param>
        /// <param name="colSep">column separator</param>
        /// <returns>all schema info (empty on error)</returns>
        static internal string GetDBSchemaAllInfo(DbConnection sqlliteConnection, string colSep)
        {
            try
            {
                if (sqlliteConnection.State != System.Data.ConnectionState.Open)
                {
                    sqlliteConnection.Open();
                }

                StringBuilder sbSchemaInfo = new StringBuilder();

                DbCommand sqliteCommand = sqlliteConnection.CreateCommand();
                // Gives the same column rows as the extended report plus the table's CREATE
                // statement, so that statement is repeated on every column line of its table.
                sqliteCommand.CommandText = @"
                    SELECT
                        m.name as table_name,
                        p.name as column_name,
                        p.type as column_type,
                        p.[notnull] as [not_null],
                        p.dflt_value as [default_value],
                        p.pk as [primary_key],
                        m.sql as [create_sql]
                    FROM
                        sqlite_master AS m
                    JOIN
                        pragma_table_info(m.name) AS p
                    WHERE
                        m.name NOT LIKE 'sqlite_sequence%'
                    ORDER BY
                        m.name,
                        p.cid
                ;";

                using (DbDataReader sqliteDatareader = sqliteCommand.ExecuteReader())
                {
                    while (sqliteDatareader.HasRows)
                    {
                        while (sqliteDatareader.Read())
                        {
                            // Because the statement comes last and may hold line breaks, one
                            // report entry can span several text lines, with the six column fields
                            // always first.
                            sbSchemaInfo.AppendLine(
                                sqliteDatareader.GetString(0) + colSep +
                                sqliteDatareader.GetString(1) + colSep +
                                sqliteDatareader.GetString(2) + colSep +
                                sqliteDatareader.GetBoolean(3).ToString() + colSep +
                                (sqliteDatareader.IsDBNull(4) ? str_DB_Null : sqliteDatareader.GetString(4)) + colSep +
                                sqliteDatareader.GetInt32(5).ToString() + colSep +
                                sqliteDatareader.GetString(6)
                            );
                        }

                        sqliteDatareader.NextResult();
                    }
                }

                return sbSchemaInfo.ToString();
            }
            catch (Exception)
            {
                if (Debugger.IsAttached)
                    Debugger.Break();
                return string.Empty;
            }
            finally
            {
                sqlliteConnection.Close();
            }
        }
        #endregion  SQL helper methods
    }
}
