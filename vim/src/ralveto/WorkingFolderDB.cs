/*
 * Keeps one SQLite connection, opened in the constructor on the configured path, and runs caller
 * lambdas inside a transaction on it. try_transaction_rollback always undoes the work of a
 * transaction it started. try_transaction_commit commits only when the lambda returns Result.Ok.
 * Both lock the connection and begin a transaction only when none is open, so a nested call joins
 * the outer one. Both log and convert SQLite, IO and other exceptions into ResultInfo values.
 * FindCadLink, UpdateCadLink and DeleteCadLink run their ProjectLink work through
 * try_transaction_commit and do not look at the ResultInfo it returns. Dispose closes the
 * connection once, and later transaction calls return an error result instead of running.
 */
using System;
using System.IO;
using System.Linq;

using SQLite;
using amazon.lib;
using ralveto.db;


namespace ralveto
{
    public class WorkingFolderDB : IDisposable
    {
        /// <summary>
        /// The only connection of this instance; both transaction helpers also use it as their lock
        /// object, and Dispose sets it to null.
        /// </summary>
        private SQLiteConnection sqliteConnection;

        /// <summary>
        /// Set by Dispose(bool) before the connection is closed, and checked at the start of each
        /// transaction helper and by ThrowIfDisposed.
        /// </summary>
        protected bool _disposed = false;

        public WorkingFolderDB()
        {
            string folderDBPath = Utils.GlobalConfig.WorkingFolderDBPath;
            // storeDateTimeAsTicks makes DateTime columns hold tick counts.
            sqliteConnection = new SQLiteConnection(folderDBPath, storeDateTimeAsTicks: true);
        }

        /// <summary>
        /// Runs func inside a transaction that this method never commits. If this call began the
        /// transaction, the finally block rolls it back whatever func returns or throws, so changes
        /// made here never persist on their own. Returns func's result, or an error ResultInfo
        /// built in a catch block.
        /// </summary>
        public ResultInfo try_transaction_rollback(Func<SQLiteConnection, ResultInfo> func)
        {
            // Returns an error value instead of throwing, so callers get a ResultInfo in every
            // case.
            if (_disposed)
            {
                ResultInfo resInfo = new ResultInfo(Result.UnexpectedError, "WorkingFolderDB disposed", null);
                Log.Write(resInfo.ToString());
                return resInfo;
            }

            SQLiteConnection sqcon = null;
            try
            {
                sqcon = this.sqliteConnection;
            }
            catch (Exception ex)
            {
                Log.Write(ex.ToString());
                return new ResultInfo(Result.UnexpectedError, null, ex);
            }
            
            // Locking the connection lets only one thread at a time run either helper on this
            // instance. The lock is re-entrant, so a func that calls a helper again on the same
            // thread does not deadlock.
            lock (sqcon)
            {
                // When a transaction is already open, as in a nested call, this call joins it and
                // leaves begin, commit and rollback to the call that opened it.
                bool in_transaction = sqcon.IsInTransaction;

                try
                {
                    if (!in_transaction)
                    {
                        sqcon.BeginTransaction();
                    }

                    return func.Invoke(sqcon);
                }
                catch (SQLiteException ex)
                {
                    Log.Write(ex.ToString());
                    // ex.Result is the SQLite result code, carried as text in the returned
                    // ResultInfo.
                    return new ResultInfo(Result.SQLError, ex.Result.ToString(), ex);
                }
                catch (IOException ex)
                {
                    Log.Write(ex.ToString());
                    return new ResultInfo(Result.IOError, null, ex);
                }
                catch (Exception ex)
                {
                    Log.Write(ex.ToString());
                    return new ResultInfo(Result.UnexpectedError, null, ex);
                }
                finally
                {
                    // Runs after func's return value has been taken, so even a successful func's
                    // changes are undone.
                    if (!in_transaction)
                    {
                        sqcon.Rollback();
                    }
                }
            }
        }

        /// <summary>
        /// Runs func in a transaction. If this call opened the transaction, it commits only when
        /// func returns Result.Ok, and rolls back on any other result or on an exception.
        /// Exceptions come back as SQLError, IOError or UnexpectedError results after being logged.
        /// </summary>
        public ResultInfo try_transaction_commit(Func<SQLiteConnection, ResultInfo> func)
        {
            if (_disposed)
            {
                ResultInfo resInfo = new ResultInfo(Result.UnexpectedError, "WorkingFolderDB disposed", null);
                Log.Write(resInfo.ToString());
                return resInfo;
            }

            SQLiteConnection sqcon = null;
            try
            {
                sqcon = this.sqliteConnection;
            }
            catch (Exception ex)
            {
                Log.Write(ex.ToString());
                return new ResultInfo(Result.UnexpectedError, null, ex);
            }

            lock (sqcon)
            {
                bool in_transaction = sqcon.IsInTransaction;

                try
                {
                    if (!in_transaction)
                    {
                        sqcon.BeginTransaction();
                    }

                    ResultInfo result = func.Invoke(sqcon);

                    // A nested call neither commits nor rolls back here; the outermost call
                    // decides for all the joined work.
                    if (!in_transaction)
                    {
                        if (result.res == Result.Ok)
                        {
                            sqcon.Commit();
                        }
                        else
                        {
                            sqcon.Rollback();
                        }
                    }

                    return result;
                }
                catch (SQLiteException ex)
                {
                    Log.Write(ex.ToString());
                    // Only the call that opened the transaction rolls back; an inner failure just
                    // returns its error result to the enclosing func.
                    if (!in_transaction)
                    {
                        sqcon.Rollback();
                    }
                    return new ResultInfo(Result.SQLError, ex.Result.ToString(), ex);
                }
                catch (IOException ex)
                {
                    Log.Write(ex.ToString());
                    if (!in_transaction)
                    {
                        sqcon.Rollback();
                    }
                    return new ResultInfo(Result.IOError, null, ex);
                }
                catch (Exception ex)
                {
                    Log.Write(ex.ToString());
                    if (!in_transaction)
                    {
                        sqcon.Rollback();
                    }
                    return new ResultInfo(Result.UnexpectedError, null, ex);
                }
            }
        }

        /// <summary>
        /// Returns the first ProjectLink whose cad_id matches and whose cad_file_path equals the
        /// lower-cased argument. It returns null when there is no such row, or when the lookup
        /// fails, because the helper's result is not checked.
        /// </summary>
        public ralveto.db.ProjectLink FindCadLink(string cad_id, string cad_file_path)
        {
            ralveto.db.ProjectLink link = null;

            try_transaction_commit((SQLiteConnection dbc) =>
            {
                // The helper has already returned early when disposed. An exception thrown here
                // would be caught by its general catch and logged, leaving link null.
                ThrowIfDisposed();

                // Stored paths are compared exactly, so only rows whose cad_file_path was stored
                // in lower case can match.
                cad_file_path = cad_file_path.ToLowerInvariant();
                TableQuery<ralveto.db.ProjectLink> query = dbc.Table<ralveto.db.ProjectLink>().Where(row => row.cad_file_path == cad_file_path && row.cad_id == cad_id);
                if (query != null && query.Count() > 0)
                {
                    link = query.First();
                }

                return ResultInfo.Ok;
            });

            return link;
        }

        /// <summary>
        /// Upserts a ProjectLink keyed by cad_file_path and cad_id after import.Normalise(). relink
        /// is false when no row existed and true when several existed. With a single row it is true
        /// if bucketName, folderName, cad_id or cad_file_path differed, and null if they all
        /// matched. It is also null when the transaction fails before setting it. Returns import,
        /// or null on failure.
        /// </summary>
        public ralveto.db.ProjectLink UpdateCadLink(ralveto.db.ProjectLink import, out bool? relink)
        {
            ralveto.db.ProjectLink res = null;
            relink = null;
            bool? update = null;
            
            try_transaction_commit((SQLiteConnection dbc) =>
            {
                import.Normalise();

                TableQuery<ralveto.db.ProjectLink> query = dbc.Table<ralveto.db.ProjectLink>().Where(row => row.cad_file_path == import.cad_file_path && row.cad_id == import.cad_id);
                if (query != null)
                {
                    // Exactly one match: that row is overwritten in place.
                    if (query.Count() == 1)
                    {
                        ralveto.db.ProjectLink row = query.First();
                        // Any difference marks the link as changed for the caller. A row with
                        // identical values is still rewritten below.
                        if (!string.Equals(import.bucketName, row.bucketName) ||
                            !string.Equals(import.folderName, row.folderName) ||
                            !string.Equals(import.cad_id, row.cad_id) ||
                            !string.Equals(import.cad_file_path, row.cad_file_path))
                        {
                            update = true;
                        }

                        // replace the old value
                        import.id = row.id;
                        // Copying the row's id first makes Update replace the existing row rather
                        // than miss it.
                        dbc.Update(import);
                    }
                    else
                    {
                        // Zero or several matches: every match is deleted and one fresh row
                        // inserted. For example, three matches give update true, three deletes and
                        // one insert; zero matches give update false and one insert.
                        update = query.Count() > 0;
                        foreach(ralveto.db.ProjectLink row in query)
                        {
                            dbc.Delete<ralveto.db.ProjectLink>(row.id);
                        }
                        dbc.Insert(import);
                    }
                }
                else // if (query == null)
                {
                    update = false;
                    dbc.Insert(import);
                }
                res = import;

                return ResultInfo.Ok;
            });

            // An out parameter cannot be used inside a lambda, so the lambda sets a local and it
            // is copied here afterwards.
            relink = update;
            return res;
        }

        /// <summary>
        /// Deletes by import.id only. The caller is not told whether a row existed or whether the
        /// delete failed.
        /// </summary>
        public void DeleteCadLink(ralveto.db.ProjectLink import)
        {
            try_transaction_commit((SQLiteConnection dbc) =>
            {
                dbc.Delete<ralveto.db.ProjectLink>(import.id);
                return ResultInfo.Ok;
            });
        }

        /// <summary>
        /// Same as Dispose.
        /// </summary>
        public void Close()
        {
            this.Dispose();
        }

        public void Dispose()
        {
            this.Dispose(true);
            // This object will be cleaned up by the Dispose method.
            // Therefore, you should call GC.SupressFinalize to
            // take this object off the finalization queue
            // and prevent finalization code for this object
            // from executing a second time.
            GC.SuppressFinalize(this);
        }
        // Dispose(bool disposing) executes in two distinct scenarios.
        // If disposing equals true, the method has been called directly
        // or indirectly by a user's code. Managed and unmanaged resources
        // can be disposed.
        // If disposing equals false, the method has been called by the
        // runtime from inside the finalizer and you should not reference
        // other objects. Only unmanaged resources can be disposed.
        protected virtual void Dispose(bool disposing)
        {
            // Check to see if Dispose has already been called.
            if (this._disposed)
                return;

            // If disposing equals true, dispose all managed
            // and unmanaged resources.
            if (disposing)
            {
                // Dispose managed resources.
                SQLiteConnection sqcon = this.sqliteConnection;
                // The field is cleared and the flag set before Close, so later calls see the
                // disposed state even if Close throws. An exception from Close is only logged.
                this.sqliteConnection = null;
                this._disposed = true;
                try
                {
                    sqcon.Close();
                }
                catch (Exception ex)
                {
                    Log.Write("{0}", ex.ToString());
                }
            }
        }

        /// <summary>
        /// Raises ObjectDisposedException with the runtime type name; inside a helper's func that
        /// exception is caught and turned into a result.
        /// </summary>
        protected void ThrowIfDisposed()
        {
            if (this._disposed)
                throw new ObjectDisposedException(this.GetType().FullName);
        }
    }
}
