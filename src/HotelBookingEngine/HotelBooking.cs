/*
 * Request and response shapes for the jobs that follow a search: rate checks, booking and
 * cancellation. Each request carries the trace id and the agent's supplier mappings, and
 * Credentials reads the supplier's api key, secret and currency from those mappings. Booked rooms
 * are BookingRoom entries of named adults and children. Accommodation brings back the RoomTypeCode
 * chosen from a Price answer. For cancellation a single type, HotelCancelRQRS, is sent; besides
 * the two booking references it has CancelId and CancelStatus fields.
 */
using System.Collections.Generic;

namespace HotelBookingEngine
{
    public class CheckRatesRQ
    {
        public string TraceId { get; set; }
        public List<AgentSupplierMapping> AgentSupplierMapping { get; set; }
        /// <summary>
        /// One entry per booked room, listing its guests by first and last name only.
        /// </summary>
        public BookingRoom[] Rooms { get; set; }
        public Accommodation Accommodation { get; set; }
        public GeneralInfo GeneralInfo { get; set; }
        public List<CurrencyConversion> CurrencyConversion { get; set; }
        public StayDateRange StayDateRange { get; set; }
        public Agent Agent { get; set; }
    }

    public class CheckRatesRS
    {
        public string TraceId { get; set; }
        public string Status { get; set; }
        /// <summary>
        /// The total is text here, unlike the decimal amounts of the search answer, so a caller
        /// must parse it before doing any arithmetic.
        /// </summary>
        public string TotalAmount { get; set; }
        public CancelPenaltiesType CancelPolicies { get; set; }
    }

    public class Accommodation
    {
        /// <summary>The RoomTypeCode of the room type chosen from Price.</summary>
        public string RoomTypeCode { get; set; }
    }

    public class BookingRoom
    {
        public Pax[] Adults { get; set; }
        public Pax[] Childs { get; set; }
    }

    public class Pax
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
    }

    public class HotelBookRQ
    {
        public string TraceId { get; set; }
        public List<AgentSupplierMapping> AgentSupplierMapping { get; set; }
        public string FileBookingId { get; set; }
        public string Remarks { get; set; }
        public Agent Agent { get; set; }
        public GeneralInfo GeneralInfo { get; set; }
        public List<CurrencyConversion> CurrencyConversion { get; set; }
        public StayDateRange StayDateRange { get; set; }
        public Accommodation Accommodation { get; set; }
        public BookingRoom[] Rooms { get; set; }
    }

    public class HotelBookRS
    {
        public string FileBookingId { get; set; }
        public string Status { get; set; }
        public string SupplierRef { get; set; }
        public CancelPenaltiesType CancelPolicies { get; set; }
        public string ImportantInfo { get; set; }
    }

    public class HotelCancelRQRS
    {
        public string TraceId { get; set; }
        public List<AgentSupplierMapping> AgentSupplierMapping { get; set; }
        public string FileBookingId { get; set; }
        public string SupplierRef { get; set; }
        public string CancelId { get; set; }
        public string CancelStatus { get; set; }
    }
}
