/*
 * Wraps a provider transaction begun by DBConnection.BeginTransaction, exposes it so that commands
 * can be attached to it, and turns Commit and Rollback failures into DBException.
 */
using System;
using System.Data.Common;
using VistaDB;
using VistaDB.Diagnostic;

namespace LanleLia.Squid.Database
{
    public class DBTransaction : MarshalByRefObject
    {
        private DbTransaction transaction;
        /// <summary>
        /// Read by DBConnection.BuildCommand to bind each command to this transaction.
        /// </summary>
        public DbTransaction Transaction
        {
            get
            {
                return transaction;
            }
        }


        public DBTransaction(DbTransaction trans)
        {
            transaction = trans;
        }

        /// <summary>
        /// Any failure, whatever its type, reaches the caller as a DBException that wraps the
        /// original.
        /// </summary>
        public void Commit()
        {
            try
            {
                transaction.Commit();
            }
            catch (VistaDBException vdbe)
            {
                throw new DBException("cannot commit", vdbe);
            }
            catch (DbException dbe)
            {
                throw new DBException("cannot commit", dbe);
            }
            catch (Exception e)
            {
                throw new DBException("cannot commit", e);
            }
        }

        public void Rollback()
        {
            try
            {
                transaction.Rollback();
            }
            catch (VistaDBException vdbe)
            {
                throw new DBException("cannot rollback", vdbe);
            }
            catch (DbException dbe)
            {
                throw new DBException("cannot rollback", dbe);
            }
            catch (Exception e)
            {
                throw new DBException("cannot rollback", e);
            }
        }

        /// <summary>
        /// Errors while disposing are ignored, so Dispose can follow a failed Commit or Rollback.
        /// </summary>
        public void Dispose()
        {
            try
            {
                transaction.Dispose();
            }
            catch (Exception e)
            {
            }
        }
    }
}
