/*
 * Exercises EasyDB against a fresh SQLite file, using named queries read from an INI-style text
 * with section headers and '#' directives. It covers parameter substitution with and without quote
 * escaping, reading results, CSV export, transactions on a driver that asks for locking, and the
 * counters that EasyDB and PerformanceMonitor save through a named query. Every test gets its
 * database from OpenDB, which runs create_tables before anything else, since no other query
 * creates the urls and perfmon tables.
 */
using System;
using System.IO;
using System.Threading;
using Torrimex;
using Xunit;

namespace Tests
{
	public class DatabaseTests
	{
		public static string QUERIES=string.Join("\n",new string[]{
			"[create_tables]",
			"create table urls (url text, hits int);",
			"create table perfmon (grp text, name text, worktime int, cnt int, fromdate text, todate text)",
			"[add_url]",
			"insert into urls values ('@param1', @param2)",
			"[get_urls]",
			"#querytype select",
			"select url, hits from urls order by url",
			"[count_urls]",
			"#querytype scalar",
			"select count(*) as n from urls",
			"[bad_insert]",
			"#supresserror no such table",
			"insert into missing values (1)",
			"[raw_insert]",
			"#mode escape_off",
			"insert into urls values (@param1, 0)",
			"[insert_perfmonitem]",
			"insert into perfmon values ('@param1','@param2',@param3,@param4,'@param5','@param6')",
			"[get_perfmon]",
			"#querytype select",
			"select grp, name, cnt from perfmon order by name",""});

		/// <summary>
		/// A new SQLite database with the test queries, connected
		/// </summary>
		public static EasyDB OpenDB(bool bRequiresLock=false)
		{
			// A directory from TestFiles.NewDir holds both the queries file and crawl.db for this
			// call, so each test opens its own database.
			string sDir=TestFiles.NewDir();
			File.WriteAllText(Path.Combine(sDir,"queries.ini"),QUERIES);
			EasyDB oDB=new EasyDB(Path.Combine(sDir,"queries.ini"));
			SqliteDriver oDriver=new SqliteDriver(Path.Combine(sDir,"crawl.db"));
			// The lock flag is set on the driver before EasyDB receives it; only the transactions
			// test turns it on.
			oDriver.bRequiresLock=bRequiresLock;
			oDB.Connect(oDriver);
			oDB.ExecQueryByName("create_tables");
			return oDB;
		}

		[Fact]
		public void EasyDB_NamedQueriesWithParams()
		{
			EasyDB oDB=OpenDB();
			Assert.Equal("SQLite",oDB.GetDriverName());

			// The apostrophes in this URL sit inside add_url's quoted '@param1'; get_urls later
			// reads the value back unchanged, which shows that escaping is on unless a query turns
			// it off.
			oDB.ExecQueryByName("add_url","http://example.com/O'Brien's",3);
			oDB.ExecQueryByName("add_url","http://example.com/b",5);
			// The table is missing, and the #supresserror fragment matches that error, so the call
			// returns null instead of throwing.
			Assert.Null(oDB.ExecQueryByName("bad_insert"));
			// An unknown query name throws rather than returning null.
			Assert.Throws<Exception>(() => oDB.ExecQueryByName("no_such_query"));
			// with escaping off the value goes in as it stands
			oDB.ExecQueryByName("raw_insert","'x'");
			// With escaping off, the inner quote of 'it's' breaks the SQL, and the error reaches
			// the caller because raw_insert has no #supresserror.
			Assert.Throws<Exception>(() => oDB.ExecQueryByName("raw_insert","'it's'"));

			// Rows are ordered by url: the apostrophe URL, then the b URL, then x from raw_insert.
			// Column names are matched without regard to case, as GetInt("HITS") shows.
			QueryResult oResult=oDB.ExecQueryByName("get_urls");
			Assert.Equal(3,oResult.iRows);
			Assert.Equal("http://example.com/O'Brien's",oResult.GetString("url"));
			Assert.Equal(3,oResult.GetInt("HITS"));
			Assert.True(oResult.NextRow());
			Assert.Equal("http://example.com/b",oResult.GetString("url"));
			Assert.Equal(5,oResult.GetInt("hits"));
			// A missing column returns the default that was passed in, here -1, instead of
			// failing.
			Assert.Equal(-1,oResult.GetInt("missing",-1));

			string sCSV=Path.Combine(TestFiles.NewDir(),"urls.csv");
			oDB.ExecQueryByName("get_urls").SaveQueryResult(sCSV);
			// The header comes from the column names, then one line per row; raw_insert stored 'x'
			// without its quotes, so it is written as x,0.
			Assert.Equal(new string[]{"url,hits","http://example.com/O'Brien's,3","http://example.com/b,5","x,0"},File.ReadAllLines(sCSV));

			// count_urls is a scalar query, read through its alias n: three rows so far.
			Assert.Equal(3,oDB.ExecQueryByName("count_urls").GetInt("n"));
			oDB.DisConnect();

			// an empty result gives the header line only
			oDB=OpenDB();
			oDB.ExecQueryByName("get_urls").SaveQueryResult(sCSV);
			Assert.Equal(new string[]{"url,hits"},File.ReadAllLines(sCSV));
			// a value holding the delimiter or a quote is quoted
			oDB.ExecQueryByName("add_url","a,\"b\"",1);
			oDB.ExecQueryByName("get_urls").SaveQueryResult(sCSV);
			// The value a,"b" is wrapped in quotes and each inner quote is doubled, giving
			// "a,""b""",1.
			Assert.Equal(new string[]{"url,hits","\"a,\"\"b\"\"\",1"},File.ReadAllLines(sCSV));
			oDB.DisConnect();

			// an EasyDB never connected disconnects, and one whose queries file is missing is finalised, without error
			new EasyDB(sCSV).DisConnect();
			// The constructor reads the queries file at once, so a missing path throws there;
			// collecting and waiting for finalizers makes the finalizer of that half-built object
			// run while this test is still going.
			Assert.ThrowsAny<Exception>(() => new EasyDB(sCSV+".missing"));
			GC.Collect();
			GC.WaitForPendingFinalizers();
		}

		[Fact]
		public void EasyDB_Transactions()
		{
			// Locking is on here; the wait of the other thread below depends on it.
			EasyDB oDB=OpenDB(true);

			string sTran=oDB.BeginTransaction();
			// The handle that BeginTransaction returns is what the ...AndTran, commit and rollback
			// calls take.
			Assert.NotEqual("",sTran);
			oDB.ExecQueryByNameAndTran("add_url",sTran,"rolled back",1);
			oDB.RollbackTransaction(sTran);
			// The rollback removed the only insert, so the count is 0.
			Assert.Equal(0,oDB.ExecQueryByName("count_urls").GetInt("n"));

			sTran=oDB.BeginTransaction();
			oDB.ExecQueryByNameAndTran("add_url",sTran,"kept",1);
			// The commit keeps the row: count 1.
			oDB.CommitTransaction(sTran,"test");
			Assert.Equal(1,oDB.ExecQueryByName("count_urls").GetInt("n"));

			// a query of another thread waits until the transaction ends
			sTran=oDB.BeginTransaction();
			// With locking on, this insert waits while the transaction is open. The 300 ms sleep
			// lets it reach that wait before the rollback, and it then runs outside the discarded
			// transaction, so the count becomes 2 (kept plus other thread).
			Thread oOther=new Thread(delegate() { oDB.ExecQueryByName("add_url","other thread",1); });
			oOther.Start();
			Thread.Sleep(300);
			oDB.RollbackTransaction(sTran);
			Assert.True(oOther.Join(10000));
			Assert.Equal(2,oDB.ExecQueryByName("count_urls").GetInt("n"));

			// cleaning the database leaves no transaction behind
			oDB.CleanDatabase();
			// The rows committed earlier remain after cleaning: still 2.
			Assert.Equal(2,oDB.ExecQueryByName("count_urls").GetInt("n"));
			oDB.DisConnect();
		}

		[Fact]
		public void PerformanceMonitor_SavesMarksToDatabase()
		{
			EasyDB oDB=OpenDB();
			// Monitoring is switched on only now, so create_tables is not counted. Each named
			// query that follows is counted in oDB.oPerfMon under the group DB_ plus
			// GetDataBaseName, which gives crawl for crawl.db.
			oDB.bMonitorPerformance=true;
			oDB.ExecQueryByName("add_url","a",1);
			oDB.ExecQueryByName("add_url","b",1);
			oDB.ExecQueryByName("count_urls");

			PerformanceMonitor oPM=new PerformanceMonitor("crawler");
			long lMark=oPM.GetMark();
			// Two updates from the same mark count two events for fetch.
			oPM.Update("fetch",lMark);
			oPM.Update("fetch",lMark);
			Assert.StartsWith("fetch=",oPM.MergeIntoQueryString());
			// Each monitor saves its own rows, and EasyDB's monitor writes through the same
			// database it measures.
			oPM.SaveData(oDB);
			oDB.oPerfMon.SaveData(oDB);
			// Saving the counters must not switch monitoring off.
			Assert.True(oDB.bMonitorPerformance);

			// There are three rows, ordered by name: add_url with cnt 2, count_urls, and fetch
			// with cnt 2. get_perfmon itself runs after the saves, so it does not appear.
			QueryResult oResult=oDB.ExecQueryByName("get_perfmon");
			Assert.Equal(3,oResult.iRows);
			Assert.Equal("DB_crawl",oResult.GetString("grp"));
			Assert.Equal("add_url",oResult.GetString("name"));
			Assert.Equal(2,oResult.GetInt("cnt"));
			oResult.NextRow();
			Assert.Equal("count_urls",oResult.GetString("name"));
			oResult.NextRow();
			Assert.Equal("crawler",oResult.GetString("grp"));
			Assert.Equal("fetch",oResult.GetString("name"));
			Assert.Equal(2,oResult.GetInt("cnt"));
			oDB.DisConnect();
		}
	}
}
