using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using HotelBookingEngine;

namespace Core
{
    /// <summary>
    /// Joins supplier hotels with the static rows of HotelInfo.
    /// </summary>
    public static class HotelProperty
    {
        /// <summary>
        /// Looks the stay's supplier hotel code up in map. Found: HotelCode becomes
        /// "GTHotelId|code" and the static name, rating and coordinates fill the stay. Not found:
        /// HotelCode becomes "|code", which the caller skips.
        /// </summary>
        public static void GetCommonHotelInfo_V1(Dictionary<string, DataRow> map, ref HotelSearchRS response, ref HotelStay stay, string supplierColumnName)
        {
            BasicPropertyInfoType info = stay.BasicPropertyInfo;
            if (!map.TryGetValue(info.HotelCode ?? string.Empty, out DataRow row))
            {
                info.HotelCode = "|" + info.HotelCode;
                return;
            }
            info.HotelCode = row["GTHotelId"] + "|" + info.HotelCode;
            info.HotelName = Text(row, "HotelName");
            info.StarRating = Text(row, "StarRating");
            info.Latitude = Text(row, "Latitude");
            info.Longitude = Text(row, "Longitude");
            if (!string.IsNullOrEmpty(info.StarRating) && (response.Filter.HotelRating == null || !response.Filter.HotelRating.Split(',').Contains(info.StarRating)))
                response.Filter.HotelRating = response.Filter.HotelRating + (string.IsNullOrEmpty(response.Filter.HotelRating) ? "" : ",") + info.StarRating;
        }

        /// <summary>The rating of a category text stripped to its number ("4", "3.5"), else "".</summary>
        public static string GetStarRating(string category)
        {
            return decimal.TryParse(category, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal rating) ? rating.ToString(CultureInfo.InvariantCulture) : string.Empty;
        }

        /// <summary>Fills the hotel's static fields from the first row of ds.</summary>
        public static void GetHotelData(ref HotelRoomRS response, DataSet ds, ref BasicAmenity roomAmenities, ref string otherAmenities)
        {
            if (ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0)
                return;
            DataRow row = ds.Tables[0].Rows[0];
            response.HotelName = Text(row, "HotelName");
            response.StarRating = Text(row, "StarRating");
            response.Latitude = Text(row, "Latitude");
            response.Longitude = Text(row, "Longitude");
            roomAmenities.Amenities = Text(row, "RoomAmenities");
            otherAmenities = Text(row, "Facilities");
        }

        /// <summary>Fills the response's city fields from the requested city.</summary>
        public static void GetCityInfo(ref HotelRoomRS response, HotelCity city)
        {
            response.GTCityId = city.GTCityId;
            response.CountryCode = city.CountryCode;
        }

        static string Text(DataRow row, string column)
        {
            return row[column] == DBNull.Value ? null : row[column].ToString();
        }
    }

    /// <summary>
    /// Maps supplier board names to the master meal names that Request.MealType holds.
    /// </summary>
    public static class MapHotelBoardBasis
    {
        static readonly Dictionary<string, string> masters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "ROOM ONLY", "ROOM ONLY" },
            { "BED AND BREAKFAST", "BED & BREAKFAST" },
            { "HALF BOARD", "HALF BOARD" },
            { "FULL BOARD", "FULL BOARD" },
            { "ALL INCLUSIVE", "ALL INCLUSIVE" }
        };

        /// <summary>The master name of a supplier board name; an unknown name comes back upper case.</summary>
        public static string GetMappedBoardBasis(string boardName)
        {
            return masters.TryGetValue(boardName.Trim(), out string master) ? master : boardName.Trim().ToUpper();
        }

        public static bool IsMasterBoardBasis(string name)
        {
            return masters.ContainsValue(name);
        }
    }

    public static class HotelRoomsInfo
    {
        /// <summary>One display text for the per-room names: each distinct name once.</summary>
        public static string GetHotelRoomInfo(List<string> names)
        {
            return string.Join(", ", names.Distinct());
        }
    }
}
