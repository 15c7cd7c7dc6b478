using System;

namespace Torrimex
{
	/// <summary>
	/// Database driver that EasyDB runs its queries through; the caller implements it for its
	/// database and hands it to EasyDB.Connect
	/// </summary>
	public abstract class EasyDBDriver
	{
		/// <summary>
		/// Returns driver name
		/// </summary>
		public abstract string GetName();

		/// <summary>
		/// Returns name of the database connected to
		/// </summary>
		public abstract string GetDataBaseName();

		/// <summary>
		/// Opens connection to the database
		/// </summary>
		public abstract void Connect();

		/// <summary>
		/// Closes and opens connection again
		/// </summary>
		public abstract void ReConnect();

		/// <summary>
		/// Closes connection
		/// </summary>
		public abstract void DisConnect();

		/// <summary>
		/// True if the database supports transactions
		/// </summary>
		public abstract bool IsSupportsTrans();

		/// <summary>
		/// True if only one query may run at a time
		/// </summary>
		public abstract bool IsRequiresLock();

		/// <summary>
		/// SQL that begins a transaction
		/// </summary>
		public abstract string GetBeginTran();

		/// <summary>
		/// SQL that commits a transaction
		/// </summary>
		public abstract string GetCommitTran();

		/// <summary>
		/// SQL that rolls back a transaction
		/// </summary>
		public abstract string GetRollBackTran();

		/// <summary>
		/// Executes SQL that returns no rows
		/// </summary>
		public abstract void ExecNonQuery(string sSQL);

		/// <summary>
		/// Executes select SQL and returns its rows, iMaxRows -1 for all of them
		/// </summary>
		public abstract QueryResult ExecReader(string sSQL,int iMaxRows);
	}

	/// <summary>
	/// Rows of a select that QueryResult.LoadAll reads; the caller implements it over its database reader
	/// </summary>
	public abstract class EasyDBDataReader
	{
		/// <summary>
		/// Number of columns
		/// </summary>
		public abstract int GetFieldCount();

		/// <summary>
		/// Name of column i
		/// </summary>
		public abstract string GetName(int i);

		/// <summary>
		/// Moves to the next row, false when there is none
		/// </summary>
		public abstract bool Read();

		/// <summary>
		/// Copies values of current row into asValues and returns their count
		/// </summary>
		public abstract int GetValues(object[] asValues);
	}
}
