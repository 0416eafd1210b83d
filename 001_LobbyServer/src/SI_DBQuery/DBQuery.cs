/*
 * Builds single-table MySQL statements from arrays of column names and values, and runs them on
 * one connection that the constructor opens with settings read from the registry. Values reach the
 * SQL through _value. Null or the text NULL becomes SQL NULL. Strings made by LITERAL, and by the
 * helpers that call it, are known by object identity and written in as SQL. Anything else is bound
 * as a numbered parameter. Every statement goes through _execute or _rows, which lock the
 * connection; reads return each row as a string array, or null when nothing matched, and table
 * names, column names and ordering text are written in as given.
 */
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using MySqlConnector;

namespace SI_DBQuery
{
	// The DBQuery interacts with the database at the row-entry level, over MySqlConnector.
	// The server, user and password are read through SI_Registry, with defaults for this machine.

	public class DBQuery
	{
		/// <summary>
		/// Shared by every statement; _execute and _rows lock on it, so calls from several threads
		/// run on it one at a time.
		/// </summary>
		private MySqlConnection _connection = null;

		// The expressions made below are known by the string object itself, so a value that only
		// reads the same is still passed as a parameter.
		private static ConditionalWeakTable<string, object> _expressions = new ConditionalWeakTable<string, object>();

		public DBQuery(string databaseName)
		{
			SI_Registry registry = new SI_Registry();
			MySqlConnectionStringBuilder settings = new MySqlConnectionStringBuilder();
			settings.Server = _setting(registry, "DBServer", "localhost");
			settings.UserID = _setting(registry, "DBUser", "telvalix");
			settings.Password = _setting(registry, "DBPassword", "telvalix");
			settings.Database = databaseName;
			// Makes UpdateRow count only rows whose values changed, so writing back the same
			// values returns 0.
			settings.UseAffectedRows = true;
			this._connection = new MySqlConnection(settings.ConnectionString);
			// Opened here, so a server that cannot be reached throws out of the constructor.
			this._connection.Open();
		}

		private static string _setting(SI_Registry registry, string name, string defaultValue)
		{
			string val = registry.GetRegistryValue(name);
			// Only an empty string selects the default; any other value is used as read.
			if(val == String.Empty)
				return defaultValue;
			return val;
		}

		public void Dispose()
		{
			this._connection.Dispose();
		}

		////---------------------
		//// SQL expressions, placed into the query unquoted
		////---------------------

		public static string NULL()
		{
			return "NULL";
		}

		public static string NOW()
		{
			// Microseconds keep the entries of one second in the order they were made.
			return LITERAL("NOW(6)");
		}

		public static string PASSWORD(string password)
		{
			// For it's this gives SHA2('it''s', 256), written into the SQL rather than bound.
			return LITERAL(_password(ValidateInput(password)));
		}

		private static string _password(string sql)
		{
			return "SHA2(" + sql + ", 256)";
		}

		public static string BOOL(bool value)
		{
			return value ? "1" : "0";
		}

		public static string LITERAL(string sql)
		{
			// The copy is a fresh object even for a literal such as NOW(6), so marking it marks no
			// equal string elsewhere, and Add, which throws on a key already present, never meets
			// one.
			string expression = String.Copy(sql);
			_expressions.Add(expression, null);
			return expression;
		}

		public static string APPEND(string column, string text)
		{
			// IFNULL keeps a NULL column from turning the result NULL: APPEND("Notes", "x") gives
			// CONCAT(IFNULL(Notes, ''), 'x').
			return LITERAL("CONCAT(IFNULL(" + column + ", ''), " + ValidateInput(text) + ")");
		}

		public static string APPENDCOLS(string[] columns, string separator)
		{
			return LITERAL("CONCAT_WS(" + ValidateInput(separator) + ", " + String.Join(", ", columns) + ")");
		}

		public static string ValidateInput(string text)
		{
			if(text == null)
				return NULL();
			// Backslashes and single quotes are doubled, so a\b'c becomes 'a\\b''c'; null gives
			// the bare NULL.
			return "'" + text.Replace(@"\", @"\\").Replace("'", "''") + "'";
		}

		// An expression goes in as it is, null and "NULL" as NULL, any other value as a parameter.
		private static string _value(MySqlCommand command, string value)
		{
			object found;
			// String == compares text, so a value "NULL" from any source also becomes SQL NULL.
			if(value == null || value == NULL())
				return NULL();
			if(_expressions.TryGetValue(value, out found))
				return value;
			// Counting the parameters already added names them @p0, @p1, … in the order they
			// appear in the SQL.
			string name = "@p" + command.Parameters.Count;
			command.Parameters.AddWithValue(name, value);
			return name;
		}

		////---------------------
		//// Queries
		////---------------------

		private int _execute(MySqlCommand command)
		{
			lock(this._connection)
			{
				command.Connection = this._connection;
				return command.ExecuteNonQuery();
			}
		}

		// return: the rows as string arrays (a NULL cell is null), or null if there are none
		private object[] _rows(MySqlCommand command)
		{
			ArrayList rows = new ArrayList();
			lock(this._connection)
			{
				command.Connection = this._connection;
				using(MySqlDataReader reader = command.ExecuteReader())
				{
					while(reader.Read())
					{
						string[] row = new string[reader.FieldCount];
						for(int i=0; i<row.Length; i++)
							row[i] = reader.IsDBNull(i) ? null : Convert.ToString(reader.GetValue(i));
						rows.Add(row);
					}
				}
			}
			if(rows.Count == 0)
				return null;
			return rows.ToArray();
		}

		private object[] _select(string table, string[] whereColumns, string[] whereValues, string[] columns, string orderAndLimit, bool isPasswordHashed)
		{
			MySqlCommand command = new MySqlCommand();
			string sql = "SELECT " + String.Join(", ", columns) + " FROM `" + table + "` WHERE ";
			for(int i=0; i<whereColumns.Length; i++)
			{
				string val = _value(command, whereValues[i]);
				// With isPasswordHashed, { "User_Name", "User_Password" } builds User_Name = @p0
				// AND User_Password = SHA2(@p1, 256).
				if(isPasswordHashed && whereColumns[i].EndsWith("_Password"))
					val = _password(val);
				sql += (i > 0 ? " AND " : "") + whereColumns[i] + " = " + val;
			}
			command.CommandText = sql + orderAndLimit;
			return _rows(command);
		}

		public int AuthQuery(string table, string[] columns, string[] values, string returnColumn)
		{
			// return: the matching row's returnColumn, 0 = no match, -1 = something breaks;
			try
			{
				object[] rows = _select(table, columns, values, new string[] {returnColumn}, " LIMIT 1", true);
				if(rows == null)
					return 0;
				// A NULL or non-numeric cell makes int.Parse throw, which the catch turns into -1.
				return int.Parse(((string[])rows[0])[0]);
			}
			catch
			{
				return -1;
			}
		}

		public string GetCell(string table, string whereColumn, string whereValue, string column)
		{
			return GetCell(table, new string[] {whereColumn}, new string[] {whereValue}, column);
		}

		public string GetCell(string table, string[] whereColumns, string[] whereValues, string column)
		{
			object[] rows = _select(table, whereColumns, whereValues, new string[] {column}, " LIMIT 1", false);
			if(rows == null)
				return null;
			// A NULL cell also gives null, just as no row does.
			return ((string[])rows[0])[0];
		}

		public string[] GetRow(string table, string whereColumn, string whereValue, string[] columns)
		{
			object[] rows = _select(table, new string[] {whereColumn}, new string[] {whereValue}, columns, " LIMIT 1", false);
			if(rows == null)
				return null;
			return (string[])rows[0];
		}

		public object[] GetRows(string table, string whereColumn, string whereValue, string[] columns)
		{
			return _select(table, new string[] {whereColumn}, new string[] {whereValue}, columns, "", false);
		}

		public string[] GetList(string table, string whereColumn, string whereValue, string column, string orderColumn, bool isDescending)
		{
			object[] rows = _select(table, new string[] {whereColumn}, new string[] {whereValue}, new string[] {column}, " ORDER BY " + orderColumn + (isDescending ? " DESC" : ""), false);
			if(rows == null)
				return null;
			string[] list = new string[rows.Length];
			for(int i=0; i<rows.Length; i++)
				list[i] = ((string[])rows[i])[0];
			return list;
		}

		public object[] RowsQuery(string sql)
		{
			return _rows(new MySqlCommand(sql));
		}

		public int InsertRow(string table, string[] values)
		{
			// return: the new row's ID, or -1; the values fill the table's first columns in order
			try
			{
				// Names the first values.Length columns by ORDINAL_POSITION; with more values than
				// the table has columns, indexing past them throws and the method returns -1.
				MySqlCommand command = new MySqlCommand("SELECT COLUMN_NAME FROM information_schema.COLUMNS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = @table ORDER BY ORDINAL_POSITION LIMIT " + values.Length);
				command.Parameters.AddWithValue("@table", table);
				object[] columns = _rows(command);

				command = new MySqlCommand();
				string names = "";
				string vals = "";
				for(int i=0; i<values.Length; i++)
				{
					names += (i > 0 ? ", " : "") + ((string[])columns[i])[0];
					vals += (i > 0 ? ", " : "") + _value(command, values[i]);
				}
				command.CommandText = "INSERT INTO `" + table + "` (" + names + ") VALUES (" + vals + ")";
				_execute(command);
				return (int)command.LastInsertedId;
			}
			catch
			{
				return -1;
			}
		}

		public int UpdateRow(string table, string whereColumn, string whereValue, string[] columns, string[] values)
		{
			// return: the number of rows changed
			MySqlCommand command = new MySqlCommand();
			string sql = "UPDATE `" + table + "` SET ";
			for(int i=0; i<columns.Length; i++)
				sql += (i > 0 ? ", " : "") + columns[i] + " = " + _value(command, values[i]);
			// The where value is bound last: columns {A, B} and where column C give SET A = @p0, B
			// = @p1 WHERE C = @p2.
			command.CommandText = sql + " WHERE " + whereColumn + " = " + _value(command, whereValue);
			return _execute(command);
		}
	}
}
