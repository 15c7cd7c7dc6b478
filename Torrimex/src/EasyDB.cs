using System;
using System.Collections;
using System.Text.RegularExpressions;

using System.IO;

namespace Torrimex 
{
	/// <summary>
	/// Class that represents easy to use database interface
	/// </summary>
	public class EasyDB
	{
		/// <summary>
		/// Internal type of query
		/// </summary>
		enum QueryType
		{
			/// <summary>
			/// Query has no reader
			/// </summary>
			NonQuery=0,
			/// <summary>
			/// Query has reader (insert/update)
			/// </summary>
			Reader=1,
			/// <summary>
			/// Query has scalar result (single row single column) 
			/// </summary>
			Scalar=2
		}
		/// <summary>
		/// Sleep fragment used in busy loops
		/// </summary>
		private const int BUSY_SLEEP_FRAGMENT=20;

		/// <summary>
		/// Max time to sleep while database is busy
		/// </summary>
		private const int MAX_BUSY_SLEEP=30000;

		/// <summary>
		/// Max number of queries in a queue to be waiting for the database to become available
		/// </summary>
		private const int MAX_QUERY_QUEUE=10;

		/// <summary>
		/// Regular expression for pragma lines
		/// </summary>
		private const string QUERIES_PRAGMA="^\\#(\\w*)(.*)";

		/// <summary>
		/// Regular expression for query parameters (@paramN)
		/// </summary>
		private const string QUERIES_PARAMS="\\@param(\\d\\d|\\d)";

		/// <summary>
		/// Separator between commands in one query
		/// </summary>
		private const char COMMAND_SEPARATOR=';';

		/// <summary>
		/// Max number of database reconnects allowed in one session
		/// </summary>
		private const int MAX_DATABASE_RECONNECTS=50;

		/// <summary>
		/// Max seconds since last successful query
		/// </summary>
		public const int ANTILOCK_MAX_SECONDS_FROM_LAST_SUCCESS=300;

		/// <summary>
		/// Regular expression to match pragma lines
		/// </summary>
		Regex oPragma = new Regex(QUERIES_PRAGMA);

		/// <summary>
		/// Regular expression to match query parameters (@paramN)
		/// </summary>
		Regex oParams = new Regex(QUERIES_PARAMS);

		/// <summary>
		/// Holds true, if database had deadlock
		/// </summary>
		public bool bDeadLock=false;

		/// <summary>
		/// Holds pointer to our database driver implementation
		/// </summary>
		public EasyDBDriver oDriver=null;

		/// <summary>
		/// Holds query cache (parsed and optimized)
		/// </summary>
		private Hashtable oQueryCache=null;

		/// <summary>
		/// A flag that tells if we should monitor performance for each query and report about it in the log
		/// </summary>
		public bool bMonitorPerformance=false;

		/// <summary>
		/// Holds performance monitor for our database
		/// </summary>
		public PerformanceMonitor oPerfMon=null;

		/// <summary>
		/// How many database reconnect did we have in this session?
		/// </summary>
		public int iDatabaseReconnects=0;

		/// <summary>
		/// How many database reconnects were successful?
		/// </summary>
		public int iDatabaseReconnectsSuccess=0;

		/// <summary>
		/// Last success query run
		/// </summary>
		public DateTime oLastSuccess=DateTime.Now.AddYears(-10);

		/// <summary>
		/// Holds true, if database object is available (only one query can run at a time)
		/// </summary>
		private bool bAvailable=true;

		/// <summary>
		/// Holds true, if we are in transaction mode
		/// </summary>
		private bool bTranMode=false;

		/// <summary>
		/// Holds current tran id
		/// </summary>
		private string sCurTranID="";

		/// <summary>
		/// Since when we are in tran mode
		/// </summary>
		private DateTime oTranModeStart=DateTime.Now;

		/// <summary>
		/// Holds true, if query queue is locked
		/// </summary>
		private bool bQueueLock=false;

		/// <summary>
		/// Holds queue of queries pending to run
		/// </summary>
		private ArrayList oQueryQueue=null;

		/// <summary>
		/// Random number generator
		/// </summary>
		private Random oRand=null;

		/// <summary>
		/// Constructor creates database object and sets query filename for future use
		/// 
		/// It will throw an exception if cant open query file
		/// </summary>
		/// <param name="sQueriesFile">Filename that holds all database queries for this application</param>
		public EasyDB(string sQueriesFile)
		{
			oRand=new Random();

			// Query texts keyed by name. GetQueryData looks names up trimmed and lower-cased.
			oQueryCache=new Hashtable();
			// Holds the unique names of queries waiting for the database. The entry at position 0
			// is the next one allowed to run.
			oQueryQueue=new ArrayList();

			// Needs to be here after oQueryCache is initialized
			oRand=new Random();

			// Any exception from loading the query file propagates out of the constructor.
			LoadAllQueries(sQueriesFile);
		}

		/// <summary>
		/// Loads all queries from disk
		/// </summary>
		/// <param name="sQueriesFile"></param>
		private void LoadAllQueries(string sQueriesFile)
		{
			// Entries go straight into the shared cache. GetQueryData later finds them by trimmed,
			// lower-cased name.
			Utils.LoadDataFromINI(sQueriesFile,oQueryCache);
		}

		/// <summary>
		/// Returns driver name
		/// </summary>
		/// <returns></returns>
		public string GetDriverName()
		{
			// Needs Connect to have set the driver first, because oDriver starts as null.
			return(oDriver.GetName());
		}

		/// <summary>
		/// Connects to a database
		/// </summary>
		/// <param name="p_oDriver">Driver implementation to be used</param>
		public void Connect(EasyDBDriver p_oDriver)
		{
			// Set driver object
			this.oDriver=p_oDriver;

			// New performance monitor
			oPerfMon=new PerformanceMonitor("DB_"+oDriver.GetDataBaseName());

			// The performance monitor is created before connecting, so it exists even if the
			// driver's Connect throws.
			oDriver.Connect();
		}

		/// <summary>
		/// Returns database format date
		/// </summary>
		/// <param name="oDate">Date</param>
		/// <returns></returns>
		public static string GetDBDateFormat(DateTime oDate)
		{
			// Month and day are zero-padded but the year is not. Month 3 with day 5 gives
			// ...-03-05, and month 12 with day 25 gives ...-12-25.
			return(oDate.Year.ToString()+"-"+(oDate.Month<10 ? "0":"")+oDate.Month.ToString()+"-"+(oDate.Day<10 ? "0":"")+oDate.Day.ToString());
		}

		/// <summary>
		/// Causes database connection to reconnect
		/// </summary>
		public void ReConnect()
		{
			// The count is checked before it is raised. Calls pass while it is 0 through 50, so 51
			// reconnects are allowed and the 52nd call throws.
			if(this.iDatabaseReconnects>MAX_DATABASE_RECONNECTS)
			{
				throw new Exception("Too many reconnects in this session!");
			}

			this.iDatabaseReconnects++;

			oDriver.ReConnect();

			// Reached only when the driver's ReConnect returned without throwing, so the gap
			// between the two counters is the number of failed attempts.
			this.iDatabaseReconnectsSuccess++;
		}

		/// <summary>
		/// Starts new transaction
		/// </summary>
		/// <returns></returns>
		public string BeginTransaction()
		{
			if(oDriver.IsSupportsTrans()==true)
			{
				// The ID is an MD5 hash of two random numbers and the current tick count, which
				// makes a clash between concurrent transactions unlikely.
				string sID=Utils.GetMD5Hash(oRand.Next(0,int.MaxValue)+"."+oRand.Next(0,int.MaxValue)+"."+DateTime.Now.Ticks);

				// Passing the new ID makes ExecQuery enter transaction mode with it. From then on,
				// when the driver requires a lock, only queries with this ID run until commit or
				// rollback.
				ExecQuery("internal_begin_transaction",oDriver.GetBeginTran(),sID,null);

				return(sID);
			}
			else
			{
				// An empty ID means no transaction, and passing it to later calls runs them
				// outside transaction mode.
				return("");
			}
		}

		/// <summary>
		/// Commit previously started transaction
		/// </summary>
		/// <param name="sTranID">Tran ID previosly obtained</param>
		public void CommitTransaction(string sTranID,string sTranName)
		{
			if(oDriver.IsSupportsTrans()==true)
			{
				// The transaction name becomes part of the query name, so the performance monitor
				// records each named commit separately. The ID must match the open transaction, or
				// ExecQuery waits.
				ExecQuery("internal_commit_transaction_"+sTranName,oDriver.GetCommitTran(),sTranID,null);
			
				// Set the flags
				this.bTranMode=false;
				// These flags are cleared only after the commit query returned. If that query
				// throws, transaction mode stays set.
				this.sCurTranID="";
			}
		}

		/// <summary>
		/// Rolls back transaction because of some error happened in between
		/// </summary>
		/// <param name="sTranID">Tran ID previosly obtained</param>
		public void RollbackTransaction(string sTranID)
		{
			if(oDriver.IsSupportsTrans()==true)
			{
				ExecQuery("internal_rollback_transaction",oDriver.GetRollBackTran(),sTranID,null);

				// Set the flags
				this.bTranMode=false;
				// As with commit, the flags are reset only when the rollback query did not throw.
				this.sCurTranID="";
			}
		}

		/// <summary>
		/// Cleans up database (freeup unused space)
		/// </summary>
		public void CleanDatabase()
		{
			// no transaction id, so no transaction is begun
			ExecQuery("internal_vacuum","vacuum","",null);
		}

		/// <summary>
		/// Sets default on conflict logic
		/// </summary>
		/// <param name="oConflict"></param>
		public void SetOnConflictLogic(OnQueryConflict oConflict)
		{
			// The enum value's name is appended as text, so Abort gives "on conflict Abort".
			ExecQuery("internal_onconflict_logic","on conflict "+oConflict.ToString(),"",null);
		}

		/// <summary>
		/// Resets the conflict behaviour to Abort through the same internal query.
		/// </summary>
		public void SetDefaultOnConflictLogic()
		{
			SetOnConflictLogic(OnQueryConflict.Abort);
		}

		/// <summary>
		/// Executes query
		/// </summary>
		/// <param name="sParams">SQL params</param>
		public QueryResult ExecQueryByName(string sQueryName)
		{
			// The null cast picks the params overload with no arguments, so a query that uses
			// @paramN throws.
			return(ExecQueryByName(sQueryName,(object[])null));
		}

		/// <summary>
		/// Appends a waiting query's unique name while holding the monitor on oQueryQueue and the
		/// bQueueLock flag. The flag is cleared in finally, so a failed add never leaves it set.
		/// </summary>
		private void AddToQueryQueue(string sItem)
		{
			// Wait for unlock
			while(this.bQueueLock==true) {System.Threading.Thread.Sleep(5);}

			// the flag is tested and set by one thread at a time
			lock(oQueryQueue)
			try
			{
				// Lock it
				this.bQueueLock=true;

				// Add to the tail of the queue
				this.oQueryQueue.Add(sItem);
			}
			catch
			{
				// Any failure is replaced by a plain exception with this message, and the inner
				// detail is not passed on.
				throw new Exception("Could not add query to the queue!");
			}
			finally
			{
				// Release the lock
				this.bQueueLock=false;
			}
		}

		/// <summary>
		/// Removes the first entry equal to sItem. ExecQuery makes the names unique, so only this
		/// waiter's entry goes, and removing an absent name does nothing.
		/// </summary>
		private void RemoveFromQueryQueue(string sItem)
		{
			// Wait for unlock
			while(this.bQueueLock==true) {System.Threading.Thread.Sleep(5);}

			// the flag is tested and set by one thread at a time
			lock(oQueryQueue)
			try
			{
				// Lock it
				this.bQueueLock=true;

				// Remove from the queue
				this.oQueryQueue.Remove(sItem);
			}
			catch
			{
				throw new Exception("Could not remove query to the queue!");
			}
			finally
			{
				// Release the lock
				this.bQueueLock=false;
			}
		}

		/// <summary>
		/// Executes query
		/// </summary>
		/// <param name="sParams">SQL params</param>
		public QueryResult ExecQueryByName(string sQueryName,params object[] asParams)
		{
			// Runs outside any transaction by passing an empty transaction ID.
			return(ExecQueryByNameAndTran(sQueryName,"",asParams));
		}

		/// <summary>
		/// Extwcutes query
		/// </summary>
		/// <param name="sQueryName"></param>
		/// <param name="sTranID"></param>
		/// <param name="asParams"></param>
		/// <returns></returns>
		public QueryResult ExecQueryByNameAndTran(string sQueryName,string sTranID,params object[] asParams)
		{
			// The name is resolved to SQL first, so an unknown name throws before any locking or
			// waiting.
			return(ExecQuery(sQueryName,intExecQueryByName(sQueryName,asParams),sTranID,asParams));
		}

		/// <summary>
		/// This is internal check to see, if data object is available to execute queries
		/// </summary>
		/// <param name="sTranID"></param>
		/// <returns></returns>
		private bool IsAvailable(string sTranID)
		{
			// Drivers that handle concurrency themselves skip every lock and transaction check.
			if(oDriver.IsRequiresLock()==false)
			{
				return(true);
			}
			else
			{
				if(this.bAvailable==true)
				{
					// While a transaction is open, only queries carrying its exact ID may run. All
					// others, including ones with an empty ID, wait until commit or rollback
					// clears the mode.
					if(bTranMode==true)
					{
						// Test for empty tran id
						if(sTranID=="")
						{
							return(false);
						}

						// Compare tran ids
						if(sCurTranID==sTranID)
						{
							return(true);
						}
						else
						{
							return(false);
						}
					}
					else
					{
						return(true);
					}
				}
				else
				{
					return(false);
				}
			}
		}

		/// <summary>
		/// Takes the database for a query when IsAvailable allows it (and, when sQueueName is given,
		/// the query is first in the queue), in one step, so that two threads never both take it
		/// </summary>
		/// <param name="sTranID"></param>
		/// <param name="sQueueName"></param>
		/// <returns>true if taken</returns>
		private bool TakeIfAvailable(string sTranID,string sQueueName)
		{
			// Locking on the instance makes the test and the claim one step, so two threads cannot
			// both see the database free and both run.
			lock(this)
			{
				// When a queue name is given, the waiter may take the database only at the head of
				// the queue, which keeps waiters in arrival order.
				if(IsAvailable(sTranID)==false || (sQueueName!=null && oQueryQueue.IndexOf(sQueueName)!=0))
				{
					return(false);
				}

				// This is set even when the driver needs no lock. The finally block in ExecQuery
				// sets it back.
				this.bAvailable=false;

				return(true);
			}
		}

		/// <summary>
		/// Executes query
		/// 
		/// It can throw an exception if there was problem executing query
		/// </summary>
		/// <param name="sQueryName"></param>
		/// <param name="sSQL"></param>
		/// <returns>Data reader</returns>
		public QueryResult ExecQuery(string sQueryName,string sSQL,string sTranID,params object[] asParams)
		{
			// The mark is taken before any waiting, so LockWait and LockTimeout record the time
			// spent waiting for the database.
			long lOuterMark=oPerfMon.GetMark();

			if(TakeIfAvailable(sTranID,null)==false)
			{
				// This is database lock, will wait for a random time and retry
				int iBusy=0;

				// The random number and tick count make the queue entry unique even when the same
				// query waits twice, so RemoveFromQueryQueue removes only this waiter.
				string sQueueName=sQueryName+" ("+oRand.Next().ToString()+"-"+DateTime.Now.Ticks.ToString()+")";

				// Throws once more than MAX_QUERY_QUEUE are waiting. Up to eleven queries can
				// queue, and the twelfth caller fails at once.
				if(this.oQueryQueue.Count>MAX_QUERY_QUEUE)
				{
					throw new Exception("Database is locked and the query queue is full! Max allowed - "+MAX_QUERY_QUEUE);
				}

				AddToQueryQueue(sQueueName);

				for(;;)
				{
					// The value returned by each delay adds up in iBusy. The loop gives up once
					// the total reaches MAX_BUSY_SLEEP.
					iBusy+=Utils.FractionalDelay(MAX_BUSY_SLEEP,BUSY_SLEEP_FRAGMENT,ref this.bAvailable);

					// the transaction rule holds here too, so a query from outside waits for its end
					if(TakeIfAvailable(sTranID,sQueueName))
					{
						// Leaving the queue right after taking the database lets the next waiter
						// become the head.
						RemoveFromQueryQueue(sQueueName);

						oPerfMon.Update("LockWait",lOuterMark);
						break;
					}

					// The timeout is checked after the take attempt, so a waiter still gets one
					// last try at the limit.
					if(iBusy>=MAX_BUSY_SLEEP)
					{
						RemoveFromQueryQueue(sQueueName);

						oPerfMon.Update("LockTimeout",lOuterMark);

						// The queue size in this message is read after this waiter has already
						// left the queue.
						throw(new Exception("Database is still locked! Could not run query: "+sQueryName+" Queue size: "+oQueryQueue.Count));
					}
				}
			}

			long lMark=oPerfMon.GetMark();

			// Run it internally!
			try
			{
				// Set again for the path that did not wait. When the driver needs no lock, this
				// still marks the object busy until finally runs.
				this.bAvailable=false;

				// Init tran mode if needed
				if(sTranID!="" && bTranMode==false)
				{
					// The first query with a non-empty ID while no transaction is open starts
					// transaction mode for that ID. This is how BeginTransaction takes effect.
					this.bTranMode=true;
					this.sCurTranID=sTranID;
					this.oTranModeStart=DateTime.Now;
				}

				// Returning from inside try still runs finally, which frees the database and
				// records timing.
				return(intExecQuery(sQueryName, sSQL, asParams));
			}
			catch(Exception e)
			{
				// ToString is searched rather than Message, so the text of inner exceptions is
				// matched too.
				if(e.ToString().IndexOf("attempt to write a readonly database")!=-1)
				{
					bDeadLock=true;

					Utils.WriteLine("***************************************");
					Utils.WriteLine("CRITICAL ERROR -- DATABASE SOMEHOW TURNED INTO READ ONLY MODE!!!!");
					Utils.WriteLine("***************************************");
				}

				// A lock error marks the object deadlocked without trying a reconnect.
				if(e.ToString().IndexOf("database is locked")!=-1)
				{
					bDeadLock=true;
				}
				else if(e.ToString().IndexOf("library routine called out of sequence")!=-1)
				{
					try
					{
						Utils.WriteLine("library routine called out of sequence Exception! We are going to reconnect to database");

						// A successful reconnect leaves bDeadLock unchanged, and the original
						// error is still thrown below.
						ReConnect();

						// We cant retry on this exception! It can generate endless recursion!
					}
					catch(Exception ex)
					{
						Utils.WriteLine("Failed to reconnect to database due to: "+ex);

						// A failed reconnect counts as deadlock, and so does passing the limit in
						// ReConnect.
						bDeadLock=true;
					}
				}

				if(bDeadLock==true)
				{
					Utils.WriteLine("Database is now considered to be deadlocked. Error: "+e);
				}

				// The error is rethrown as a new Exception whose message is the full text of the
				// original, so callers cannot catch it by its original type.
				throw new Exception(e.ToString());
			}
			finally
			{
				// Update performance monitor
				if(this.bMonitorPerformance==true)
				{
					// Timing starts at lMark, so it covers only execution and not the wait. It is
					// recorded even when the query threw.
					oPerfMon.Update(sQueryName,lMark);
				}

				// We are done
				bAvailable=true;
			}
		}

		/// <summary>
		/// Internal query execution implementation
		/// </summary>
		/// <param name="sQueryName"></param>
		/// <returns></returns>
		private string intExecQueryByName(string sQueryName,params object[] asParams)
		{
			// Get (preloaded) query
			return(GetQueryData(sQueryName.ToLower()));
		}

		/// <summary>
		/// Internal query execution implementation
		/// </summary>
		/// <param name="sQueryName"></param>
		/// <param name="sSQL"></param>
		/// <returns></returns>
		private QueryResult intExecQuery(string sQueryName,string sSQL,params object[] asParams)
		{
			// Get its SQL parameter bindings
			Hashtable oBindings=new Hashtable();

			// Split in one or more pieces on the separator char
			string[] sqList=sSQL.Split(COMMAND_SEPARATOR);
			
			// Each piece between separators is processed as its own command. oBindings collects
			// #SUPRESSERROR patterns across all pieces, so a pattern from an earlier piece also
			// covers later ones.
			foreach(string sQuery in sqList)
			{
				string sQ="";
				bool bOperation=false;
				bool bEscape=true;
				QueryType eType=QueryType.NonQuery;

				// Lines are handled in order, so #MODE affects only the lines after it. The query
				// type applies to the whole command once all its lines are read.
				foreach (string sLine in sQuery.Split('\n'))
				{
					// Lines are trimmed, so indentation is dropped and "#" only has to come first
					// after leading whitespace.
					string sL=sLine.Trim();

					if(bOperation)
					{
						continue;
					}

					Match mPragmaMatch=oPragma.Match(sL);
			
					if(mPragmaMatch.Success==true)
					{
						// pragma here
						string sPragma=mPragmaMatch.Groups[1].Value.ToUpper().Trim();
						string sValue=mPragmaMatch.Groups[2].Value.Trim();
			
						switch(sPragma)
						{
							case "MODE":
								switch(sValue.ToLower().Trim())
								{
									case "escape_off":
										bEscape=false;
									break;
									case "escape_on":
										bEscape=true;
									break;
									default:
										throw new Exception("Unsupported parameter '"+sValue+"' in pragma "+sPragma+"!");
								}
							break;
							// The value is a regular expression tested against the error message
							// if this command fails. Hashtable.Add throws if the same pattern is
							// declared twice in one call.
							case "SUPRESSERROR":
								// We catch it by its error code later
								oBindings.Add(sValue,"");
							break;
							// "select" returns all rows, "scalar" at most one row, and "insert"
							// runs without a result. Any other value throws.
							case "QUERYTYPE":
								switch(sValue.ToLower().Trim())
								{
									case "select":
										eType=QueryType.Reader;
									break;
									case "scalar":
										eType=QueryType.Scalar;
									break;
									case "insert":
										eType=QueryType.NonQuery;
									break;
									default:
										throw new Exception("Unsupported parameter '"+sValue+"' in pragma "+sPragma+"!");
								}
							break;
							default:
								throw new Exception("Unsupported pragma: "+sL);
						}
					}
					else
					{
						// Check for paramN pragma
						MatchCollection oMatches=oParams.Matches(sL);
			
						IEnumerator oMatchEnumerator=oMatches.GetEnumerator();
						Hashtable oReplacements=new Hashtable();
						Hashtable oTwoDigitReplacements=new Hashtable();
			
						while (oMatchEnumerator.MoveNext()) 
						{
							Match oMatch = (Match)oMatchEnumerator.Current;
							if (oMatch.Success==true) 
							{
								// Checked per match, so a line without @paramN needs no
								// parameters.
								if(asParams==null || asParams.Length==0)
								{
									throw new Exception("This query requires parameters but none were provided!");
								}
			
								// Extract index
								string sParam = oMatch.Groups[0].Value;
			
								char[] cIndex = sParam.ToCharArray();
			
								int iIndex = 0;
			
								// Digits become a zero-based index: "@param1" gives 0 and
								// "@param9" gives 8. "@param10" gives ('1'-49+1)*10 + ('0'-49) =
								// 9, and "@param12" gives 11. Only the last two characters are
								// examined.
								if(Char.IsNumber(cIndex[cIndex.Length-2])) 
								{
									iIndex = (cIndex[cIndex.Length-2] - (byte)49 + 1)*10;
								}
			
								if(Char.IsNumber(cIndex[cIndex.Length-1])) 
								{
									iIndex+=(cIndex[cIndex.Length-1] - (byte)49);
								}
			
								// The index must fall inside asParams, so @paramN needs at least N
								// arguments.
								if(asParams.Length<=iIndex) 
								{
									throw new Exception("This query requires parameter '"+sParam+"' but it was not provided!");
								}
			
								// Replace it
								string sReplacement=asParams[iIndex].ToString();
			
								// Values are inserted as their ToString text. Doubling single
								// quotes keeps a value inside an SQL string literal, and #MODE
								// escape_off inserts it unchanged.
								if(bEscape==true)
								{
									sReplacement=sReplacement.Replace("'","''");
								}

								// Two-digit parameters have to be replaced first
								if (iIndex >= 9)
									oTwoDigitReplacements[sParam] = sReplacement;
								else
									oReplacements[sParam] = sReplacement;
							}
						}

						// Two-digit parameters have to be replaced first
						if (oTwoDigitReplacements.Count > 0)
						{
							// Two-digit names go first because "@param1" is a prefix of
							// "@param12". Replacing the short name first would leave a stray "2"
							// after the value of @param1.
							foreach(string sParam in oTwoDigitReplacements.Keys)
							{
								sL=sL.Replace(sParam,(string)oTwoDigitReplacements[sParam]);
							}
						}

						if(oReplacements.Count>0)
						{
							foreach(string sParam in oReplacements.Keys)
							{
								// Replace swaps every occurrence on the line, so a name used twice
								// gets the same value both times.
								sL=sL.Replace(sParam,(string)oReplacements[sParam]);
							}
						}
			
						// Append to query
						sQ=sQ+sL+"\n";
			
						// Close
						oMatches=null;
						oMatchEnumerator=null;
					}
				}

				// Catch the whole level
				try
				{
					// A Reader or Scalar command returns at once, so commands after it in the same
					// SQL never run. Non-queries fall through to the next command.
					switch(eType)
					{
						case QueryType.Reader:
							return(ExecReader(sQ));
						case QueryType.Scalar:
							return(ExecScalarReader(sQ));
						default:
							ExecNonQuery(sQ);
						break;
					}
				}
				catch(Exception e)
				{
					// On failure, the message is tested against every #SUPRESSERROR pattern. A
					// match swallows the error, and the loop goes on with the next command.
					bool bSupressed=false;

					// Check supressed errors (we should be on the last step at this point)
					foreach(string sRegExp in oBindings.Keys)
					{
						// Find matches
						Regex oCodeRegExp=new Regex(sRegExp);

						Match oMatch = oCodeRegExp.Match(e.Message);

						// We have match, dont rethrow!
						if(oMatch.Success==true)
						{
							bSupressed=true;
							break;
						}
					}

					// Rethrow
					if(bSupressed==false)
					{
						// Logs the query name and the substituted SQL before wrapping and
						// rethrowing.
						Utils.WriteLine("Can't execute query '{0}': {1} - {2}  - SQL: {3}",sQueryName,e.Message,e.ToString(),sQ);
						throw new Exception(e.ToString());
					}
				}
			}

			// Reached when every command was a non-query or had its error suppressed, so callers
			// get null.
			return(null);
		}

		/// <summary>
		/// Executes given query
		/// </summary>
		/// <param name="sSQL"></param>
		private void ExecNonQuery(string sSQL)
		{
			oDriver.ExecNonQuery(sSQL);
		}

		/// <summary>
		/// Executes scalar query
		/// </summary>
		/// <param name="sSQL"></param>
		private QueryResult ExecScalarReader(string sSQL)
		{
			// Passes 1 as iMaxRows, where the plain reader passes -1.
			return(ExecReader(sSQL,1));
		}

		/// <summary>
		/// Executes select query and return its reader
		/// </summary>
		/// <param name="sSQL"></param>
		private QueryResult ExecReader(string sSQL)
		{
			return(ExecReader(sSQL,-1));
		}

		/// <summary>
		/// Executes reader
		/// </summary>
		/// <param name="sSQL"></param>
		/// <param name="iMaxRows">Max rows to return</param>
		/// <returns></returns>
		private QueryResult ExecReader(string sSQL,int iMaxRows)
		{
			return(oDriver.ExecReader(sSQL,iMaxRows));
		}

		/// <summary>
		/// Opens database in a write mode and get it ready for query execution
		/// </summary>
		/// <param name="sSQL"></param>
		private void ExecWriter(string sSQL)
		{
			throw new Exception("ExecWriter not implemented!");
		}

		/// <summary>
		/// Returns query by its name
		/// 
		/// It will throw an exception if it cant find query by its name
		/// </summary>
		/// <param name="p_sQueryName"></param>
		/// <returns></returns>
		public string GetQueryData(string p_sQueryName)
		{
			// Trimming and lower-casing make lookups ignore case and surrounding spaces in the
			// caller's name.
			string sQueryName=p_sQueryName.Trim().ToLower();

			// Check if query with such name is defined
			if(oQueryCache.ContainsKey(sQueryName)==false)
			{
				// The message shows the name as the caller gave it.
				throw new Exception("Could not find in config Query named '"+p_sQueryName+"!");
			}

			// return from cache
			return((string)oQueryCache[sQueryName]);
		}

		/// <summary>
		/// Destructor
		/// </summary>
		~EasyDB()
		{
			// Collection also disconnects the driver and saves performance data when monitoring is
			// on.
			DisConnect();
		}

		/// <summary>
		/// Closes open objects
		/// </summary>
		public void DisConnect()
		{
			// Dont throw an exception if thjere is disk error
			try
			{
				// Any failure in saving is ignored so that the driver disconnect below still runs.
				if(bMonitorPerformance==true && this.oPerfMon!=null)
				{
					oPerfMon.SaveData(this);
				}
			}
			catch
			{
			}

			// only a connected driver is disconnected
			if(oDriver!=null)
				oDriver.DisConnect();
		}
	}

	/// <summary>
	/// Query results returned from database
	/// </summary>
	public class QueryResult
	{
		/// <summary>
		/// Holds data for rows
		/// </summary>
		private Hashtable oRow=null;

		/// <summary>
		/// Holds data for columns
		/// </summary>
		private string[] sData=null;

		/// <summary>
		/// Holds column names
		/// </summary>
		private ArrayList oColNames=new ArrayList();

		/// <summary>
		/// Holds data for columns
		/// </summary>
		private MemoryStream oData=null;

		/// <summary>
		/// Holds binary reader
		/// </summary>
		private BinaryReader oBR=null;

		/// <summary>
		/// Internal pointer to row
		/// </summary>
		private int iCurRow=-1;

		/// <summary>
		/// How many rows in query result
		/// </summary>
		public int iRows=0;

		/// <summary>
		/// How many columns in query result
		/// </summary>
		public int iColumns=0;

		/// <summary>
		/// Constructor
		/// </summary>
		public QueryResult()
		{
		}

		/// <summary>
		/// Destructor
		/// </summary>
		~QueryResult()
		{
			// Releases the stream, the reader and the column map when the object is collected.
			Close();
		}

		/// <summary>
		/// Saves query results as a CSV file
		/// </summary>
		/// <param name="sFileName"></param>
		/// <returns></returns>
		public bool SaveQueryResult(string sFileName)
		{
			// Comma is the default delimiter.
			return(SaveQueryResult(sFileName,','));
		}
		/// <summary>
		/// Saves query results as a CSV file
		/// </summary>
		/// <param name="sFileName"></param>
		/// <param name="cDelim"></param>
		/// <returns></returns>
		public bool SaveQueryResult(string sFileName,char cDelim)
		{
			// oRow is null before LoadAll and after Close. In that case no file is written, but
			// true is still returned.
			if(this.oRow!=null)
			{
				FileIO oOut=new FileIO();

				oOut.OpenNewFileForWriting(sFileName);

				// Dump the header
				ArrayList aCols=this.GetColumns();

				string sCSV="";

				// The header line holds the column names in reader order, lower-cased by LoadAll.
				for(int i=0;i<aCols.Count;i++)
				{
					if(i>0)
					{
						sCSV+=cDelim;
					}

					sCSV+=(string)aCols[i];
				}

				oOut.WriteLine(sCSV);

				// All rows (an empty result has none), from the first one even if some were read already
				this.oData.Position=0;
				// Rewinding the stream and setting iCurRow to 0, then reading one row, puts the
				// first row in sData whatever was read before.
				this.iCurRow=0;
				// The if guards the do-while: with no rows, NextRow returns false and only the
				// header is written.
				if(this.NextRow())
				do
				{
					sCSV="";

					int iCol=0;
					foreach(string sColName in aCols)
					{
						if(iCol>0)
						{
							sCSV+=cDelim;
						}

						// Trim drops surrounding whitespace, including a stray carriage return.
						string sValue=GetString(sColName).Trim(); // Fix for SQLLite on mono - it returns CR in CR-LF
						// a value holding the delimiter, a quote or a line break is quoted, its quotes doubled
						if(sValue.IndexOfAny(new char[]{cDelim,'"','\r','\n'})!=-1)
						{
							// With a comma delimiter, the value say "hi", ok is written as "say
							// ""hi"", ok".
							sValue="\""+sValue.Replace("\"","\"\"")+"\"";
						}

						sCSV+=sValue;

						iCol++;
					}
					oOut.WriteLine(sCSV);
				}
				while(this.NextRow());

				oOut.CloseFile();
			}

			// The result is always true, and errors come only as exceptions.
			return(true);
		}

		/// <summary>
		/// Closes all objects and data
		/// </summary>
		public void Close()
		{
			// Close stream
			if(this.oData!=null)
			{
				// Each member is nulled after closing, so calling Close again does nothing.
				this.oData.Close();
				oData=null;
			}

			// Close reader
			if(this.oBR!=null)
			{
				this.oBR.Close();
				oBR=null;
			}

			// Close columns
			if(this.oRow!=null)
			{
				this.oRow.Clear();
				this.oRow=null;
			}
		}

		/// <summary>
		/// Fetches the next row (and loads its data)
		/// </summary>
		public bool NextRow()
		{
			// The stream holds each row as one length-prefixed string per column, so reading stops
			// when the position reaches the end.
			if(oData.Position<oData.Length)
			{
				for(int i=0;i<oColNames.Count;i++)
				{
					sData[i]=null;
					// Reads exactly one string per column, in the order LoadAll wrote them.
					sData[i]=oBR.ReadString();
				}

				// iCurRow counts rows read since the last reset, and -1 means none yet.
				this.iCurRow++;

				return(true);
			}
			else
			{
				return(false);
			}
		}

		/// <summary>
		/// Adds all data from reader
		/// </summary>
		/// <param name="oRdr"></param>
		public bool LoadAll(EasyDBDataReader oRdr)
		{
			// Load it into our own object
			try
			{
				// Any earlier stream and reader are closed so that one QueryResult can be loaded
				// again.
				if(oData!=null)
				{
					oData.Close();
					oData=null;
				}

				if(oBR!=null)
				{
					oBR.Close();
					oBR=null;
				}

				oData=new MemoryStream();

				// BinaryWriter writes each string with a length prefix, which
				// BinaryReader.ReadString reads back in NextRow.
				BinaryWriter oBW=new BinaryWriter(this.oData);

				// After clearing, the Count test below is always true, so the column names are
				// rebuilt on every load.
				this.oColNames.Clear();

				// Init data row
				object[] asData=new object[oRdr.GetFieldCount()];
			
				// The column buffer is allocated only on the first load and kept afterwards.
				if(sData==null)
				{
					sData=new string[asData.Length];
				}
			
				if(oRow==null)
				{
					oRow=new Hashtable();
				}
				else // Reset columns information
				{
					oRow.Clear();
				}

				if(oColNames.Count==0)
				{
					for(int i=0;i<asData.Length;i++)
					{
						// Names are stored lower-cased, and oRow maps each name to its column
						// index for GetString.
						string sColName=oRdr.GetName(i).ToLower();
						oRow[sColName]=i;
						oColNames.Add(sColName);
					}
				}

				// Add all rows to the memory stream
				while(oRdr.Read() == true)
				{
					// Read whole row
					oRdr.GetValues(asData);
							
					// GetValues fills the array sized from GetFieldCount, and each row must match
					// the column count.
					if(asData.Length!=this.oColNames.Count)
					{
						throw new Exception("Rows length and ColNames count do not match!");
					}
				
					// Add new row with data
					for(int i=0;i<asData.Length;i++)
					{
						// Every value is stored as its ToString text, so column types are lost and
						// numbers come back as strings.
						oBW.Write(asData[i].ToString());
					}
							
					this.iRows++;
				}

				this.oData.Position=0;

				// Shrinking the capacity to the written length releases the unused part of the
				// buffer.
				this.oData.Capacity=(int)this.oData.Length;

				this.oBR=new BinaryReader(this.oData);
			}
			catch(Exception e)
			{
				// Any failure is rethrown as a new Exception holding the original text.
				throw new Exception(e.ToString());
			}

			this.iCurRow=0;
			
			// Loads the first row into sData. The result is false when the reader had no rows,
			// though the columns are still known.
			return(NextRow());
		}

		/// <summary>
		/// Returns data from current row
		/// </summary>
		/// <param name="sColumn"></param>
		/// <returns></returns>
		public string GetString(string sColumn)
		{
			return(GetString(sColumn,""));
		}

		/// <summary>
		/// Returns string value
		/// </summary>
		/// <param name="sColumn"></param>
		/// <param name="sDefaultValue"></param>
		/// <returns></returns>
		public string GetString(string sColumn,string sDefaultValue)
		{
			// There is no data loaded from the cache
			if(this.iCurRow==-1)
			{
				// With no row loaded yet, the first one is fetched on demand, and an empty result
				// gives the default.
				if(NextRow()==false)
				{
					return(sDefaultValue);
				}
			}

			int iIndex=-1;

			// used existing column or lower case
			if(oRow.Contains(sColumn)==true)
			{
				// The exact name is tried first, then the lower-cased one, since LoadAll stores
				// names lower-cased. So "UserId" finds "userid".
				iIndex=(int)oRow[sColumn];
			}
			else if(oRow.Contains(sColumn.ToLower())==true)
			{
				iIndex=(int)oRow[sColumn.ToLower()];
			}

			// Unknown columns and null slots return the default instead of throwing.
			if(iIndex==-1 || sData[iIndex]==null)
			{
				return(sDefaultValue);
			}

			return(sData[iIndex]);
		}

		/// <summary>
		/// Returns list of columns in QueryResult object
		/// </summary>
		/// <returns>ArrayList with columns names as they were returned from database</returns>
		public ArrayList GetColumns()
		{
			// The list itself is returned, not a copy, so a caller that changes it changes this
			// result's columns.
			if(this.oColNames!=null)
			{
				return(this.oColNames);
			}
			else
			{
				return(new ArrayList());
			}
		}

		/// <summary>
		/// Returns integer value
		/// </summary>
		/// <param name="sColumn"></param>
		/// <returns></returns>
		public int GetInt(string sColumn)
		{
			// Zero is the default.
			return(GetInt(sColumn,0));
		}

		/// <summary>
		/// Returns integer value
		/// </summary>
		/// <param name="sColumn"></param>
		/// <param name="iDefaultValue"></param>
		/// <returns></returns>
		public int GetInt(string sColumn,int iDefaultValue)
		{
			try
			{
				// A missing column yields an empty string from GetString, which fails to parse, so
				// the default is returned. The same happens for any text that is not a whole
				// number.
				return(int.Parse(GetString(sColumn)));
			}
			catch
			{
				return(iDefaultValue);
			}
		}
	}
}
