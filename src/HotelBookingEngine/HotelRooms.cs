/*
 * The room-level answer to a price request: one hotel with its static details and one RoomsType
 * for each room choice. Each room type carries its price, board, offer, status and flags, plus a
 * CancelPenaltiesType list. Each penalty is a date window with an amount whose basis is either per
 * night or for the full stay.
 */
using System;

namespace HotelBookingEngine
{
    public class HotelRoomRS
    {
        public string EchoToken { get; set; }
        public string TransactionIdentifier { get; set; }
        public DateTime TimeStamp { get; set; }
        /// <summary>
        /// A numeric source id. HotelSource.HotelBeds is 1.
        /// </summary>
        public int SourceId { get; set; }
        public string HotelCode { get; set; }
        public string HotelName { get; set; }
        public string StarRating { get; set; }
        public int GTCityId { get; set; }
        public string CountryCode { get; set; }
        public string CityName { get; set; }
        public string Latitude { get; set; }
        public string Longitude { get; set; }
        public RoomsType[] RoomTypes { get; set; }
    }

    public class BasicAmenity
    {
        /// <summary>Comma-separated room amenities of the hotel.</summary>
        public string Amenities { get; set; }
    }

    public class RoomsType
    {
        public string RoomType { get; set; }
        /// <summary>Rate keys joined by '^', then "|sourceId|" and the encoded total, currency and date.</summary>
        public string RoomTypeCode { get; set; }
        public string BoardBasis { get; set; }
        public string Offer { get; set; }
        public string Status { get; set; }
        public bool CheckCNX { get; set; }
        public bool CheckRatesMandatory { get; set; }
        public decimal TotalPrice { get; set; }
        public CancelPenaltiesType CancelPolicies { get; set; }
        public string FilterMealType { get; set; }
        public BasicAmenity RoomAmenities { get; set; }
        public string OtherFacilities { get; set; }
        public string CnxPolicy { get; set; }
    }

    public class CancelPenaltiesType
    {
        public CancelPenaltyType[] CancelPenalties { get; set; }
    }

    public class CancelPenaltyType
    {
        public AmountPercentType AmountPercent { get; set; }
        /// <summary>
        /// Start and End bound the days when the penalty applies. CancelPolicy never sets Start
        /// earlier than today.
        /// </summary>
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
    }

    public class AmountPercentType
    {
        public decimal Amount { get; set; }
        public AmountPercentTypeBasisType BasisType { get; set; }
    }

    public enum AmountPercentTypeBasisType
    {
        /// <summary>
        /// Nights is the enum's 0 value, so a penalty whose basis is never set reads as Nights, not
        /// FullStay.
        /// </summary>
        Nights,
        FullStay
    }
}
