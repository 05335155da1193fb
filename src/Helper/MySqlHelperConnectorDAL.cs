/*
 * Copies a DataTable into one of three fixed tables on a lane's MySQL database using
 * MySqlConnector's bulk copy. Each public Save method starts the matching private async insert,
 * blocks on it with Wait and returns its bool. The async methods open their own connection from
 * the lane connection string, write every row, and log before and after. Any exception becomes a
 * logged false result, so callers learn of failure only through the return value.
 */
using System;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace DorsaNia.Helper
{
    using MySqlConnector;
    using static DorsaNia.Logic.Common;
    public class MySqlHelperConnectorDAL
    {
        /// <summary>
        /// Blocks the calling thread until DiffBulkInert finishes, and its bool becomes the result.
        /// An exception escaping the wait would arrive wrapped in an AggregateException; it is
        /// discarded and leaves the result false.
        /// </summary>
        public bool SaveDiffFile(DataTable dtData, string LaneConn, string LaneNo)
        {
            bool IsSuccess = false;
            try
            {
                Task<bool> task = DiffBulkInert(dtData, LaneConn,LaneNo);
                task.Wait();
                IsSuccess = task.Result;
            }
            catch
            {
            }
            return IsSuccess;
        }

        /// <summary>
        /// Uses the same blocking pattern as SaveDiffFile, writing to the init table through
        /// InitBulkInert.
        /// </summary>
        public bool SaveInitFile(DataTable dtData, string LaneConn, string LaneNo)
        {
            bool IsSuccess = false;
            try
            {
                Task<bool> task = InitBulkInert(dtData, LaneConn, LaneNo);
                task.Wait();
                IsSuccess = task.Result;
                
            }
            catch
            {
            }
            return IsSuccess;
        }

        /// <summary>
        /// Uses the same blocking pattern, writing plate-number rows through PlateNumberBulkInert.
        /// </summary>
        public bool SavePlateNumberFile(DataTable dtData, string LaneConn, string LaneNo)
        {
            bool IsSuccess = false;
            try
            {
                Task<bool> task = PlateNumberBulkInert(dtData, LaneConn, LaneNo);
                task.Wait();
                IsSuccess = task.Result;

            }
            catch
            {
            }
            return IsSuccess;
        }

        private async Task<bool> DiffBulkInert(DataTable dataTable, string LaneConn, string LaneNo)
        {
            bool IsSuccess = false;
            try
            {
                // dataTable is dereferenced here inside the outer try, so a null table is logged
                // by the outer catch and yields false.
                WriteLog("Going to bulk insert in ihmclblacklistfinaltagdetailstemp, Lane No. " + LaneNo + ". total rows=" + dataTable.Rows.Count, true);
                // The appended option enables local infile loading, which MySqlBulkCopy needs
                // because it sends rows through LOAD DATA LOCAL INFILE. LaneConn must end with a
                // separator for this text to be read as its own option.
                using (MySqlConnection connection = new MySqlConnection(LaneConn + " AllowLoadLocalInfile = True"))
                {
                    try
                    {
                        await connection.OpenAsync();
                        // No column mappings are set, so source columns go to destination columns
                        // by position. The DataTable's column order has to match the table's.
                        MySqlBulkCopy bulkCopy = new MySqlBulkCopy(connection);

                        bulkCopy.DestinationTableName = "ihmclblacklistfinaltagdetailstemp";
                        await bulkCopy.WriteToServerAsync(dataTable);
                        // Reached only when the whole copy completes without an exception.
                        IsSuccess = true;
                        WriteLog("Bulk inserted in ihmclblacklistfinaltagdetailstemp, Lane No. " + LaneNo + ". total rows=" + dataTable.Rows.Count, true);
                    }
                    catch (Exception ex)
                    {
                        WriteLog("DiffBulkInert. Lane No. " + LaneNo + ",  Error=" + ex.ToString(), false);
                    }
                    finally
                    {
                        // Closing in finally releases the connection even when the copy fails, and
                        // the using block then disposes it.
                        await connection.CloseAsync();
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches failures outside the inner block, such as a null table.
                WriteLog("DiffBulkInert. Lane No. " + LaneNo + ",Error=" + ex.ToString(), false);
            }
            return IsSuccess;
        }

        /// <summary>
        /// Follows the same steps as DiffBulkInert, but the rows land in the init table rather than
        /// the temp table.
        /// </summary>
        private async Task<bool> InitBulkInert(DataTable dataTable, string LaneConn, string LaneNo)
        {
            bool IsSuccess = false;
            try
            {
                WriteLog("Going to bulk insert in ihmclblacklistfinaltagdetailsinit, Lane No. " + LaneNo + ". total rows=" + dataTable.Rows.Count, true);
                using (MySqlConnection connection = new MySqlConnection(LaneConn + " AllowLoadLocalInfile = True"))
                {
                    try
                    {
                        await connection.OpenAsync();
                        MySqlBulkCopy bulkCopy = new MySqlBulkCopy(connection);

                        // The init load has its own table, separate from the one DiffBulkInert
                        // fills.
                        bulkCopy.DestinationTableName = "ihmclblacklistfinaltagdetailsinit";
                        await bulkCopy.WriteToServerAsync(dataTable);
                        IsSuccess = true;
                        WriteLog("Bulk inserted in ihmclblacklistfinaltagdetailsinit, Lane No. " + LaneNo + ". total rows=" + dataTable.Rows.Count, true);
                    }
                    catch (Exception ex)
                    {
                        WriteLog("InitBulkInert. Lane No. " + LaneNo + ",  Error=" + ex.ToString(), false);
                    }
                    finally
                    {
                        await connection.CloseAsync();
                    }
                }
            }
            catch (Exception ex)
            {
                WriteLog("DiffBulkInert. Lane No. " + LaneNo + ",Error=" + ex.ToString(), false);
            }
            return IsSuccess;
        }

        /// <summary>
        /// Follows the same steps as DiffBulkInert, loading plate-number rows into their own temp
        /// table.
        /// </summary>
        private async Task<bool> PlateNumberBulkInert(DataTable dataTable, string LaneConn, string LaneNo)
        {
            bool IsSuccess = false;
            try
            {
                WriteLog("Going to bulk insert in mfastagdetailstemp, Lane No. " + LaneNo + ". total rows=" + dataTable.Rows.Count, true);
                using (MySqlConnection connection = new MySqlConnection(LaneConn + " AllowLoadLocalInfile = True"))
                {
                    try
                    {
                        await connection.OpenAsync();
                        MySqlBulkCopy bulkCopy = new MySqlBulkCopy(connection);

                        // Plate-number rows go to a different table from both blacklist loads, so
                        // the column order must match that table instead.
                        bulkCopy.DestinationTableName = "mfastagdetailstemp";
                        await bulkCopy.WriteToServerAsync(dataTable);
                        IsSuccess = true;
                        WriteLog("Bulk inserted in mfastagdetailstemp, Lane No. " + LaneNo + ". total rows=" + dataTable.Rows.Count, true);
                    }
                    catch (Exception ex)
                    {
                        WriteLog("PlateNumberBulkInert. Lane No. " + LaneNo + ",  Error=" + ex.ToString(), false);
                    }
                    finally
                    {
                        await connection.CloseAsync();
                    }
                }
            }
            catch (Exception ex)
            {
                WriteLog("DiffBulkInert. Lane No. " + LaneNo + ",Error=" + ex.ToString(), false);
            }
            return IsSuccess;
        }
    }
}
