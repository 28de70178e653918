/*
 * Defines the supplier contract that the booking engine calls, plus the search request and
 * response shapes. A supplier implements IHotel. Search takes a response by ref to fill it with
 * stays and filter values, and Search_Filter works on that response alone. Price, CheckRates, Book
 * and CancelBookingRQRS each take a request and return the supplier's answer as a string. The
 * search request carries the agent's supplier mappings, requested currency and conversion factors
 * alongside Request, which holds the city or hotel, the dates, the meal types and the room
 * candidates. dsHotelData is kept out of the XML and is set in code.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Xml.Serialization;

namespace HotelBookingEngine
{
    /// <summary>
    /// What the booking engine calls on a hotel supplier.
    /// </summary>
    public interface IHotel
    {
        void Search(HotelSearchRQ pSearchRequest, ref HotelSearchRS response);
        void Search_Filter(ref HotelSearchRS response);
        string Price(HotelSearchRQ pSearchRequest, string HotelId);
        string CheckRates(CheckRatesRQ CheckRatesRequest);
        string Book(HotelBookRQ BookRequest);
        string CancelBookingRQRS(HotelCancelRQRS CancelRequest);
    }

    public class HotelSearchRQ
    {
        public string TraceId { get; set; }
        public string EchoToken { get; set; }
        public List<AgentSupplierMapping> AgentSupplierMapping { get; set; }
        public Request Request { get; set; }
        public GeneralInfo GeneralInfo { get; set; }
        public List<CurrencyConversion> CurrencyConversion { get; set; }
        public Agent Agent { get; set; }
        /// <summary>Static hotel rows of the searched city, loaded once per request.</summary>
        [XmlIgnore]
        public DataSet dsHotelData { get; set; }
    }

    public class Request
    {
        /// <summary>Comma-separated master meal names, for example "BED &amp; BREAKFAST".</summary>
        public string MealType { get; set; }
        public HotelRef HotelRef { get; set; }
        public HotelCity HotelCity { get; set; }
        public StayDateRange StayDateRange { get; set; }
        /// <summary>
        /// One entry per room candidate. Each holds guest counts split by PaxCode into adults and
        /// children.
        /// </summary>
        public RoomStayCandidatesType[] Rooms { get; set; }
    }

    public class HotelRef
    {
        public string HotelId { get; set; }
    }

    public class HotelCity
    {
        /// <summary>Supplier city code, or several comma-separated.</summary>
        public string HotelBedsCode { get; set; }
        /// <summary>Comma-separated supplier hotel codes.</summary>
        public string HotelBedsHC { get; set; }
        public int GTCityId { get; set; }
        public string CountryCode { get; set; }
    }

    public class StayDateRange
    {
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
    }

    public class RoomStayCandidatesType
    {
        public GuestCountType[] GuestCounts { get; set; }
    }

    public class GuestCountType
    {
        /// <summary>"10" adults, "8" children.</summary>
        public string PaxCode { get; set; }
        /// <summary>
        /// Count and Age are text. Example: a GuestCountType with PaxCode "8", Count "2" and Age
        /// "5,9" describes two children aged 5 and 9.
        /// </summary>
        public string Count { get; set; }
        /// <summary>Comma-separated child ages.</summary>
        public string Age { get; set; }
        public int Rooms { get; set; }
    }

    public class GeneralInfo
    {
        public string RequestedCurrency { get; set; }
    }

    public class CurrencyConversion
    {
        public string FromCurrency { get; set; }
        public decimal CurrentConversionFactor { get; set; }
    }

    public class Agent
    {
        public string UserName { get; set; }
        /// <summary>Days before the supplier's penalty date that the agent must pay.</summary>
        public int PrePaymentDeadline { get; set; }
    }

    public class AgentSupplierMapping
    {
        public string SupplierCode { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string Currency { get; set; }
    }

    public class HotelSearchRS
    {
        public List<HotelStay> HotelStays { get; set; }
        public Filter Filter { get; set; }
    }

    public class Filter
    {
        public string Meals { get; set; }
        /// <summary>
        /// Distinct star ratings of the matched hotels, comma-separated, growing as stays are
        /// matched. For example, ratings 4, 3.5 and 4 give "4,3.5".
        /// </summary>
        public string HotelRating { get; set; }
    }

    public class HotelStay
    {
        public int SourceId { get; set; }
        public BasicPropertyInfoType BasicPropertyInfo { get; set; }
        /// <summary>
        /// Amounts are decimals here, whereas the rate-check and booking answers carry totals as
        /// strings.
        /// </summary>
        public decimal TotalAmount { get; set; }
        public decimal OriginalAmount { get; set; }
    }

    public class BasicPropertyInfoType
    {
        /// <summary>
        /// Example: supplier code 1234 found in the static rows for hotel 55 becomes "55|1234". If
        /// it is not found, it becomes "|1234".
        /// </summary>
        public string HotelCode { get; set; }
        public string HotelName { get; set; }
        public string StarRating { get; set; }
        public string Latitude { get; set; }
        public string Longitude { get; set; }
        public string Offer { get; set; }
        public string Meals { get; set; }
        public string BedType { get; set; }
        public string CnxPolicy { get; set; }
    }
}
