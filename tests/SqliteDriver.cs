/*
 * Adapts a SQLite file to EasyDB's driver interface. EasyDB calls Connect, then ExecNonQuery or
 * ExecReader with finished SQL text, and uses the begin, commit and rollback strings for
 * transactions. ExecReader copies rows into a QueryResult before the command and reader are
 * disposed, through the nested Reader, which stops after iMaxRows.
 */
using System.IO;
using Mono.Data.Sqlite;
using Torrimex;

namespace Tests
{
	/// <summary>
	/// The caller's database driver for EasyDB: SQLite through Mono.Data.Sqlite
	/// </summary>
	public class SqliteDriver : EasyDBDriver
	{
		string sFileName;
		/// <summary>
		/// Null until Connect and again after DisConnect; the Exec methods need it open.
		/// </summary>
		SqliteConnection oConn=null;

		public SqliteDriver(string p_sFileName)
		{
			sFileName=p_sFileName;
		}

		public override string GetName() { return "SQLite"; }
		/// <summary>
		/// crawl.db gives crawl, which the performance group DB_crawl is built from.
		/// </summary>
		public override string GetDataBaseName() { return Path.GetFileNameWithoutExtension(sFileName); }
		public override bool IsSupportsTrans() { return true; }
		/// <summary>
		/// True to have EasyDB run one query at a time
		/// </summary>
		public bool bRequiresLock=false;

		public override bool IsRequiresLock() { return bRequiresLock; }
		public override string GetBeginTran() { return "begin transaction"; }
		public override string GetCommitTran() { return "commit transaction"; }
		public override string GetRollBackTran() { return "rollback transaction"; }

		public override void Connect()
		{
			oConn=new SqliteConnection("Data Source="+sFileName);
			oConn.Open();
		}

		public override void ReConnect()
		{
			// Closing first keeps a reconnect from leaving the earlier connection open.
			DisConnect();
			Connect();
		}

		public override void DisConnect()
		{
			if(oConn!=null)
				oConn.Close();
			// Cleared even when it was already null, so a second DisConnect does nothing.
			oConn=null;
		}

		public override void ExecNonQuery(string sSQL)
		{
			using(SqliteCommand oCmd=new SqliteCommand(sSQL,oConn))
				oCmd.ExecuteNonQuery();
		}

		public override QueryResult ExecReader(string sSQL,int iMaxRows)
		{
			using(SqliteCommand oCmd=new SqliteCommand(sSQL,oConn))
			using(SqliteDataReader oRdr=oCmd.ExecuteReader())
			{
				QueryResult oResult=new QueryResult();
				// LoadAll has to take every row here, since the using blocks dispose the reader as
				// this method returns.
				oResult.LoadAll(new Reader(oRdr,iMaxRows));
				return oResult;
			}
		}

		class Reader : EasyDBDataReader
		{
			SqliteDataReader oRdr;
			int iRowsLeft;

			public Reader(SqliteDataReader p_oRdr,int iMaxRows)
			{
				oRdr=p_oRdr;
				iRowsLeft=iMaxRows;
			}

			public override int GetFieldCount() { return oRdr.FieldCount; }
			public override string GetName(int i) { return oRdr.GetName(i); }
			public override int GetValues(object[] asValues) { return oRdr.GetValues(asValues); }

			public override bool Read()
			{
				// The count is tested before Read, so with iMaxRows 2 the calls see 2 and 1 and
				// read two rows; the third sees 0 and stops without touching the reader. A limit
				// of 0 reads nothing, and a negative limit does not stop the reading.
				return iRowsLeft--!=0 && oRdr.Read();
			}
		}
	}
}
