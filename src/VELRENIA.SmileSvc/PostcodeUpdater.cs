/*
 * Pulls a postcode list from the Gorgeous web service and applies it to the local database in one
 * transaction. Run reads the stored postcode version and rego code from GT.Settings and passes
 * them to WS.GetPostCodeList. Each returned entry goes through SPPostCodeUpdate, which shares
 * Run's connection and transaction. An optional StatusDelegate receives progress and can set
 * Cancel, which rolls everything back. The stored version moves to Info.CurrentVersion only after
 * a commit.
 */
using System;
using System.Data.SqlClient;
using System.Data;

namespace VELRENIA.SmileSvc
{
	/// <summary>
	/// Progress callback that receives a percentage from 0 to 100 and may set Cancel to true to
	/// make the caller stop and roll back.
	/// </summary>
	public delegate void StatusDelegate(int PercentComplete,ref bool Cancel);

	public class PostcodeUpdater
	{
		private PostcodeUpdater()
		{

		}

		public static void Run(StatusDelegate Status)
		{
			int	Count;
			int Version;

            Gorgeous.WS WS;
            Gorgeous.PostCodeInfo Info;


			Version = GT.Settings.PostCodeVersion;
            WS = new Gorgeous.WS();

            Info = WS.GetPostCodeList(GT.Settings.RegoCode, Version);

            // GetUpperBound(0) is -1 for an empty array, so Count is the entry count, and zero
            // ends the run without opening a connection or changing the stored version.
            Count = Info.PostCodes.GetUpperBound(0)+1;

            if (Count == 0) return;

            int	i;
            int	j;
            bool Cancel;

            i = 0;
            j = 0;
            Cancel = false;

            SqlConnection conn = GT.NewConnection();
            SqlTransaction trans = conn.BeginTransaction(IsolationLevel.ReadUncommitted);
            SPPostCodeUpdate SPUpdate = new SPPostCodeUpdate(conn, trans);

            try
            {
                foreach(Gorgeous.PostCode P in Info.PostCodes)
                {
                    SPUpdate.UpdatePostCode(P.ID, P.PostCodeName, P.Suburb, P.StateCode, P.StateName, P.Category, P.Deleted);

                    if (Status != null) 
                    {
                        j++;
                        i++;
                        if (i > 50)
                        {
                            // Integer percentage of rows sent, e.g. 51 of 200 rows reports 25.
                            Status((j*100)/Count,ref Cancel);
                            if (Cancel) 
                            {
                                break;
                            }
                        }
                    }
                }
            }
            catch
            {
                // Any failure discards every row sent so far and rethrows, leaving the stored
                // version unchanged so the next run asks with the same version.
                trans.Rollback();
                conn.Close();
                throw;
            }

            if (Cancel) 
            {
                trans.Rollback();
            }
            else
            {
                trans.Commit();
            }
            conn.Close();
            SPUpdate.Dispose();
            WS.Dispose();

			if (!Cancel) 
			{
				// only update the version number if this function was not stopped early.
				GT.Settings.PostCodeVersion = Info.CurrentVersion;
			}
		}
	}
}
