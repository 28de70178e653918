/*
 * Runs parameterised SQL text against the database named by the StaticData connection string and
 * returns whole result sets. HotelStaticData first sets GTCityId or GTHotelId, then calls the
 * matching query, which reads every column of the HotelInfo rows for that city or hotel.
 */
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;

namespace Core
{
    /// <summary>
    /// SQL Server access through the connection string named StaticData.
    /// </summary>
    public static class Dal
    {
        public enum CommandType
        {
            Query
        }

        /// <summary>
        /// Opens a new connection for each call and disposes it afterwards. parameters must not be
        /// null, because ToArray is called on it. A query that finds no rows still returns a
        /// DataSet holding one empty table.
        /// </summary>
        public static DataSet GetDatByDataSet(CommandType commandType, string sql, List<SqlParameter> parameters)
        {
            DataSet ds = new DataSet();
            using (SqlConnection connection = new SqlConnection(ConfigurationManager.ConnectionStrings["StaticData"].ConnectionString))
            using (SqlCommand command = new SqlCommand(sql, connection))
            {
                command.CommandType = System.Data.CommandType.Text;
                command.Parameters.AddRange(parameters.ToArray());
                // Fill opens and closes the connection itself, so no Open call is needed.
                new SqlDataAdapter(command).Fill(ds);
            }
            return ds;
        }
    }

    /// <summary>
    /// The back end's own static data of hotels (table HotelInfo).
    /// </summary>
    public class HotelStaticData
    {
        public int GTCityId { get; set; }
        public string GTHotelId { get; set; }

        public DataSet GetHotelDetailCityWise()
        {
            // GTCityId must be set before this call. If it is left unset, its default 0 is sent as
            // is.
            return Dal.GetDatByDataSet(Dal.CommandType.Query, "SELECT * FROM HotelInfo WHERE GTCityId = @GTCityId",
                new List<SqlParameter> { new SqlParameter("@GTCityId", GTCityId) });
        }

        public DataSet GetHotelDetailByGTHotelId()
        {
            return Dal.GetDatByDataSet(Dal.CommandType.Query, "SELECT * FROM HotelInfo WHERE GTHotelId = @GTHotelId",
                new List<SqlParameter> { new SqlParameter("@GTHotelId", GTHotelId) });
        }
    }
}
